using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FFmpeg.AutoGen;

namespace GuitarVideoBuilder2.Playback.Decoding;

/// <summary>
/// Loads the bundled FFmpeg shared libraries and exposes the probe outcome.
/// </summary>
/// <remarks>
/// <see cref="FFmpeg.AutoGen.ffmpeg.RootPath"/> is set to <see cref="AppContext.BaseDirectory"/>
/// before <see cref="DynamicallyLoadedBindings.Initialize"/> so the native <c>avcodec-*.dll</c>,
/// <c>avformat-*.dll</c>, <c>avutil-*.dll</c>, <c>swresample-*.dll</c> and <c>swscale-*.dll</c>
/// are loaded from the application directory.
/// </remarks>
public static class FFmpegInitializer
{
    /// <summary>
    /// Written only inside the lock; the unlocked read in EnsureInitialized may see a stale false,
    /// which the second check under the lock then handles.
    /// </summary>
    private static bool _initialized;
    private static readonly object _lock = new();
    private static readonly string[] RequiredLibraryPatterns =
    [
        "avcodec-*.dll",
        "avformat-*.dll",
        "avutil-*.dll",
        "swresample-*.dll",
        "swscale-*.dll",
    ];

    /// <summary>Resolved native-library directory after a successful initialization.</summary>
    public static string? ResolvedLibrariesPath { get; private set; }

    /// <summary>
    /// Protocol whitelist for FFmpeg input playback, covering local files and HTTP(S) URLs.
    /// </summary>
    public const string ProtocolWhitelist = "file,crypto,data,http,https,tcp,tls";

    /// <summary>
    /// Network read timeout. FFmpeg's <c>rw_timeout</c> bounds blocking reads on TCP/TLS
    /// sockets; pairs with the per-stage <see cref="FFmpegIoWatchdog"/>.
    /// </summary>
    public const long NetworkRwTimeoutMicros = 5_000_000;

    /// <summary>HTTP URL prefix for remote playback detection.</summary>
    private const string HttpScheme = "http://";

    /// <summary>HTTPS URL prefix for remote playback detection.</summary>
    private const string HttpsScheme = "https://";

    /// <summary>
    /// Value passed as FFmpeg's <c>short_seek_size</c> option for network sources.
    /// </summary>
    public const int NetworkShortSeekSizeBytes = 64 * 1024;

