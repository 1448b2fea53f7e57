using GuitarVideoBuilder2.Media;

namespace GuitarVideoBuilder2.Tests;

/// <summary>
/// Small media made at test time with the system ffmpeg from lavfi sources, in a private temp
/// folder that is deleted afterwards, so no media is ever committed.
/// </summary>
internal sealed class TestMedia : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("gvb2-media-").FullName;

    public string PathOf(string name) => Path.Combine(Dir, name);

    /// <summary>Runs ffmpeg with <paramref name="arguments"/> and the output file; fails the test on error.</summary>
    public async Task<string> MakeAsync(string name, string arguments)
    {
        string path = PathOf(name);
        var (exitCode, stderr) = await FFmpegRunner.RunFFmpegAsync($"-v error -y {arguments} \"{path}\"", 60);
        Assert.True(exitCode == 0, stderr);
        return path;
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, recursive: true); } catch (IOException) { }
    }
}
