using FFmpeg.AutoGen;

namespace GuitarVideoBuilder2.Playback;

/// <summary>
/// A decoded video frame that owns a cloned <c>AVFrame</c>. Call <see cref="Dispose"/>
/// when done. <see cref="Pts"/> and <see cref="Width"/>/<see cref="Height"/>
/// stay readable after the frame is released.
/// </summary>
public sealed unsafe class VideoFrame : IDisposable
{
    private AVFrame* _frame;
    private bool _disposed;

    /// <summary>
    /// These are copied at construction so they stay readable after the native frame is freed.
    /// </summary>
    public TimeSpan Pts { get; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>Internal: takes ownership of a freshly cloned <c>AVFrame*</c>.</summary>
    internal VideoFrame(AVFrame* clonedFrame, TimeSpan pts)
    {
        if (clonedFrame == null) throw new ArgumentNullException(nameof(clonedFrame));
        _frame = clonedFrame;
        Pts = pts;
        Width = clonedFrame->width;
        Height = clonedFrame->height;
    }

    /// <summary>
    /// Internal: raw <c>AVFrame*</c>, or <c>null</c> once the frame has been disposed.
    /// </summary>
    internal AVFrame* RawFrame => _disposed ? null : _frame;

    /// <summary>
    /// Repeated calls return early. av_frame_free takes a pointer to a pointer and nulls it, so a
    /// local copy is passed and the field is cleared separately.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (_frame != null)
        {
            var f = _frame;
            ffmpeg.av_frame_free(&f);
            _frame = null;
        }

        // The native frame is already released here, so the finalizer has nothing left to do.
        GC.SuppressFinalize(this);
    }

    ~VideoFrame()
    {
        // Safety net: a leaked VideoFrame must not keep the native frame alive.
        if (_disposed) return;
        if (_frame != null)
        {
            var f = _frame;
            ffmpeg.av_frame_free(&f);
            _frame = null;
        }
    }
}