    /// <summary>
    /// Returns <c>true</c> for a remote-URL source (http:/https:).
    /// </summary>
    public static bool IsNetworkSource(string? path)
    {
        return !string.IsNullOrEmpty(path)
            && (path.StartsWith(HttpScheme, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(HttpsScheme, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Applies network-source AVFormat options when <paramref name="path"/> is remote.
    /// No-op for local files.
    /// </summary>
    public static unsafe void ApplyNetworkStreamOptions(
        AVDictionary** opts,
        string path)
    {
        // Local files get none of these options, so their opens keep FFmpeg's defaults.
        if (!IsNetworkSource(path))
        {
            return;
        }

        // Microseconds: 5_000_000 is 5 s, so one blocked socket read fails well inside the
        // watchdog's 15 s read deadline.
        ffmpeg.av_dict_set_int(opts, "rw_timeout", NetworkRwTimeoutMicros, 0);
        ffmpeg.av_dict_set_int(opts, "reconnect", 1, 0);
        ffmpeg.av_dict_set_int(opts, "reconnect_on_network_error", 1, 0);
        // 64 * 1024 = 65536 bytes.
        ffmpeg.av_dict_set_int(opts, "short_seek_size", NetworkShortSeekSizeBytes, 0);
    }

    /// <summary>
    /// Opens the input and reads its stream info, the same way for both decoders. The watchdog is
    /// installed before the open, so a stalled connect or handshake of a network source can be
    /// aborted as well; each network step gets a fresh open window. On failure nothing is left
    /// open and the exception says why.
    /// </summary>
    internal static unsafe AVFormatContext* OpenInput(string path, FFmpegIoWatchdog watchdog)
    {
        bool isNetworkSource = IsNetworkSource(path);
        AVFormatContext* formatCtx = ffmpeg.avformat_alloc_context();
        if (formatCtx == null)
            throw new InvalidOperationException("avformat_alloc_context failed.");
        watchdog.Install(formatCtx);
        AVDictionary* options = null;
        try
        {
            if (isNetworkSource)
            {
                ApplyNetworkStreamOptions(&options, path);
                ffmpeg.av_dict_set(&options, "protocol_whitelist", ProtocolWhitelist, 0);
                watchdog.ArmDeadline(FFmpegIoWatchdog.OpenTimeoutMs);
            }
            // A failed open frees the context itself.
            int rc = ffmpeg.avformat_open_input(&formatCtx, path, null, &options);
            if (rc < 0)
                throw new InvalidOperationException($"Could not open '{path}': {DescribeError(rc)}");

            if (isNetworkSource)
                watchdog.ArmDeadline(FFmpegIoWatchdog.OpenTimeoutMs);
            rc = ffmpeg.avformat_find_stream_info(formatCtx, null);
            if (rc < 0)
            {
                ffmpeg.avformat_close_input(&formatCtx);
                throw new InvalidOperationException($"Could not read stream info of '{path}': {DescribeError(rc)}");
            }
            return formatCtx;
        }
        finally
        {
            ffmpeg.av_dict_free(&options);
            watchdog.DisarmDeadline();
        }
    }

    private static unsafe string DescribeError(int code)
    {
        var buf = stackalloc byte[256];
        ffmpeg.av_strerror(code, buf, 256);
        return System.Runtime.InteropServices.Marshal.PtrToStringAnsi((IntPtr)buf) ?? $"FFmpeg error {code}";
    }

    /// <summary>True when all five required DLLs are present in the app directory.</summary>
    public static bool HasBundledLibraries()
    {
        string dir = AppContext.BaseDirectory;
        // Each pattern needs at least one match in the app directory; one missing library makes
        // the whole check false.
        return RequiredLibraryPatterns.All(
            pattern => Directory.EnumerateFiles(dir, pattern).Any());
    }

    /// <summary>
    /// Loads native libraries once per process. Safe to call from multiple threads.
    /// </summary>
    public static void EnsureInitialized()
    {
        // Fast path without the lock once loading has finished.
        if (_initialized)
        {
            return;
        }

        lock (_lock)
        {
            // Second check: another thread may have finished loading while this one waited for the
            // lock.
            if (_initialized)
            {
                return;
            }

            string rootPath = AppContext.BaseDirectory;
            // Must be set before Initialize so the bindings resolve the DLLs from the app
            // directory.
            ffmpeg.RootPath = rootPath;
            DynamicallyLoadedBindings.Initialize();
            // Set before the flag, so any caller that sees _initialized true also sees the path.
            ResolvedLibrariesPath = rootPath;
            // Only reached when Initialize returns; if it throws, the flag stays false and the
            // next call tries again.
            _initialized = true;
        }
    }

    /// <summary>
    /// Attempts native FFmpeg initialization. Returns failure (without throwing) when the
    /// libraries are missing or fail to load.
    /// </summary>
    /// <remarks>
    /// Probe does not create decoders or open files.
    /// </remarks>
    public static FFmpegProbeResult Probe()
    {
        IReadOnlyList<string> searchPaths = GetSearchPaths();

        // Checks that the files exist before loading, so a missing DLL gives a failed result
        // rather than a load exception.
        if (!HasBundledLibraries())
        {
            return new FFmpegProbeResult(
                Success: false,
                LibrariesPath: string.Empty,
                ReportedVersion: string.Empty,
                SearchPaths: searchPaths);
        }

        try
        {
            EnsureInitialized();
            unsafe
            {
                // The first native call; a library that is present but cannot load fails here or
                // in EnsureInitialized and is caught below.
                string? version = ffmpeg.av_version_info();
                return new FFmpegProbeResult(
                    Success: true,
                    LibrariesPath: ResolvedLibrariesPath ?? string.Empty,
                    ReportedVersion: version ?? string.Empty,
                    SearchPaths: searchPaths);
            }
        }
        catch
        {
            // Any load failure is reported as an unsuccessful probe.
            return new FFmpegProbeResult(
                Success: false,
                LibrariesPath: string.Empty,
                ReportedVersion: string.Empty,
                SearchPaths: searchPaths);
        }
    }

    /// <summary>
    /// Directory containing the bundled FFmpeg shared libraries.
    /// </summary>
    public static IReadOnlyList<string> GetSearchPaths()
    {
        return [AppContext.BaseDirectory];
    }
}
