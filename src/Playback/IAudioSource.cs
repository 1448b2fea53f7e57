namespace GuitarVideoBuilder2.Playback;

/// <summary>
/// Pull-based interleaved audio source. Live sources report a zero Duration and CanSeek false.
///
/// Concurrency: a single-threaded pull model. The output thread is the primary caller of <see cref="Read"/>
/// and <see cref="Seek"/>; the UI thread reads <see cref="Format"/>, <see cref="Duration"/>, and
/// <see cref="Position"/>. Callers must marshal. <see cref="CoverArtBytes"/> is set at open time and
/// read-only afterward — safe to read from any thread.
///
/// The caller owns the source lifetime and must dispose it.
/// </summary>
public interface IAudioSource : IDisposable
{
    /// <summary>
    /// Read and Seek work in bytes of this layout, so a Read count is a multiple of the frame size
    /// only if the source keeps to it.
    /// </summary>
    AudioFormat Format { get; }

    /// <summary>
    /// Total duration of the source. Zero for live capture (see <see cref="CanSeek"/>). Container
    /// metadata may overestimate — treat as a hint, not a cursor target.
    /// </summary>
    TimeSpan Duration { get; }

    /// <summary>
    /// Under the pull model this advances as Read consumes data, and the UI thread reads it without
    /// locking.
    /// </summary>
    TimeSpan Position { get; }

    /// <summary>
    /// True for seekable file-backed sources, false for live capture. Consumers must gate
    /// <c>Seek</c> / <c>Duration</c> usage through this flag.
    /// </summary>
    bool CanSeek { get; }

    /// <summary>
    /// Source's embedded artwork, or null when there is none. Safe to read from any thread.
    /// </summary>
    byte[] CoverArtBytes { get; }

    /// <summary>
    /// Returns the number of bytes written into the destination; live sources may return fewer than
    /// requested.
    /// </summary>
    int Read(Span<byte> destination);

    /// <summary>
    /// Only valid when CanSeek is true; live capture sources cannot honour it.
    /// </summary>
    void Seek(TimeSpan position);
}
