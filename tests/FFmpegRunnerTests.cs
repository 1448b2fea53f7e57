/*
 * Tests FFmpegRunner. It covers culture-independent second formatting; codec, frame-rate and
 * rotation detection on clips made by TestMedia with a real ffmpeg; and that a run past its
 * timeout throws and leaves no ffmpeg process running. The leftover check reads /proc, and where
 * that path does not exist every read returns an empty string, so the check finds nothing.
 */
using System.Diagnostics;
using System.Globalization;
using GuitarVideoBuilder2.Media;

namespace GuitarVideoBuilder2.Tests;

public class FFmpegRunnerTests
{
    [Fact]
    public void FormatSecondsIsInvariantAndKeepsMilliseconds()
    {
        // The culture is restored in finally, so a failed assertion cannot leave de-DE set for
        // later tests on this thread.
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // writes a decimal comma
        try
        {
            Assert.Equal("1.5", FFmpegRunner.FormatSeconds(1.5));
            Assert.Equal("10", FFmpegRunner.FormatSeconds(10));
            // 3723001 ms is 3723.001 s, so the milliseconds must survive, while 10 above shows
            // that whole seconds get no fraction.
            Assert.Equal("3723.001", FFmpegRunner.FormatSeconds(TimeSpan.FromMilliseconds(3723001).TotalSeconds));
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }

    [Fact]
    public async Task DetectsCodecsFrameRateAndRotation()
    {
        using var media = new TestMedia();
        var none = CancellationToken.None;
        // The rate is given as 30000/1001, so detection must return that exact fraction, not a
        // rounded decimal.
        string video = await media.MakeAsync("v.mp4",
            "-f lavfi -i testsrc=size=160x120:rate=30000/1001:duration=1 -c:v mpeg4");
        string wav = await media.MakeAsync("a.wav", "-f lavfi -i sine=duration=1 -c:a pcm_s24le");

        // FFmpeg 6 and later take -display_rotation; 5.1 turns the rotate tag into a display matrix.
        string rotated = media.PathOf("r.mp4");
        // A nonzero exit means this ffmpeg refused -display_rotation, so the fallback below writes
        // r.mp4 with the rotate tag instead.
        var (exitCode, _) = await FFmpegRunner.RunFFmpegAsync(
            $"-v error -y -display_rotation 90 -i \"{video}\" -c copy \"{rotated}\"", 30);
        if (exitCode != 0)
        {
            await media.MakeAsync("r.mp4", $"-i \"{video}\" -c copy -metadata:s:v:0 rotate=90");
        }

        Assert.Equal("mpeg4", await FFmpegRunner.DetectVideoCodecAsync(video, none));
        Assert.Equal("30000/1001", await FFmpegRunner.DetectVideoFrameRateAsync(video, none));
        // The unrotated clip is the negative case, so HasDisplayRotationAsync cannot pass by
        // always returning true.
        Assert.False(await FFmpegRunner.HasDisplayRotationAsync(video, none));
        Assert.True(await FFmpegRunner.HasDisplayRotationAsync(rotated, none));

        Assert.Equal("pcm_s24le", await FFmpegRunner.DetectAudioCodecAsync(wav, none));
        // A file without the stream, or a missing file, yields null instead of throwing.
        Assert.Null(await FFmpegRunner.DetectVideoCodecAsync(wav, none));
        Assert.Null(await FFmpegRunner.DetectVideoFrameRateAsync(wav, none));
        Assert.Null(await FFmpegRunner.DetectAudioCodecAsync(media.PathOf("missing.wav"), none));
    }

    [Fact]
    public async Task TimeoutKillsFFmpegAndThrows()
    {
        using var media = new TestMedia();
        // A source with no end, paced in real time; the output path marks this run's process.
        string output = media.PathOf("endless.wav");
        var watch = Stopwatch.StartNew();

        // -re paces an endless source in real time, so ffmpeg cannot finish before the 1-second
        // timeout.
        await Assert.ThrowsAsync<TimeoutException>(() => FFmpegRunner.RunFFmpegAsync(
            $"-re -f lavfi -i anullsrc=r=8000:cl=mono \"{output}\"", 1));

        // At least 1 s shows the timeout was waited out, and 10 s leaves room for the kill.
        Assert.InRange(watch.Elapsed.TotalSeconds, 1, 10);
        // The unique output path in the command line picks out this run's ffmpeg among any other
        // ffmpeg processes.
        Assert.DoesNotContain(Process.GetProcessesByName("ffmpeg"), p => CommandLine(p.Id).Contains(output));
    }

    private static string CommandLine(int pid)
    {
        // A process that exits between listing and reading throws an IOException and counts as no
        // match.
        try { return File.ReadAllText($"/proc/{pid}/cmdline"); } catch (IOException) { return ""; }
    }
}
