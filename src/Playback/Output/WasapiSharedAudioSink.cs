using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace GuitarVideoBuilder2.Playback.Output;

/// <summary>
/// WASAPI shared mode: the Windows audio engine mixes and converts to the device format, so any
/// rate plays. The rate is capped to its family so the decoder resamples at most once.
/// </summary>
public sealed class WasapiSharedAudioSink : WasapiAudioSink
{
    public WasapiSharedAudioSink(string? deviceId) : base(deviceId, "WasapiShared")
    {
    }

    public override int ResolvePlaybackRate(int sourceRate) => SinkWaveFormat.CapToSharedFamily(sourceRate);
}

/// <summary>
/// What the shared and exclusive sinks have in common: a WasapiOut per Initialize, fed by
/// <see cref="DeviceFeed"/>. Public only because the sinks are; the private protected
/// constructor keeps other assemblies from deriving.
/// </summary>
public abstract class WasapiAudioSink : IAudioSink
{
    /// <summary>
    /// Short: the clock subtracts the stream latency WASAPI reports, which need not cover what is
    /// queued in this buffer, so a small buffer bounds how far the clock can run ahead of the
    /// sound. Still a few device periods, enough to ride out a GC pause.
    /// </summary>
    private const int RequestedLatencyMs = 30;

    private readonly string _label;
    private MMDevice? _device;
    private WasapiOut? _output;
    private DeviceFeed? _feed;
    private IAudioSource? _source;
    private double _volume = 1.0;
    private int _generation;
    private TimeSpan _latency;
    private bool _disposed;

    public event EventHandler? PlaybackStopped;
    public event EventHandler<Exception>? ErrorOccurred;

    /// <summary>
    /// Opens the endpoint now, so a vanished device fails CreateSink and the caller can fall back;
    /// the stream is opened only at Initialize, as the sink being replaced may still hold the
    /// device meanwhile.
    /// </summary>
    private protected WasapiAudioSink(string? deviceId, string label)
    {
        DeviceId = deviceId;
        _label = label;
        using MMDevice device = OpenEndpoint();
        using AudioClient client = device.AudioClient;
        DeviceChannels = client.MixFormat.Channels;
        AsioDiagnosticLog.Line($"[selection] {label} ctor endpoint='{device.FriendlyName}' id='{deviceId ?? "(default)"}' mix={client.MixFormat}");
    }

    /// <summary>The endpoint id; null for the default render endpoint.</summary>
    private protected string? DeviceId { get; }

    /// <summary>The channel count of the endpoint's mix format.</summary>
    private protected int DeviceChannels { get; }

    public AudioFormat? CurrentFormat => _source?.Format;

    /// <summary>
    /// The endpoint's own channel count, so the decoder spreads a mono file to both sides: a mono
    /// stream's speaker mask names front-left alone, which the shared mixer plays on the left only,
    /// and an exclusive stream rarely opens in any other count.
    /// </summary>
    public int? RequiredChannels => DeviceChannels;

    public double Volume
    {
        get => _volume;
        set
        {
            // Applied in the feed, not through WasapiOut.Volume, which would move the endpoint's
            // master volume for every program and is not available in exclusive mode.
            _volume = Math.Clamp(value, 0.0, 1.0);
            if (_feed != null)
                _feed.Volume = _volume;
        }
    }

    public TimeSpan OutputPosition => _feed?.Position ?? TimeSpan.Zero;

    public int Generation => Volatile.Read(ref _generation);

    public TimeSpan OutputLatency => _latency;

    public abstract int ResolvePlaybackRate(int sourceRate);

    /// <summary>Nothing to prepare: WasapiOut is cheap to create once the format is known.</summary>
    public Task PrepareAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A new feed restarts the position count, hence the new Generation. The endpoint is opened
    /// afresh on this thread, so WasapiOut's COM objects all come from the thread that drives it.
    /// A throwing open leaves no output behind, so Start refuses until an Initialize succeeds.
    /// </summary>
    public void Initialize(IAudioSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        ObjectDisposedException.ThrowIf(_disposed, this);
        DisposeOutput();

        var feed = new DeviceFeed(source, _label, _volume, RaiseEndOfStream);
        _device = OpenEndpoint();
        WasapiOut output = OpenOutput(feed, source.Format);
        output.PlaybackStopped += OnOutputStopped;
        _output = output;
        _feed = feed;
        _source = source;
        // Read once: the stream latency is fixed for the life of the stream, and MediaClock asks
        // for it on every tick.
        _latency = OutputLatencyProbe.GetWasapiLatency(output);
        Interlocked.Increment(ref _generation);
    }

    private MMDevice OpenEndpoint()
    {
        using var enumerator = new MMDeviceEnumerator();
        return ExclusiveFormatCheck.OpenEndpoint(enumerator, DeviceId);
    }

    /// <summary>The exclusive sink overrides this to try exclusive mode first.</summary>
    private protected virtual WasapiOut OpenOutput(IWaveProvider feed, AudioFormat format) =>
        Open(feed, AudioClientShareMode.Shared);

