using System.Globalization;
using System.Text.Json;

namespace GuitarVideoBuilder2.Media;

/// <summary>
/// Finds video keyframes from ffprobe's packet list, which only demuxes and never decodes, so a
/// probe near a mark stays quick on long 4K takes. Times are on the player's timeline, where 0 is
/// the file's start time; ffmpeg's -ss counts from the same point, so a mark set here lands the
/// extract's stream copy exactly on the keyframe.
/// </summary>
public static class KeyframeProbe
{
    /// <summary>
    /// Read windows, widened in turn while no keyframe falls inside. ffprobe seeks to the keyframe
    /// before a window's start, so the first window nearly always answers; the last reads to the
    /// file's edge for very long GOPs.
    /// </summary>
    private static readonly double[] SearchWindowsSeconds = [10, 60, double.PositiveInfinity];

    /// <summary>
    /// A keyframe this close to the position counts as at it, so a position rounded to the
    /// millisecond still finds its keyframe. It is far below any frame interval.
    /// </summary>
    private const double AtPositionToleranceSeconds = 0.001;

    /// <summary>
    /// Extra read before and after the position. Some demuxers (MPEG-TS) seek by decode time, and
    /// ffprobe stops at the first packet at or past a window's end, so a keyframe exactly at the
    /// position could otherwise fall just outside the read.
    /// </summary>
    private const double ReadMarginSeconds = 1;

    /// <summary>
    /// ffprobe prints times to the microsecond; rounding the start-time difference back to that
    /// drops the floating-point residue (2.48 − 1.48 is 1, not 0.99999999).
    /// </summary>
    private const int ProbeTimeDecimals = 6;

    public static async Task<IReadOnlyList<double>> GetFirstKeyframeTimesAsync(string path, int count)
    {
        double start = await GetStartTimeAsync(path).ConfigureAwait(false);
        List<double> times = [];
        foreach (double window in SearchWindowsSeconds)
        {
            times = await ReadKeyframeTimesAsync(path, start, 0, window).ConfigureAwait(false);
            if (times.Count >= count)
            {
                break;
            }
        }

        return times.Take(count).ToList();
    }

    /// <summary>
    /// The In mark: the last keyframe at or before the position, so the stream-copied clip starts
    /// on a frame that decodes.
    /// </summary>
    public static async Task<TimeSpan> FindKeyframeBeforeAsync(string path, TimeSpan position)
    {
        double start = await GetStartTimeAsync(path).ConfigureAwait(false);
        double target = position.TotalSeconds;
        foreach (double window in SearchWindowsSeconds)
        {
            double from = target - window;
            var times = await ReadKeyframeTimesAsync(path, start, from, target + ReadMarginSeconds).ConfigureAwait(false);
            var before = times.Where(t => t <= target + AtPositionToleranceSeconds).ToList();
            if (before.Count > 0)
            {
                return ToTimeSpan(before.Max());
            }

            if (from <= 0)
            {
                break; // Already read from the file's start.
            }
        }

        throw new InvalidOperationException($"No keyframe at or before {target} s in {path}.");
    }

    /// <summary>
    /// The Out mark: the first keyframe at or after the position.
    /// </summary>
    public static async Task<TimeSpan> FindKeyframeAfterAsync(string path, TimeSpan position)
    {
        double start = await GetStartTimeAsync(path).ConfigureAwait(false);
        double target = position.TotalSeconds;
        foreach (double window in SearchWindowsSeconds)
        {
            var times = await ReadKeyframeTimesAsync(path, start, target - ReadMarginSeconds, target + window)
                .ConfigureAwait(false);
            var after = times.Where(t => t >= target - AtPositionToleranceSeconds).ToList();
            if (after.Count > 0)
            {
                return ToTimeSpan(after.Min());
            }
        }

        throw new InvalidOperationException($"No keyframe at or after {target} s in {path}.");
    }

    /// <summary>
    /// The format's start time, the origin of both the player's timeline and -ss. MPEG-TS files
    /// start at 1.4 s or later; a file that reports none starts at 0. A file without video throws,
    /// as there is no keyframe to find.
    /// </summary>
    private static async Task<double> GetStartTimeAsync(string path)
    {
        using var doc = await FFmpegRunner.ProbeJsonAsync(
            $"-select_streams v:0 -show_entries stream=index:format=start_time \"{path}\"", CancellationToken.None)
            .ConfigureAwait(false);
        var root = doc.RootElement;
        if (!root.TryGetProperty("streams", out var streams) || streams.GetArrayLength() == 0)
        {
            throw new InvalidOperationException($"No video stream in {path}.");
        }

        return root.TryGetProperty("format", out var format) ? ParseTime(format, "start_time") ?? 0 : 0;
    }

    /// <summary>
    /// Keyframe times from <paramref name="from"/> (0 or less: the file's start) to
    /// <paramref name="to"/> (infinity: its end), relative to <paramref name="start"/>, ascending.
    /// </summary>
    private static async Task<List<double>> ReadKeyframeTimesAsync(string path, double start, double from, double to)
    {
        string fromArg = from > 0 ? FFmpegRunner.FormatSeconds(start + from) : "";
        string toArg = double.IsFinite(to) ? FFmpegRunner.FormatSeconds(start + to) : "";
        string interval = fromArg.Length + toArg.Length > 0 ? $"-read_intervals {fromArg}%{toArg} " : "";
        using var doc = await FFmpegRunner.ProbeJsonAsync(
            $"-select_streams v:0 -show_entries packet=pts_time,dts_time,flags {interval}\"{path}\"",
            CancellationToken.None).ConfigureAwait(false);

        var times = new List<double>();
        if (doc.RootElement.TryGetProperty("packets", out var packets))
        {
            foreach (var packet in packets.EnumerateArray())
            {
                // flags is "K_" or "K__" on a keyframe; a stream without presentation times
                // (raw H.264) still has decode times.
                if (packet.TryGetProperty("flags", out var flags) && flags.GetString()?.StartsWith('K') == true
                    && (ParseTime(packet, "pts_time") ?? ParseTime(packet, "dts_time")) is { } time)
                {
                    times.Add(Math.Round(time - start, ProbeTimeDecimals));
                }
            }
        }

        times.Sort();
        return times;
    }

    private static double? ParseTime(JsonElement element, string name)
        => element.TryGetProperty(name, out var value)
           && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
            ? seconds
            : null;

    /// <summary>
    /// Rounds to the nearest tick, where TimeSpan.FromSeconds would truncate 1.0000 − ε to 0.9999999.
    /// A keyframe the demuxer places before the start (an edit-list lead-in) is clamped to 0.
    /// </summary>
    private static TimeSpan ToTimeSpan(double seconds)
        => TimeSpan.FromTicks((long)Math.Round(Math.Max(0, seconds) * TimeSpan.TicksPerSecond));
}
