using FFmpeg.AutoGen;

namespace GuitarVideoBuilder2.Playback;

/// <summary>
/// Single source of truth for reading a DSD stream's multiplier (DSD64/128/256/512/1024) out of
/// what ffmpeg's dsd decoders report: ffmpeg exposes DSD via its ordinary sample_rate field,
/// paced per byte rather than per bit. Centralizes the divide-by-44100-and-check-a-known-multiplier
/// logic.
/// </summary>
public static class DsdSourceFormat
{
    /// <summary>The DSD base rate: DSD64's 2.8224MHz/64.</summary>
    public const int BaseSampleRate = 44100;

    // ffmpeg's sample_rate counts bytes per channel; each byte holds 8 one-bit samples —
    // the ratio reconstructing the true 1-bit rate from ffmpeg's byte-paced sample_rate.
    public const int BitsPerFFmpegByte = 8;

    /// <summary>
    /// Only exact matches count; a ratio such as 96 is rejected even though it divides evenly.
    /// </summary>
    public static readonly int[] KnownMultipliers = { 64, 128, 256, 512, 1024 };

    /// <summary>True when <paramref name="codecId"/> is one of the four ffmpeg DSD decoders (dsd_lsbf[_planar]/dsd_msbf[_planar]).</summary>
    public static bool IsDsdCodec(AVCodecID codecId) => codecId is
        AVCodecID.AV_CODEC_ID_DSD_LSBF or AVCodecID.AV_CODEC_ID_DSD_LSBF_PLANAR or
        AVCodecID.AV_CODEC_ID_DSD_MSBF or AVCodecID.AV_CODEC_ID_DSD_MSBF_PLANAR;

    /// <summary>
    /// 64/128/256/512/1024, or 0 when <paramref name="codecId"/> isn't a DSD decoder or
    /// <paramref name="ffmpegSampleRate"/> doesn't map to a recognized multiplier of
    /// <see cref="BaseSampleRate"/>.
    /// </summary>
    public static int DetectMultiplier(AVCodecID codecId, int ffmpegSampleRate)
    {
        // Non-DSD codecs and non-positive rates both map to 0, the "not DSD" result.
        if (!IsDsdCodec(codecId) || ffmpegSampleRate <= 0) return 0;
        var realRate = ffmpegSampleRate * BitsPerFFmpegByte;   // real 1-bit rate = packed stream's rate × bits per byte
        // A rate that isn't an exact multiple of 44100 cannot be a DSD rate, e.g. 352800 × 8 =
        // 2822400 = 44100 × 64, but 352801 × 8 leaves a remainder.
        if (realRate % BaseSampleRate != 0) return 0;
        int ratio = realRate / BaseSampleRate;

        foreach (var m in KnownMultipliers)
            if (m == ratio) return ratio;
        return 0;
    }

    /// <summary>True 1-bit rate = 44100 × multiplier.</summary>
    public static int RawBitRate(int multiplier) => BaseSampleRate * multiplier;

    /// <summary>Rate label with one decimal, e.g. 64 → "2.8" followed by the unit. Truncates, never rounds up.</summary>
    public static string FormatRawRateLabel(int multiplier, string mhzUnit)
    {
        // Integer division truncates: 2822400 / 100000 = 28, printed as "2.8"; DSD128's 5644800
        // gives 56, "5.6".
        var t = RawBitRate(multiplier) / 100000;   // tenths of MHz (truncated)
        return $"{t / 10}.{t % 10}{mhzUnit}";
    }
}
