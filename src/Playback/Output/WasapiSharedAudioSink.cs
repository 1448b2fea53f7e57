namespace GuitarVideoBuilder2.Playback.Output;
// SKELETON
public sealed class WasapiSharedAudioSink : IAudioSink
{
    public WasapiSharedAudioSink(string? deviceId) => throw new NotImplementedException();
    public bool FellBackToShared => false;
    public void PreheatPreflight(AudioFormat format) => throw new NotImplementedException();
    public AudioFormat? CurrentFormat => throw new NotImplementedException();
    public int? RequiredChannels => throw new NotImplementedException();
    public double Volume { get; set; }
    public TimeSpan OutputPosition => throw new NotImplementedException();
    public int Generation => throw new NotImplementedException();
    public TimeSpan OutputLatency => throw new NotImplementedException();
    public int ResolvePlaybackRate(int sourceRate) => throw new NotImplementedException();
    public Task PrepareAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public void Initialize(IAudioSource source) => throw new NotImplementedException();
    public Task StartAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public void Start() => throw new NotImplementedException();
    public void Pause() => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
    public event EventHandler? PlaybackStopped;
    public event EventHandler<Exception>? ErrorOccurred;
    public void Dispose() => throw new NotImplementedException();
}