    private protected WasapiOut Open(IWaveProvider feed, AudioClientShareMode mode)
    {
        var output = new WasapiOut(_device!, mode, useEventSync: true, RequestedLatencyMs);
        try
        {
            output.Init(feed);
        }
        catch
        {
            output.Dispose();
            throw;
        }
        AsioDiagnosticLog.Line($"[{_label}] WasapiOut opened {mode} at {output.OutputWaveFormat}");
        OutputLatencyProbe.LogWasapi(output, RequestedLatencyMs, mode.ToString());
        return output;
    }

    /// <summary>
    /// Nothing to warm up: the stream starts within a device period at Start, and no stream runs
    /// while a file only sits loaded.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public void Start()
    {
        if (_output == null || _feed == null)
            throw new InvalidOperationException("Sink is not initialized.");
        _feed.Playing = true;
        _output.Play();
        AsioDiagnosticLog.Line($"[{_label}] Start()");
    }

    /// <summary>
    /// The stream runs on, fed silence, rather than WasapiOut.Pause, which leaves it running with
    /// nothing refilling the buffer: a glitch in exclusive mode.
    /// </summary>
    public void Pause()
    {
        if (_feed != null)
            _feed.Playing = false;
        AsioDiagnosticLog.Line($"[{_label}] Pause() -> feed silent");
    }

    /// <summary>WasapiOut.Stop drops what is queued; its PlaybackStopped is not passed on.</summary>
    public void Stop()
    {
        if (_feed != null)
            _feed.Playing = false;
        try
        {
            _output?.Stop();
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[{_label}] Stop() exception: {ex.Message}");
        }
    }

    public void BeginSeek()
    {
        if (_feed != null)
            _feed.Seeking = true;
    }

    public void EndSeek()
    {
        if (_feed != null)
            _feed.Seeking = false;
    }

    /// <summary>
    /// WasapiOut raises this when its thread ends: on Stop and Dispose without an exception (the
    /// natural end comes from the feed instead), on a device error with one.
    /// </summary>
    private void OnOutputStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception == null)
            return;
        AsioDiagnosticLog.Line($"[{_label}] device error: {e.Exception.GetType().Name}: {e.Exception.Message}");
        ErrorOccurred?.Invoke(this, e.Exception);
    }

    /// <summary>Called on WasapiOut's thread, inside the feed's lock: subscribers run elsewhere.</summary>
    private void RaiseEndOfStream()
    {
        Task.Run(() =>
        {
            AsioDiagnosticLog.Line($"[{_label}] source EOF -> raising PlaybackStopped (off-thread)");
            PlaybackStopped?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>Unsubscribed first, so the stop inside Dispose raises nothing.</summary>
    private void DisposeOutput()
    {
        if (_output != null)
        {
            _output.PlaybackStopped -= OnOutputStopped;
            try
            {
                _output.Dispose();
            }
            catch (Exception ex)
            {
                AsioDiagnosticLog.Line($"[{_label}] WasapiOut dispose exception: {ex.Message}");
            }
            _output = null;
            SinkTransitionState.MarkWasapiDisposed();
        }
        _device?.Dispose();
        _device = null;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        DisposeOutput();
        _source = null;
    }

    /// <summary>
    /// What WasapiOut pulls. It always fills the whole request: silence while paused, seeking or
    /// past the end, so WasapiOut never sees the short read it would stop on, and an exclusive
    /// device never starves. Only the source's audio counts toward Position.
    /// </summary>
    private sealed class DeviceFeed : IWaveProvider
    {
        private readonly SoftVolumeProvider _volume;
        private readonly IWaveProvider _samples;
        private readonly Action _endOfStream;
        // Read holds it across the source read, so setting Seeking waits out a read in flight and
        // the decoder is never read while it seeks.
        private readonly object _gate = new();
        private bool _playing;
        private bool _seeking;
        private long _bytesPlayed;

        public DeviceFeed(IAudioSource source, string label, double volume, Action endOfStream)
        {
            _volume = new SoftVolumeProvider(new PassthroughWaveProvider(source, label).ToSampleProvider()) { Volume = volume };
            _samples = _volume.ToWaveProvider();
            _endOfStream = endOfStream;
            // The float samples above, labelled as WaveFormatExtensible: the format
            // ExclusiveFormatCheck tests, so an accepted exclusive stream needs no conversion.
            WaveFormat = new WaveFormatExtensible(source.Format.SampleRate, 32, source.Format.Channels);
        }

        public WaveFormat WaveFormat { get; }

        public double Volume
        {
            set => _volume.Volume = value;
        }

        public TimeSpan Position =>
            TimeSpan.FromSeconds((double)Interlocked.Read(ref _bytesPlayed) / WaveFormat.AverageBytesPerSecond);

        /// <summary>Setting it true also re-arms the end-of-stream signal after a rewind.</summary>
        public bool Playing
        {
            set { lock (_gate) _playing = value; }
        }

        public bool Seeking
        {
            set { lock (_gate) _seeking = value; }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (_gate)
            {
                int got = 0;
                if (_playing && !_seeking)
                {
                    got = _samples.Read(buffer, offset, count);
                    // The first empty read is the end: signalled once, then silence until Start.
                    if (got == 0)
                    {
                        _playing = false;
                        _endOfStream();
                    }
                    Interlocked.Add(ref _bytesPlayed, got);
                }
                Array.Clear(buffer, offset + got, count - got);
                return count;
            }
        }
    }
}
