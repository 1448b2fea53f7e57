using System;

namespace GuitarVideoBuilder2.Playback;

/// <summary>
/// Device-anchored master clock: media_time = base_media_pos + (sinkPosition - base_sink_pos).
/// Readers always get a coherent snapshot under a single lock.
/// </summary>
public sealed class MediaClock
{
    private readonly IAudioSink _sink;
    private int _lastGeneration;
    private TimeSpan _baseSinkPos;
    private TimeSpan _baseMediaPos;
    private volatile bool _paused;
    private bool _initialized;
    private TimeSpan _videoPresentationOffset;
    private readonly object _lock = new();

    public MediaClock(IAudioSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        _sink = sink;
    }

    public TimeSpan Now
    {
        get
        {
            lock (_lock)
            {
                // Generation is read before position so a counter restart is noticed together with
                // the position it produced.
                int gen = _sink.Generation;
                var raw = _sink.OutputPosition;

                if (!_initialized)
                {
                    // The first read anchors to the current device position, so Now starts from
                    // the base media position, zero until Reset.
                    _lastGeneration = gen;
                    _baseSinkPos = raw;
                    _initialized = true;
                }
                else if (gen != _lastGeneration)
                {
                    _lastGeneration = gen;
                    // After a generation change the media base is kept; Reset supplies the correct
                    // one once the restart is handled.
                    _baseSinkPos = raw;
                    // _baseMediaPos set externally via Reset()
                }

                // Subtract output latency: OutputPosition counts frames handed to the
                // device, but buffered frames are still waiting to be played. Without
                // this, audio runs ahead of clock-driven video by roughly that buffer.
                var t = _baseMediaPos + (raw - _baseSinkPos) - _sink.OutputLatency + _videoPresentationOffset;
                // Clamped so latency subtraction right after an anchor never yields a negative
                // time, e.g. base 0, advanced 20ms, latency 100ms gives 0.
                return t < TimeSpan.Zero ? TimeSpan.Zero : t;
            }
        }
    }

    public bool IsPaused => _paused;

    /// <summary>
    /// Only records the state; Now keeps following the sink position regardless.
    /// </summary>
    public void NotifyPaused(bool paused) => _paused = paused;

    /// <summary>
    /// Re-anchor the clock: set base from the current device position and a new media position.
    /// </summary>
    public void Reset(TimeSpan mediaPos) 
    {
        lock (_lock)
        {
            _baseMediaPos = mediaPos;
            // Re-anchoring here means the next Now returns mediaPos minus latency plus offset,
            // even if the generation also changed.
            _baseSinkPos = _sink.OutputPosition;
            _lastGeneration = _sink.Generation;
            _initialized = true;
        }
    }

    /// <summary>
    /// Constant offset added to <see cref="Now"/>, set under the same lock so readers of
    /// <see cref="Now"/> always see it together with the sink position.
    /// </summary>
    public void SetVideoPresentationOffset(TimeSpan offset)
    {
        lock (_lock)
        {
            _videoPresentationOffset = offset;
        }
    }

    public TimeSpan VideoPresentationOffset { get { lock (_lock) { return _videoPresentationOffset; } } }
}
