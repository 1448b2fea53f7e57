using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace GuitarVideoBuilder2.Playback.Output;

/// <summary>
/// Queries the actual playback latency each audio backend reports once it has
/// opened the device and initialised its streaming buffers, rather than the
/// value that was requested.
///
/// All methods are read-only and throw-safe: if the latency cannot be read,
/// the probe returns <see cref="TimeSpan.Zero"/>, and the logging variants
/// swallow exceptions so diagnostics never take down the audition path.
/// </summary>
internal static class OutputLatencyProbe
{
    /// <summary>
    /// FieldInfo for <c>WasapiOut.audioClient</c> — the <see cref="AudioClient"/>
    /// is private on <see cref="WasapiOut"/>; reflection is the only way to
    /// reach it from here. Cached because reflection is slow.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? WasapiAudioClientField =
        typeof(WasapiOut).GetField("audioClient",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    /// <summary>
    /// Reads <c>AsioOut.PlaybackLatency</c> (device output delay in samples) and
    /// converts to time at the current sample rate. Returns
    /// <see cref="TimeSpan.Zero"/> on any NAudio/driver error or when
    /// <paramref name="sampleRate"/> is not positive — callers treat zero as
    /// "latency not available from this backend", not as an error state.
    /// </summary>
    public static TimeSpan GetAsioLatency(AsioOut output, int sampleRate)
    {
        try
        {
            int samples = output.PlaybackLatency;
            // Example: 512 samples at 48000 Hz gives about 10.67 ms. A rate of zero or less
            // returns Zero instead of dividing by zero.
            return sampleRate > 0
                ? TimeSpan.FromSeconds((double)samples / sampleRate)
                : TimeSpan.Zero;
        }
        catch { return TimeSpan.Zero; }
    }

    /// <summary>
    /// Reads the WASAPI <c>AudioClient.StreamLatency</c> (100 ns reference-time
    /// units, converted to ms) via reflection through a private NAudio field.
    /// Returns <see cref="TimeSpan.Zero"/> if the audio client field is
    /// inaccessible or the accessor throws.
    /// </summary>
    public static TimeSpan GetWasapiLatency(WasapiOut output)
    {
        try
        {
            // The field lookup is null if NAudio has no private "audioClient" field. The client is
            // also null until the output has been initialised, and both cases give Zero.
            var client = WasapiAudioClientField?.GetValue(output) as AudioClient;
            if (client is null) return TimeSpan.Zero;
            // StreamLatency is reported in 100 ns reference-time units,
            // 10 000 of which make one millisecond.
            return TimeSpan.FromMilliseconds(client.StreamLatency / RefTimeUnitsPerMs);
        }
        catch { return TimeSpan.Zero; }
    }

    private const double RefTimeUnitsPerMs = 10000.0;
    private const double MsPerSecond = 1000.0;

    /// <summary>
    /// Emits an ASIO playback latency diagnostic line with the driver-reported
    /// latency in samples, the milliseconds it represents at
    /// <paramref name="sampleRate"/>, and the driver's frames per buffer. The
    /// raw queried value is what the log captures, without trying to interpret
    /// it.
    /// </summary>
    public static void LogAsio(AsioOut output, int sampleRate)
    {
        try
        {
            int samples = output.PlaybackLatency;
            // Same conversion as GetAsioLatency, in milliseconds. Example: 256 samples at 44100 Hz
            // gives 5.80 ms.
            double ms = sampleRate > 0 ? samples * MsPerSecond / sampleRate : 0;
            AsioDiagnosticLog.Line(
                $"[DiagLatency] ASIO driver PlaybackLatency={samples} samples " +
                $"({ms:F2}ms @ {sampleRate}Hz, framesPerBuffer={output.FramesPerBuffer})");
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[DiagLatency] ASIO PlaybackLatency query failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the WASAPI stream latency (100 ns reference-time units) and the
    /// buffer size, converts them to milliseconds, and logs them alongside the
    /// requested value. Only meaningful once the output has been initialised.
    /// <paramref name="mode"/> tags which of WASAPI's share modes produced the
    /// measurement so the entry in the log stays unambiguous.
    /// </summary>
    public static void LogWasapi(WasapiOut output, int requestedLatencyMs, string mode)
    {
        try
        {
            // Reflection here uses the same cached field as GetWasapiLatency. A missing field or
            // an uninitialised client both fall into the unreachable-client log line.
            var client = WasapiAudioClientField?.GetValue(output) as AudioClient;
            if (client is null)
            {
                AsioDiagnosticLog.Line(
                    $"[DiagLatency] WASAPI {mode} requested={requestedLatencyMs}ms (AudioClient unreachable — StreamLatency unavailable)");
                return;
            }

            // Example: a StreamLatency of 100000 reference-time units gives 10.00 ms.
            double streamMs = client.StreamLatency / RefTimeUnitsPerMs;
            int bufferFrames = client.BufferSize;
            int sampleRate = output.OutputWaveFormat.SampleRate;
            // BufferSize is in frames. Example: 480 frames at 48000 Hz gives 10.00 ms.
            double bufferMs = sampleRate > 0 ? bufferFrames * MsPerSecond / sampleRate : 0;

            AsioDiagnosticLog.Line(
                $"[DiagLatency] WASAPI {mode} StreamLatency={streamMs:F2}ms " +
                $"(buffer={bufferFrames} frames / {bufferMs:F2}ms @ {sampleRate}Hz, requested={requestedLatencyMs}ms)");
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[DiagLatency] WASAPI {mode} latency query failed: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
