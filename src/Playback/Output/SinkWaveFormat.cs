using NAudio.Wave;

namespace GuitarVideoBuilder2.Playback.Output;

/// <summary>
/// Shared helpers for the audio sinks: building a <see cref="WaveFormat"/>
/// that matches the upstream source format, and capping the WASAPI shared-mode
/// output rate to a rate of the source's family.
/// </summary>
internal static class SinkWaveFormat
{
    /// <summary>
    /// Throttle for periodic per-Read progress logs: log once every
    /// <c>PeriodicLogEveryN</c> reads.
    /// </summary>
    public const int PeriodicLogEveryN = 100;

    /// <summary>
    /// Max WASAPI shared rate for the 44.1 kHz family. 176 400 is divisible by
    /// 44 100, so any rate of that family lands on an exact ratio.
    /// </summary>
    private const int SharedMax441Family = 176_400;

    /// <summary>
    /// Max WASAPI shared rate for the 48 kHz family. 192 000 is divisible by
    /// 48 000, so the 48/96/192 kHz rates also land on an exact ratio.
    /// </summary>
    private const int SharedMax48Family = 192_000;

    /// <summary>
    /// Builds the output <see cref="WaveFormat"/> for a source format. Int32
    /// sources stay in their native 32-bit integer PCM; other source sample
    /// types use IEEE float32.
    /// </summary>
    public static WaveFormat ForSource(AudioFormat fmt)
    {
        // Int32 keeps the same 32-bit integer layout so source bytes pass through unchanged. Every
        // other sample type is assumed to already be float32.
        if (fmt.SampleType == SampleType.Int32)
            return new WaveFormat(fmt.SampleRate, bits: 32, fmt.Channels);
        return WaveFormat.CreateIeeeFloatWaveFormat(fmt.SampleRate, fmt.Channels);
    }

    /// <summary>
    /// Picks the WASAPI shared-mode output rate. The source rate is used as is,
    /// unless it is above the largest rate of its family
    /// (<see cref="SharedMax441Family"/> for multiples of 11 025 Hz,
    /// <see cref="SharedMax48Family"/> otherwise), in which case that largest
    /// rate is used.
    /// </summary>
    public static int CapToSharedFamily(int sourceRate)
    {
        // Rates divisible by 11025 (22050, 44100, 88200, 352800, …) belong to the 44.1 kHz family,
        // and every other rate is capped at 192000. Example: 352800 becomes 176400, 384000 becomes
        // 192000, and 96000 stays 96000.
        int cap = sourceRate % 11025 == 0 ? SharedMax441Family : SharedMax48Family;
        // Only ever lowers the rate; a source below the cap keeps its own rate.
        return Math.Min(sourceRate, cap);
    }
}
