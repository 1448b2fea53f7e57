using NAudio.Wave;

namespace GuitarVideoBuilder2.Playback.Output;

/// <summary>
/// Lightweight per-read multiplier applied to every sample that flows
/// through it.
///
/// Volume is a settable property (settable from the UI thread while the
/// audio thread is reading) backed by a plain field.
/// </summary>
public sealed class SoftVolumeProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private double _volume = 1.0;

    public SoftVolumeProvider(ISampleProvider source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Linear 0.0 (mute) … 1.0 (unity). Values outside the range are clamped.</summary>
    public double Volume
    {
        get => _volume;
        // The UI thread writes this double while the audio thread reads it, with no lock. The
        // clamp means Read only ever sees values from 0 to 1.
        set => _volume = Math.Clamp(value, 0.0, 1.0);
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        if (read == 0) return 0;
        // At unity the buffer is passed through unchanged. Any value below 1, including 0, runs
        // the loop.
        if (_volume >= 1.0) return read;   // skip the multiply when no attenuation needed

        float g = (float)_volume;
        // Only the samples actually returned are scaled, from offset to offset+read, never the
        // whole count.
        int end = offset + read;
        for (int i = offset; i < end; i++)
            buffer[i] *= g;
        return read;
    }
}
