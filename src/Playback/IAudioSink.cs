using System;
using System.Threading;
using System.Threading.Tasks;

namespace GuitarVideoBuilder2.Playback;

/// <summary>
/// Output side of playback; MediaClock reads OutputPosition, Generation and OutputLatency to derive
/// media time.
/// </summary>
public interface IAudioSink : IDisposable
{
    /// <summary>
    /// Null while no source is initialized or the sink has no fixed format yet.
    /// </summary>
    AudioFormat? CurrentFormat { get; }
    int? RequiredChannels { get; }
    double Volume { get; set; }

    /// <summary>
    /// The active device's negotiated output format: output rate, channel count, and whether
    /// ASIO performs sample-rate conversion. Null for devices without such negotiation.
    /// </summary>
    (int SampleRate, int Channels, bool AsioConverterActive)? DeviceFormat => null;

    /// <summary>The device's actual output rate in Hz, for the player status bar's SAMPLE RATE readout.</summary>
    int? DeviceOutputSampleRate => null;

    /// <summary>
    /// Whether recovery requires full re-init with a rebuilt <see cref="IAudioSource"/> instead
    /// of the common flush-and-replay path.
    /// </summary>
    bool RequiresReinitForCurrentSettings => false;

    /// <summary>
    /// Advances with frames handed to the device; MediaClock subtracts OutputLatency to get what is
    /// actually audible.
    /// </summary>
    TimeSpan OutputPosition { get; }
    /// <summary>
    /// A change tells MediaClock the position counter restarted, so it re-anchors its base sink
    /// position instead of trusting the old one.
    /// </summary>
    int Generation { get; }
    TimeSpan OutputLatency { get; }

    /// <summary>
    /// The rate the sink will actually open for <paramref name="sourceRate"/>. Lets the
    /// caller align a source built at that rate with the sink before it is attached, avoiding
    /// a double conversion.
    /// </summary>
    int ResolvePlaybackRate(int sourceRate);

    Task PrepareAsync(CancellationToken cancellationToken);

    void Initialize(IAudioSource source);

    Task StartAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Synchronous counterpart of StartAsync.
    /// </summary>
    void Start();

    void Pause();

    void Stop();

    void BeginSeek() { }

    void EndSeek() { }

    /// <summary>Fires when playback naturally reaches the end of the buffered source (non-looping). Not fired by an explicit Stop().</summary>
    event EventHandler PlaybackStopped;

    event EventHandler<Exception> ErrorOccurred;
}
