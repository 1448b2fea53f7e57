/*
 * Wraps an audio source so NAudio can pull its bytes unchanged, in the format
 * SinkWaveFormat.ForSource derives from the source format. Each Read compares how far the source
 * position moved with the duration of the bytes returned, and logs any mismatch over 5 ms under
 * the sink label and read number.
 */
using NAudio.Wave;

namespace GuitarVideoBuilder2.Playback.Output;

/// <summary>
/// Thin adapter exposing an <see cref="IAudioSource"/> as an
/// NAudio <see cref="IWaveProvider"/>. The output <see cref="WaveFormat"/> is
/// built via <see cref="SinkWaveFormat.ForSource"/> so the source's bytes flow
/// through verbatim. Reads whose position advance differs from the byte count
/// by more than 5 ms are logged as jumps.
/// </summary>
internal sealed class PassthroughWaveProvider : IWaveProvider
{
    private readonly IAudioSource _source;
    private readonly string _diagLabel;
    private int _diagReadCount;

    public WaveFormat WaveFormat { get; }

    public PassthroughWaveProvider(IAudioSource source, string? sinkLabel = null)
    {
        _source  = source;
        _diagLabel = sinkLabel ?? "PassthroughWP";
        WaveFormat = SinkWaveFormat.ForSource(source.Format);
        // The format line is logged only when a caller passes a label; the default label only tags
        // jump lines.
        if (sinkLabel is not null)
        {
            AsioDiagnosticLog.Line(
                $"[{sinkLabel}] WaveFormat built: " +
                $"{WaveFormat.SampleRate}Hz, {WaveFormat.BitsPerSample}bit, " +
                $"{WaveFormat.Channels}ch, " +
                $"encoding={WaveFormat.Encoding} " +
                $"(source SampleType={source.Format.SampleType})");
        }
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        var posBefore = TimeSpan.Zero;
        int bytesPerSecond = 0;
        // If either property throws, bytesPerSecond stays 0 and the jump check below is skipped
        // for this read.
        try { posBefore = _source.Position; bytesPerSecond = _source.Format.BytesPerSecond; } catch { }

        int read = _source.Read(buffer.AsSpan(offset, count));

        if (bytesPerSecond > 0 && read > 0)
        {
            try
            {
                var posAfter = _source.Position;
                var actualAdvance = posAfter - posBefore;
                // Example: at 384 000 bytes per second, 3 840 bytes read expect a 10 ms advance,
                // so a 20 ms advance gives a 10 ms delta and is logged.
                var expectedAdvance = TimeSpan.FromSeconds((double)read / bytesPerSecond);
                var delta = actualAdvance - expectedAdvance;
                var flagThreshold = TimeSpan.FromMilliseconds(5);
                if (delta > flagThreshold || delta < -flagThreshold)
                {
                    AsioDiagnosticLog.Line(
                        $"[DiagSeek-AudioReadJump-{_diagLabel} #{_diagReadCount}] " +
                        $"posBefore={posBefore.TotalSeconds:F3}s posAfter={posAfter.TotalSeconds:F3}s " +
                        $"actualAdvance={actualAdvance.TotalMilliseconds:F2}ms " +
                        $"expectedAdvance={expectedAdvance.TotalMilliseconds:F2}ms " +
                        $"delta={delta.TotalMilliseconds:F2}ms " +
                        $"got={read} count={count}");
                }
            }
            catch { }
        }
        // Incremented on every call, including zero-byte and unchecked reads, so the logged number
        // is the call index.
        _diagReadCount++;
        return read;
    }
}
