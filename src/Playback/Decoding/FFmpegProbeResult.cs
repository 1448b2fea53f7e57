namespace GuitarVideoBuilder2.Playback.Decoding;

/// <summary>
/// Outcome of <see cref="FFmpegInitializer.Probe"/>. SearchPaths is filled even on failure, so a
/// missing-DLL report can say where the libraries were looked for.
/// </summary>
public sealed record FFmpegProbeResult(
    bool Success,
    string LibrariesPath,
    string ReportedVersion,
    IReadOnlyList<string> SearchPaths);
