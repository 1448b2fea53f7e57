using GuitarVideoBuilder2.Media;

namespace GuitarVideoBuilder2.Tests;

public class AutoSyncJobTests
{
    /// <summary>
    /// Tab 2's Auto sync end to end: the camera started 0.75 s after the recorder, and In is 1 s
    /// into the video, so the In–Out stretch begins 1.75 s into the WAV. Short media keep the
    /// correlation, whose cost grows with both lengths, to a few seconds.
    /// </summary>
    [Fact]
    public async Task FindsTheKnownOffsetOfTheWavAgainstTheVideosSound()
    {
        using var media = new TestMedia();
        // Noise gated into irregular bursts: the analyzer matches loudness envelopes first, and plain
        // noise has a flat one.
        const string noise = "anoisesrc=duration=4:seed=42:amplitude=0.5:sample_rate=44100," +
                             "aeval='val(0)*gt(sin(7*t)+sin(11.3*t)+sin(2.9*t),0.5)'";
        string wavPath = await media.MakeAsync("rec.wav", $"-f lavfi -i {noise} -c:a pcm_s24le");
        string videoPath = await media.MakeAsync("cam.mp4",
            "-f lavfi -i testsrc=size=160x120:rate=10:duration=3 " +
            $"-f lavfi -i {noise},atrim=start=0.75,asetpts=PTS-STARTPTS -c:v mpeg4 -c:a aac -shortest");
        string videoAudioPath = media.PathOf("video.wav");
        string wavTempPath = media.PathOf("wav.wav");

        // The same argument strings as BtnSync_Click, with In 1 s and Out 2.5 s.
        string inArg = FFmpegRunner.FormatSeconds(1);
        string durArg = FFmpegRunner.FormatSeconds(1.5);
        var (videoExitCode, videoStderr) = await FFmpegRunner.RunFFmpegAsync(
            $"-ss {inArg} -i \"{videoPath}\" -t {durArg} -vn -af atrim=start=0 -acodec pcm_s16le " +
            $"-ar {AudioSyncAnalyzer.SampleRate} -ac 1 \"{videoAudioPath}\"");
        Assert.True(videoExitCode == 0, videoStderr);
        var (wavExitCode, wavStderr) = await FFmpegRunner.RunFFmpegAsync(
            $"-i \"{wavPath}\" -af atrim=start=0 -acodec pcm_s16le " +
            $"-ar {AudioSyncAnalyzer.SampleRate} -ac 1 \"{wavTempPath}\"");
        Assert.True(wavExitCode == 0, wavStderr);

        var result = AudioSyncAnalyzer.ComputeOffset(videoAudioPath, wavTempPath);

        Assert.InRange(result.OffsetMs, 1750 - 3, 1750 + 3);
    }
}
