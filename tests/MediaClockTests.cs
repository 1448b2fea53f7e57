/*
 * Checks how MediaClock turns the sink's output position into media time, using a FakeSink whose
 * position, latency and generation each test sets by hand. The clock reads the sink on each Now,
 * anchors to the position it sees first, and re-anchors when the sink's generation changes.
 */
using GuitarVideoBuilder2.Playback;

namespace GuitarVideoBuilder2.Tests;

public class MediaClockTests
{
    private readonly FakeSink _sink = new();

    private static TimeSpan Ms(double ms) => TimeSpan.FromMilliseconds(ms);

    [Fact]
    public void FirstReadAnchorsToTheDevicePosition()
    {
        _sink.OutputPosition = Ms(5000);
        var clock = new MediaClock(_sink);
        // Built while the device is at 5000 ms, the clock reads zero, and 250 ms of device
        // progress then reads as 250 ms.
        Assert.Equal(TimeSpan.Zero, clock.Now);
        _sink.OutputPosition = Ms(5250);
        Assert.Equal(Ms(250), clock.Now);
    }

    [Fact]
    public void ResetStartsFromTheMediaPositionLessLatencyPlusOffset()
    {
        var clock = new MediaClock(_sink);
        _sink.OutputPosition = Ms(3000);
        _sink.OutputLatency = Ms(100);
        clock.SetVideoPresentationOffset(Ms(40));
        // A generation change before the Reset must not re-anchor again on the next read.
        _sink.Generation = 1;
        clock.Reset(Ms(10_000));
        _sink.OutputPosition = Ms(3500);
        // The 10,000 ms media base plus 500 ms played (3500 − 3000), less 100 ms latency, plus the
        // 40 ms offset gives 10,440 ms.
        Assert.Equal(Ms(10_440), clock.Now);
    }

    [Fact]
    public void GenerationChangeReanchorsTheSinkBaseAndKeepsTheMediaBase()
    {
        var clock = new MediaClock(_sink);
        _sink.OutputPosition = Ms(5000);
        clock.Reset(Ms(10_000));
        _sink.OutputPosition = Ms(7000);
        Assert.Equal(Ms(12_000), clock.Now);

        // The counter restarts from zero.
        _sink.Generation++;
        _sink.OutputPosition = TimeSpan.Zero;
        // After the generation bump the 2000 ms played earlier is not carried over: device
        // position zero maps straight back to the 10,000 ms media base.
        Assert.Equal(Ms(10_000), clock.Now);
        _sink.OutputPosition = Ms(500);
        Assert.Equal(Ms(10_500), clock.Now);
    }

    [Fact]
    public void LatencyLargerThanThePlayedTimeClampsAtZero()
    {
        var clock = new MediaClock(_sink);
        clock.Reset(TimeSpan.Zero);
        _sink.OutputLatency = Ms(100);
        _sink.OutputPosition = Ms(20);
        // 20 ms played less 100 ms latency would be negative, so Now is held at zero rather than
        // going below it.
        Assert.Equal(TimeSpan.Zero, clock.Now);
    }

    /// <summary>
    /// Only OutputPosition, Generation and OutputLatency feed the clock here; the other members are
    /// inert stubs, and the events discard their handlers.
    /// </summary>
    private sealed class FakeSink : IAudioSink
    {
        public TimeSpan OutputPosition { get; set; }
        public int Generation { get; set; }
        public TimeSpan OutputLatency { get; set; }
        public AudioFormat? CurrentFormat => null;
        public int? RequiredChannels => null;
        public double Volume { get; set; }
        public int ResolvePlaybackRate(int sourceRate) => sourceRate;
        public Task PrepareAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public void Initialize(IAudioSource source) { }
        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public void Start() { }
        public void Pause() { }
        public void Stop() { }
        public void Dispose() { }
        public event EventHandler PlaybackStopped { add { } remove { } }
        public event EventHandler<Exception> ErrorOccurred { add { } remove { } }
    }
}
