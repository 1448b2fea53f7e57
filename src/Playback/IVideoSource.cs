namespace GuitarVideoBuilder2.Playback;

/// <summary>
/// The member order follows sample width, except that Float32 comes first as 0.
/// </summary>
public enum SampleType
{
    /// <summary>
    /// Float32 uses 4 bytes per sample, the same width as Int32.
    /// </summary>
    Float32 = 0,
    Int16 = 1,
    Int24 = 2,
    Int32 = 3,
}

/// <summary>
/// Pull-based video decoder. <see cref="TryReadFrame"/> returns one decoded frame per call
/// with its presentation timestamp; the caller drives the cadence.
///
/// <para>Seek semantics: <see cref="Seek"/> snaps to the nearest preceding keyframe, so
/// the first <see cref="TryReadFrame"/> after a seek may have a PTS slightly earlier than
/// the requested position. Read <see cref="PostSeekActualPosition"/> after a call to get
/// the exact frame shown.</para>
/// </summary>
public interface IVideoSource : IDisposable
{
    /// <summary>Format of the video stream.</summary>
    VideoFormat Format { get; }

    /// <summary>Total video-stream duration. May be <see cref="TimeSpan.Zero"/> for live or
    /// indefinite sources; treat container metadata as a hint, not a cursor target.</summary>
    TimeSpan Duration { get; }

    /// <summary>True for seekable file sources.</summary>
    bool CanSeek { get; }

    /// <summary>Chapter markers in the source, in start-time order; empty when
    /// the container carries none.</summary>
    IReadOnlyList<VideoChapter> Chapters { get; }

    /// <summary>
    /// Decode and return the next frame. Returns false at end of stream or on a non-recoverable error.
    /// </summary>
    bool TryReadFrame(out VideoFrame frame);

    /// <summary>Seek to a keyframe at or before <paramref name="position"/>. Use
    /// <see cref="PostSeekActualPosition"/> to learn exactly where the next frame lands.</summary>
    void Seek(TimeSpan position);

    /// <summary>PTS of the first frame returned after the last <see cref="Seek"/>, or null if
    /// no seek has happened yet (or the backend doesn't track this).</summary>
    TimeSpan? PostSeekActualPosition { get; }
}
