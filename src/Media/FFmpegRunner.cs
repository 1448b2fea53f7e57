using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace GuitarVideoBuilder2.Media;

/// <summary>
/// Runs the ffmpeg and ffprobe programs for the sync extraction, the extract and the mux. The
/// copies beside the EXE (shipped with the FFmpeg DLLs) come first, so cutting uses the same build
/// as playback; a bare name falls back to the PATH.
/// </summary>
public static class FFmpegRunner
{
    /// <summary>
    /// Used when the caller gives no timeout, as Auto sync does. Its two runs decode only the In–Out
    /// audio and convert one WAV, which takes seconds even for long takes, so five minutes only
    /// trips on a hung process.
    /// </summary>
    private const int SyncExtractTimeoutSeconds = 300;

    /// <summary>
    /// ffprobe reads headers or packets without decoding; a run this long means a stalled drive.
    /// </summary>
    private const int ProbeTimeoutSeconds = 120;

    /// <summary>
    /// How long a killed process gets to go away before the call throws anyway.
    /// </summary>
    private const int KillWaitMilliseconds = 5000;

    private static readonly string FFmpegPath = ResolveTool("ffmpeg");
    private static readonly string FFprobePath = ResolveTool("ffprobe");

    public static Task<(int ExitCode, string Stderr)> RunFFmpegAsync(string arguments)
        => RunFFmpegAsync(arguments, SyncExtractTimeoutSeconds);

    /// <summary>
    /// Runs ffmpeg with the arguments as written (quoted paths included). A run past the timeout is
    /// killed and throws <see cref="TimeoutException"/>, so a hung ffmpeg never holds the UI's busy
    /// state forever.
    /// </summary>
    public static async Task<(int ExitCode, string Stderr)> RunFFmpegAsync(string arguments, int timeoutSeconds)
    {
        var (exitCode, _, stderr) = await RunAsync(FFmpegPath, arguments, timeoutSeconds, CancellationToken.None)
            .ConfigureAwait(false);
        return (exitCode, stderr);
    }

    /// <summary>
    /// Seconds for -ss and -t. The invariant culture keeps the decimal point a point on systems that
    /// write a comma; six decimals keep millisecond marks exact while 10 stays "10".
    /// </summary>
    public static string FormatSeconds(double seconds)
        => seconds.ToString("0.######", CultureInfo.InvariantCulture);

    public static async Task<string?> DetectAudioCodecAsync(string path, CancellationToken ct)
        => GetString(await ProbeFirstStreamAsync(path, "a:0", ct).ConfigureAwait(false), "codec_name");

    public static async Task<string?> DetectVideoCodecAsync(string path, CancellationToken ct)
        => GetString(await ProbeFirstStreamAsync(path, "v:0", ct).ConfigureAwait(false), "codec_name");

    /// <summary>
    /// The rate as ffprobe writes it ("30000/1001"), which -r takes unchanged. The average comes
    /// first: for variable-rate sources r_frame_rate is only a guess at the base rate and can be far
    /// too high; an unknown rate ("0/0") falls through to the next.
    /// </summary>
    public static async Task<string?> DetectVideoFrameRateAsync(string path, CancellationToken ct)
    {
        var stream = await ProbeFirstStreamAsync(path, "v:0", ct).ConfigureAwait(false);
        return new[] { GetString(stream, "avg_frame_rate"), GetString(stream, "r_frame_rate") }
            .FirstOrDefault(rate => rate is not (null or "0/0"));
    }

    /// <summary>
    /// Phone clips carry their orientation as a display matrix (side data since FFmpeg 5) or, in
    /// older builds, as a "rotate" tag; either one must survive a stream copy.
    /// </summary>
    public static async Task<bool> HasDisplayRotationAsync(string path, CancellationToken ct)
    {
        if (await ProbeFirstStreamAsync(path, "v:0", ct).ConfigureAwait(false) is not { } stream)
        {
            return false;
        }

        if (stream.TryGetProperty("side_data_list", out var sideData) && sideData.ValueKind == JsonValueKind.Array
            && sideData.EnumerateArray().Any(item => item.TryGetProperty("rotation", out var r) && IsNonZero(r)))
        {
            return true;
        }

        return stream.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Object
            && tags.TryGetProperty("rotate", out var rotate) && IsNonZero(rotate);
    }

    /// <summary>
    /// Runs ffprobe with JSON output and parses it; a non-zero exit throws with ffprobe's message.
    /// Shared by the detections here and by <see cref="KeyframeProbe"/>.
    /// </summary>
    internal static async Task<JsonDocument> ProbeJsonAsync(string arguments, CancellationToken ct)
    {
        var (exitCode, stdout, stderr) = await RunAsync(
            FFprobePath, "-v error -of json=compact=1 " + arguments, ProbeTimeoutSeconds, ct).ConfigureAwait(false);
        if (exitCode != 0)
        {
            throw new InvalidOperationException($"ffprobe exited with {exitCode}: {stderr.Trim()}");
        }

        return JsonDocument.Parse(stdout);
    }

    /// <summary>
    /// The first stream matching the specifier, or null when there is none or the probe fails: a
    /// missing codec only changes how the callers encode, so it must not stop them.
    /// </summary>
    private static async Task<JsonElement?> ProbeFirstStreamAsync(string path, string streamSpecifier, CancellationToken ct)
    {
        try
        {
            using var doc = await ProbeJsonAsync($"-select_streams {streamSpecifier} -show_streams \"{path}\"", ct)
                .ConfigureAwait(false);
            return doc.RootElement.TryGetProperty("streams", out var streams) && streams.GetArrayLength() > 0
                ? streams[0].Clone()
                : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AsioDiagnosticLog.Line($"[FFmpegRunner] ffprobe {streamSpecifier} failed for {path}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Both pipes are read while the process runs, because ffmpeg's stderr can outgrow the pipe
    /// buffer and would then block it. Standard input is closed, so an unexpected prompt (such as
    /// "Overwrite?") is answered at once with "no" instead of waiting forever.
    /// </summary>
    private static async Task<(int ExitCode, string Stdout, string Stderr)> RunAsync(
        string fileName, string arguments, int timeoutSeconds, CancellationToken ct)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            },
        };
        process.Start();
        process.StandardInput.Close();
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Kill(process);
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException(
                $"{Path.GetFileName(fileName)} did not finish within {timeoutSeconds} s and was stopped.");
        }

        return (process.ExitCode, await stdoutTask.ConfigureAwait(false), await stderrTask.ConfigureAwait(false));
    }

    private static void Kill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit(KillWaitMilliseconds);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // Already exited, or not ours to kill; either way there is nothing left to stop.
            AsioDiagnosticLog.Line($"[FFmpegRunner] kill failed: {ex.Message}");
        }
    }

    private static string ResolveTool(string name)
    {
        string fileName = OperatingSystem.IsWindows() ? name + ".exe" : name;
        string bundled = Path.Combine(AppContext.BaseDirectory, fileName);
        return File.Exists(bundled) ? bundled : fileName;
    }

    private static string? GetString(JsonElement? element, string name)
        => element is { } e && e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// ffprobe writes side-data rotation as a number and the legacy tag as a string.
    /// </summary>
    private static bool IsNonZero(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number => value.GetDouble() != 0,
        JsonValueKind.String => double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d != 0,
        _ => false,
    };
}
