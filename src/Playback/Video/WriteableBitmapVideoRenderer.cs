using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FFmpeg.AutoGen;
using ID3D11Device = Vortice.Direct3D11.ID3D11Device;

namespace GuitarVideoBuilder2.Playback.Video;

/// <summary>
/// Video sink that converts decoded frames with swscale into a <see cref="WriteableBitmap"/>
/// the window shows in its Image (HostElement is null, so the window binds the bitmap through
/// <see cref="BitmapChanged"/>).
///
/// <para>One render thread, alive for the renderer's lifetime because the window reuses the
/// renderer across players, reads frames while playing and shows each once the clock reaches
/// its Pts. A frame whose successor is already due is dropped. BeginSeek and Stop bump a
/// generation, so a frame read for the old position is never shown. While not playing, the
/// frame at a new position (after Initialize, EndSeek and RenderCurrentFrame) is read and shown
/// on the calling thread, so a paused seek shows its picture at once.</para>
///
/// <para>The bitmap belongs to the UI thread. Frames are converted into a staging buffer and
/// copied with WritePixels in a dispatcher callback; at most one callback is queued, so a slow
/// UI thread only ever copies the newest frame. Nothing here waits on the UI thread, which
/// keeps Stop safe on it (the window disposes the player on the UI thread when it closes).</para>
/// </summary>
public sealed unsafe class WriteableBitmapVideoRenderer : IVideoSink
{
    /// <summary>
    /// Longest single wait for a frame's time, so a clock that jumps (seek re-anchor, device
    /// restart) or resumes is noticed quickly.
    /// </summary>
    private static readonly TimeSpan MaxWaitSlice = TimeSpan.FromMilliseconds(10);

    /// <summary>
    /// A late frame is still shown when nothing was shown for this long, so a decoder slower than
    /// real time gives a low frame rate instead of a frozen picture.
    /// </summary>
    private static readonly TimeSpan MaxFrameGap = TimeSpan.FromMilliseconds(100);

    private readonly Dispatcher _dispatcher;
    private readonly Thread _thread;

    // Playback state, guarded by _gate; the render thread waits on _gate for changes.
    private readonly object _gate = new();
    private IVideoSource? _source;
    private MediaClock? _clock;
    private TimeSpan _frameInterval = VideoFormat.DefaultFrameInterval;
    // A frame read while playing but not yet due when Pause came; shown first on resume.
    private VideoFrame? _pending;
    private int _generation;
    private bool _playing;
    private bool _seeking;
    // A TryReadFrame is in progress; BeginSeek, Stop and Initialize wait for it to return.
    private bool _reading;
    // End of stream or a failure: no more reads until the next seek, stop or Initialize.
    private bool _halted;
    private bool _disposed;

    // Conversion and staging, guarded by _stagingLock (render/player threads write, UI reads).
    private readonly object _stagingLock = new();
    private VideoFormat _format;
    private SwsContext* _sws;
    private byte* _scaled;
    private nuint _scaledCapacity;
    private byte* _staging;
    private nuint _stagingCapacity;
    private int _stagingWidth;
    private int _stagingHeight;
    private int _stagingStride;
    private bool _stagingDirty;
    private bool _presentPosted;
    private WriteableBitmap? _bitmap;

    public WriteableBitmapVideoRenderer(Dispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        _dispatcher = dispatcher;
        _thread = new Thread(RenderLoop)
        {
            Name = "GuitarVideoBuilder2-VideoRender",
            // The window never disposes its renderer, so the thread must not keep the process alive.
            IsBackground = true,
        };
        _thread.Start();
    }

    public event EventHandler<ImageSource>? BitmapChanged;

    public event EventHandler<Exception>? ErrorOccurred;

    /// <summary>
    /// Null: swscale needs frames in system memory, so the decoder copies hardware frames there.
    /// </summary>
    public ID3D11Device? HardwareDecodeDevice => null;

