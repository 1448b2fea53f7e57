/*
 * Tests small audio rules against fixed tables. It covers the wave format a sink gets for a source
 * format, the cap on a shared-mode rate, software volume over a short read, and how the DSD
 * multiplier is found from codec and rate. Each theory feeds one static method or provider and
 * compares with the expected value.
 */
using FFmpeg.AutoGen;
using GuitarVideoBuilder2.Playback;
using NAudio.Wave;

namespace GuitarVideoBuilder2.Tests;

public class AudioRulesTests
{
    [Theory]
    [InlineData(SampleType.Int32, WaveFormatEncoding.Pcm)]
    [InlineData(SampleType.Int24, WaveFormatEncoding.IeeeFloat)]
    public void SinkWaveFormatKeepsInt32AndOtherwiseUsesFloat(SampleType type, WaveFormatEncoding encoding)
    {
        // Int32 keeps 32-bit PCM while Int24 becomes 32-bit IEEE float, and the rate and channel
        // count pass through unchanged in both cases.
        var wf = SinkWaveFormat.ForSource(new AudioFormat(96000, 2, type));
        Assert.Equal((encoding, 32, 96000, 2), (wf.Encoding, wf.BitsPerSample, wf.SampleRate, wf.Channels));
    }

    /// <summary>
    /// The expected values keep each rate in its base family. 352800 and 384000 come down to 176400
    /// and 192000, the same multiple of 44100 and 48000, while 88200 and 96000 are kept.
    /// </summary>
    [Theory]
    [InlineData(352_800, 176_400)]
    [InlineData(88_200, 88_200)]
    [InlineData(384_000, 192_000)]
    [InlineData(96_000, 96_000)]
    public void SinkWaveFormatCapsSharedRateWithinTheFamily(int source, int expected) =>
        Assert.Equal(expected, SinkWaveFormat.CapToSharedFamily(source));

    [Theory]
    [InlineData(2.0, 1.0)]
    [InlineData(-1.0, 0.0)]
    [InlineData(0.5, 0.5)]
    public void SoftVolumeClampsAndScalesOnlyTheSamplesRead(double volume, double gain)
    {
        // ShortSource returns at most 3 samples whatever count is asked, so the request for 6 is
        // only half filled.
        var provider = new SoftVolumeProvider(new ShortSource(samplesPerRead: 3)) { Volume = volume };
        var buffer = Enumerable.Repeat(0.8f, 8).ToArray();

        // Read must return the inner provider's count, 3, not the 6 requested.
        Assert.Equal(3, provider.Read(buffer, offset: 2, count: 6));

        // Indices 0 and 1 lie before the offset, and 5 to 7 lie past the 3 samples returned, so
        // they keep 0.8. The zeros at 2 to 4 are overwritten by the loop. For volume 2.0 the gain
        // clamps to 1, so those become 0.4; for -1.0 it clamps to 0, so they become 0.
        var expected = new[] { 0.8f, 0.8f, 0, 0, 0, 0.8f, 0.8f, 0.8f };
        for (int i = 2; i < 5; i++) expected[i] = (float)(0.4 * gain);
        Assert.Equal(expected, buffer);
    }

    /// <summary>
    /// Traced: 44100 × 64 / 8 = 352800 and 44100 × 1024 / 8 = 5644800, which give 64 and 1024. A
    /// PCM codec, a zero rate or a rate that does not divide evenly (352801) gives 0.
    /// </summary>
    [Theory]
    [InlineData(AVCodecID.AV_CODEC_ID_DSD_LSBF, 352_800, 64)]
    [InlineData(AVCodecID.AV_CODEC_ID_DSD_LSBF_PLANAR, 5_644_800, 1024)]
    [InlineData(AVCodecID.AV_CODEC_ID_PCM_S16LE, 352_800, 0)]
    [InlineData(AVCodecID.AV_CODEC_ID_DSD_MSBF, 0, 0)]
    [InlineData(AVCodecID.AV_CODEC_ID_DSD_MSBF, 352_801, 0)]
    // 44100 × 96 / 8 divides evenly, but 96 is not a DSD multiplier.
    [InlineData(AVCodecID.AV_CODEC_ID_DSD_MSBF, 529_200, 0)]
    public void DsdMultiplierNeedsADsdCodecAndAKnownRatio(AVCodecID codec, int rate, int expected) =>
        Assert.Equal(expected, DsdSourceFormat.DetectMultiplier(codec, rate));

    /// <summary>Returns fewer samples than asked for, each 0.4, to show Read scales only those.</summary>
    private sealed class ShortSource(int samplesPerRead) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 1);

        public int Read(float[] buffer, int offset, int count)
        {
            // Math.Min makes the short read: the fill never exceeds samplesPerRead.
            int n = Math.Min(count, samplesPerRead);
            Array.Fill(buffer, 0.4f, offset, n);
            return n;
        }
    }
}
