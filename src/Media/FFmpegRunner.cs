namespace GuitarVideoBuilder2.Media;
// SKELETON
public static class FFmpegRunner
{
    public static Task<(int ExitCode, string Stderr)> RunFFmpegAsync(string arguments) => throw new NotImplementedException();
    public static Task<(int ExitCode, string Stderr)> RunFFmpegAsync(string arguments, int timeoutSeconds) => throw new NotImplementedException();
    public static string FormatSeconds(double seconds) => throw new NotImplementedException();
    public static Task<string?> DetectAudioCodecAsync(string path, CancellationToken ct) => throw new NotImplementedException();
    public static Task<string?> DetectVideoCodecAsync(string path, CancellationToken ct) => throw new NotImplementedException();
    public static Task<string?> DetectVideoFrameRateAsync(string path, CancellationToken ct) => throw new NotImplementedException();
    public static Task<bool> HasDisplayRotationAsync(string path, CancellationToken ct) => throw new NotImplementedException();
}