    /// <summary>
    /// Shows the source's first frame at once: MediaPlayer has already done any warm seek, and
    /// nothing else would show a picture before Play.
    /// </summary>
    public void Initialize(IVideoSource source, MediaClock clock)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(clock);
        VideoFormat format = source.Format;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            InvalidateLocked();
            WaitForReadLocked();
            _source = source;
            _clock = clock;
            _playing = false;
            _seeking = false;
            _frameInterval = format.FrameInterval > TimeSpan.Zero ? format.FrameInterval : VideoFormat.DefaultFrameInterval;
        }
        lock (_stagingLock)
        {
            _format = format;
        }
        AsioDiagnosticLog.Line(
            $"[VideoRender] init {format.Width}x{format.Height} {format.PixelFormat} display={format.DisplayWidth}x{format.DisplayHeight} " +
            $"rotation={format.Rotation} fps={format.AvgFrameRate:F3}");
        ShowNextFrame();
    }

    public void Start()
    {
        lock (_gate)
        {
            _playing = true;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Keeps the frame that was waiting for its time, so Start resumes with it.
    /// </summary>
    public void Pause()
    {
        lock (_gate)
        {
            _playing = false;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Returns only when no read is in progress, because MediaPlayer seeks or disposes the
    /// source right after this.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            _playing = false;
            InvalidateLocked();
            WaitForReadLocked();
        }
    }

    /// <summary>
    /// Waits for a read in progress so it cannot take the frame the decoder's seek parks for
    /// the new position; no read starts again until EndSeek.
    /// </summary>
    public void BeginSeek()
    {
        lock (_gate)
        {
            _seeking = true;
            InvalidateLocked();
            WaitForReadLocked();
        }
    }

    /// <summary>
    /// While playing, the render thread shows the frame at the new position when it is due;
    /// otherwise it is shown here, since the paused clock would never make it due.
    /// </summary>
    public void EndSeek()
    {
        lock (_gate)
        {
            _seeking = false;
            Monitor.PulseAll(_gate);
        }
        ShowNextFrame();
    }

    /// <summary>
    /// MediaPlayer calls this after seeking the source and re-anchoring the clock, so the next
    /// frame the source delivers is the frame at the clock's position.
    /// </summary>
    public void RenderCurrentFrame() => ShowNextFrame();

    /// <summary>
    /// Drops the bitmap so the window's Image shows nothing; the window's handler takes a null
    /// source. The next frame makes a new bitmap and raises BitmapChanged again.
    /// </summary>
    public void ClearDisplay()
    {
        lock (_stagingLock)
        {
            // A copy still queued on the dispatcher must not bring the old picture back.
            _stagingDirty = false;
            _bitmap = null;
        }
        BitmapChanged?.Invoke(this, null!);
    }

    /// <summary>
    /// Does not dispose the source: MediaPlayer owns it.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            InvalidateLocked();
        }
        if (!ReferenceEquals(Thread.CurrentThread, _thread)) _thread.Join();
        lock (_stagingLock)
        {
            ffmpeg.sws_freeContext(_sws);
            _sws = null;
            NativeMemory.AlignedFree(_scaled);
            _scaled = null;
            NativeMemory.AlignedFree(_staging);
            _staging = null;
        }
    }

    private void RenderLoop()
    {
        long lastShownTicks = 0;
        while (true)
        {
            IVideoSource source;
            MediaClock clock;
            TimeSpan frameInterval;
            int generation;
            VideoFrame? frame;
            lock (_gate)
            {
                while (!_disposed && (!_playing || _seeking || _halted || _source is null || _clock is null))
                {
                    Monitor.Wait(_gate);
                }
                if (_disposed) return;
                source = _source!;
                clock = _clock!;
                frameInterval = _frameInterval;
                generation = _generation;
                frame = _pending;
                _pending = null;
                _reading = frame is null;
            }

            if (frame is null && !TryRead(source, generation, out frame)) continue;
            if (!WaitUntilDue(frame, clock, generation)) continue;

            try
            {
                // Late means the next frame is due already; showing this one would only delay it.
                bool late = clock.Now - frame.Pts >= frameInterval;
                if (late && Stopwatch.GetElapsedTime(lastShownTicks) < MaxFrameGap) continue;
                Present(frame, generation);
                lastShownTicks = Stopwatch.GetTimestamp();
            }
            catch (Exception ex)
            {
                // A conversion that failed once fails for every frame, so reading stops until
                // the next seek, stop or Initialize instead of reporting each frame.
                Report(ex);
                lock (_gate)
                {
                    if (generation == _generation) _halted = true;
                }
            }
            finally
            {
                frame.Dispose();
            }
        }
    }

    /// <summary>
    /// The caller has set _reading. Returns false, with nothing to dispose, when the source has
    /// no more frames or a seek or stop began during the read.
    /// </summary>
    private bool TryRead(IVideoSource source, int generation, [NotNullWhen(true)] out VideoFrame? frame)
    {
        frame = null;
        bool read = false;
        try
        {
            read = source.TryReadFrame(out frame);
        }
        catch (Exception ex)
        {
            Report(ex);
        }
        lock (_gate)
        {
            _reading = false;
            Monitor.PulseAll(_gate);
            if (generation != _generation)
            {
                // Read for the old position (a seek's producer teardown can also end it early).
                frame?.Dispose();
                frame = null;
                return false;
            }
            if (!read || frame is null)
            {
                _halted = true;
                AsioDiagnosticLog.Line("[VideoRender] no more frames; waiting for a seek or stop");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Waits until the clock runs and reaches the frame's Pts. Returns false when a seek, stop
    /// or Dispose made the frame stale (disposed here) or playback paused (kept for Start).
    /// The clock is read outside _gate, so no lock of the clock or audio sink is ever taken
    /// while holding it.
    /// </summary>
    private bool WaitUntilDue(VideoFrame frame, MediaClock clock, int generation)
    {
        while (true)
        {
            TimeSpan wait = clock.IsPaused ? MaxWaitSlice : frame.Pts - clock.Now;
            lock (_gate)
            {
                if (_disposed || generation != _generation)
                {
                    frame.Dispose();
                    return false;
                }
                if (!_playing)
                {
                    _pending = frame;
                    return false;
                }
                if (wait <= TimeSpan.Zero) return true;
                Monitor.Wait(_gate, wait < MaxWaitSlice ? wait : MaxWaitSlice);
            }
        }
    }

    /// <summary>
    /// Reads one frame on the calling thread and shows it. Skipped while playing (the render
    /// thread shows frames then) and while a seek is in progress (EndSeek shows one after it).
    /// Failures are reported, not thrown, so MediaPlayer's seek and stop sequences complete.
    /// </summary>
    private void ShowNextFrame()
    {
        IVideoSource source;
        int generation;
        lock (_gate)
        {
            if (_disposed || _playing || _seeking || _source is null) return;
            WaitForReadLocked();
            source = _source;
            generation = _generation;
            _reading = true;
        }
        VideoFrame? frame = null;
        try
        {
            if (source.TryReadFrame(out frame)) Present(frame, generation);
        }
        catch (Exception ex)
        {
            Report(ex);
        }
        finally
        {
            frame?.Dispose();
            lock (_gate)
            {
                _reading = false;
                Monitor.PulseAll(_gate);
            }
        }
    }

    /// <summary>
    /// Converts the frame into the staging buffer and queues the copy into the bitmap. A seek or
    /// stop that began after the frame was chosen wins, so the frame is skipped then.
    /// </summary>
    private void Present(VideoFrame frame, int generation)
    {
        AVFrame* av = frame.RawFrame;
        if (av == null) return;
        bool post;
        lock (_stagingLock)
        {
            if (_disposed || generation != Volatile.Read(ref _generation)) return;
            Convert(av);
            _stagingDirty = true;
            post = !_presentPosted;
            _presentPosted = true;
        }
        if (post) _dispatcher.InvokeAsync(PresentOnDispatcher);
    }

    /// <summary>
    /// Scales to the display size (sample aspect ratio applied) as BGRA, then turns the picture
    /// when the stream carries a rotation, since the Image cannot be given a transform here.
    /// swscale cannot rotate, so a rotated stream is scaled to the pre-rotation size first.
    /// The source format is taken from the frame, not the stream: hardware frames arrive as
    /// their system-memory copy (e.g. NV12).
    /// </summary>
    private void Convert(AVFrame* av)
    {
        int rotation = _format.Rotation;
        int outWidth = _format.DisplayWidth;
        int outHeight = _format.DisplayHeight;
        bool quarterTurn = rotation is 90 or 270;
        int scaledWidth = quarterTurn ? outHeight : outWidth;
        int scaledHeight = quarterTurn ? outWidth : outHeight;

        var srcFormat = (AVPixelFormat)av->format;
        _sws = ffmpeg.sws_getCachedContext(_sws, av->width, av->height, srcFormat,
            scaledWidth, scaledHeight, AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BILINEAR, null, null, null);
        if (_sws == null)
        {
            throw new InvalidOperationException(
                $"swscale cannot convert {srcFormat} {av->width}x{av->height} to BGRA {scaledWidth}x{scaledHeight}.");
        }

        int outStride = AlignedStride(outWidth);
        _staging = EnsureBuffer(_staging, ref _stagingCapacity, (nuint)outStride * (nuint)outHeight);
        bool rotate = rotation is 90 or 180 or 270;
        int scaledStride = rotate ? AlignedStride(scaledWidth) : outStride;
        if (rotate) _scaled = EnsureBuffer(_scaled, ref _scaledCapacity, (nuint)scaledStride * (nuint)scaledHeight);
        byte* scaled = rotate ? _scaled : _staging;

        ffmpeg.sws_scale(_sws, av->data, av->linesize, 0, av->height,
            new[] { scaled, null, null, null }, new[] { scaledStride, 0, 0, 0 });
        if (rotate) Rotate(scaled, scaledWidth, scaledHeight, scaledStride, _staging, outStride, rotation);

        _stagingWidth = outWidth;
        _stagingHeight = outHeight;
        _stagingStride = outStride;
    }

    /// <summary>
    /// Rotation is counterclockwise in degrees (FFmpeg's display-matrix convention): 90 turns the
    /// picture left, 270 right. Each source row is walked once; only the destination start and
    /// step change with the angle.
    /// </summary>
    private static void Rotate(byte* src, int width, int height, int srcStride, byte* dst, int dstStride, int rotation)
    {
        long step = rotation switch { 90 => -dstStride, 270 => dstStride, _ => -4 };
        for (int y = 0; y < height; y++)
        {
            uint* s = (uint*)(src + (long)y * srcStride);
            byte* d = rotation switch
            {
                // (x, y) -> (y, width-1-x)
                90 => dst + (long)(width - 1) * dstStride + y * 4L,
                // (x, y) -> (height-1-y, x)
                270 => dst + (height - 1 - y) * 4L,
                // (x, y) -> (width-1-x, height-1-y)
                _ => dst + (long)(height - 1 - y) * dstStride + (width - 1) * 4L,
            };
            for (int x = 0; x < width; x++, d += step)
            {
                *(uint*)d = s[x];
            }
        }
    }

    /// <summary>
    /// Copies the newest staged frame into the bitmap, making a new bitmap (and raising
    /// BitmapChanged) when there is none or the size changed. Errors are reported rather than
    /// thrown, since an exception here would reach the UI thread's dispatcher.
    /// </summary>
    private void PresentOnDispatcher()
    {
        try
        {
            WriteableBitmap? created = null;
            lock (_stagingLock)
            {
                _presentPosted = false;
                if (!_stagingDirty || _staging == null) return;
                _stagingDirty = false;
                if (_bitmap is null || _bitmap.PixelWidth != _stagingWidth || _bitmap.PixelHeight != _stagingHeight)
                {
                    // Bgr32 has BGRA's layout but ignores alpha, so the video stays opaque.
                    _bitmap = new WriteableBitmap(_stagingWidth, _stagingHeight, 96, 96, PixelFormats.Bgr32, null);
                    created = _bitmap;
                }
                _bitmap.WritePixels(new Int32Rect(0, 0, _stagingWidth, _stagingHeight),
                    (IntPtr)_staging, _stagingStride * _stagingHeight, _stagingStride);
            }
            if (created is not null) BitmapChanged?.Invoke(this, created);
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    /// <summary>
    /// Bumps the generation so frames read or chosen before now are dropped, and wakes the
    /// render thread to notice. Caller holds _gate.
    /// </summary>
    private void InvalidateLocked()
    {
        _generation++;
        _pending?.Dispose();
        _pending = null;
        _halted = false;
        Monitor.PulseAll(_gate);
    }

    private void WaitForReadLocked()
    {
        while (_reading) Monitor.Wait(_gate);
    }

    private void Report(Exception ex)
    {
        AsioDiagnosticLog.Line($"[VideoRender] {ex.GetType().Name}: {ex.Message}");
        ErrorOccurred?.Invoke(this, ex);
    }

    /// <summary>
    /// Rows start on 64-byte boundaries so swscale can use its aligned SIMD paths.
    /// </summary>
    private static int AlignedStride(int width) => (width * 4 + 63) & ~63;

    private static byte* EnsureBuffer(byte* buffer, ref nuint capacity, nuint needed)
    {
        if (buffer != null && capacity >= needed) return buffer;
        NativeMemory.AlignedFree(buffer);
        capacity = needed;
        return (byte*)NativeMemory.AlignedAlloc(needed, 64);
    }
}
