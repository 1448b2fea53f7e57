using GuitarVideoBuilder2.Media;

namespace GuitarVideoBuilder2.Tests;

public class KeyframeProbeTests
{
    private static TimeSpan S(double seconds) => TimeSpan.FromSeconds(seconds);

    [Fact]
    public async Task FindsKeyframesOnTheTimelineThatStartsAtTheFilesStart()
    {
        using var media = new TestMedia();
        // MPEG-TS starts its timestamps at 1.4 s, so this also checks that the start time is taken off.
        // Keyframes every second: 0, 1, 2, 3.
        string clip = await media.MakeAsync("kf.ts",
            "-f lavfi -i testsrc=size=160x120:rate=25:duration=4 -c:v mpeg4 -g 25");

        Assert.Equal(new[] { 0.0, 1.0, 2.0 }, await KeyframeProbe.GetFirstKeyframeTimesAsync(clip, 3));

        // Exactly at a keyframe counts as at it, for both marks.
        Assert.Equal(S(2), await KeyframeProbe.FindKeyframeBeforeAsync(clip, S(2)));
        Assert.Equal(S(2), await KeyframeProbe.FindKeyframeAfterAsync(clip, S(2)));
        Assert.Equal(S(0), await KeyframeProbe.FindKeyframeBeforeAsync(clip, S(0)));

        // Between keyframes: In goes back, Out goes forward.
        Assert.Equal(S(1), await KeyframeProbe.FindKeyframeBeforeAsync(clip, S(1.96)));
        Assert.Equal(S(2), await KeyframeProbe.FindKeyframeAfterAsync(clip, S(1.04)));

        // Nothing after the last keyframe.
        await Assert.ThrowsAnyAsync<Exception>(() => KeyframeProbe.FindKeyframeAfterAsync(clip, S(3.5)));
    }

    [Fact]
    public async Task GopLongerThanTheFirstReadWindowIsStillFound()
    {
        using var media = new TestMedia();
        // Keyframes every 12 s (0, 12, 24), past the first 10 s read window.
        string clip = await media.MakeAsync("gop.mp4",
            "-f lavfi -i testsrc=size=160x120:rate=5:duration=26 -c:v mpeg4 -g 60");

        Assert.Equal(new[] { 0.0, 12.0, 24.0 }, await KeyframeProbe.GetFirstKeyframeTimesAsync(clip, 3));
        Assert.Equal(S(12), await KeyframeProbe.FindKeyframeAfterAsync(clip, S(1)));
        Assert.Equal(S(12), await KeyframeProbe.FindKeyframeBeforeAsync(clip, S(23)));
    }

    [Fact]
    public async Task FileWithoutVideoThrows()
    {
        using var media = new TestMedia();
        string wav = await media.MakeAsync("a.wav", "-f lavfi -i sine=duration=1");

        await Assert.ThrowsAnyAsync<Exception>(() => KeyframeProbe.GetFirstKeyframeTimesAsync(wav, 3));
        await Assert.ThrowsAnyAsync<Exception>(() => KeyframeProbe.FindKeyframeBeforeAsync(wav, S(0.5)));
        await Assert.ThrowsAnyAsync<Exception>(() => KeyframeProbe.FindKeyframeAfterAsync(wav, S(0.5)));
    }
}
