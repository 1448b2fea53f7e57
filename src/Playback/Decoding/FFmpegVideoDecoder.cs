using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using GuitarVideoBuilder2.Playback.Output;
using FFmpeg.AutoGen;
using Vortice.Direct3D11;
using ID3D11Device = Vortice.Direct3D11.ID3D11Device;

namespace GuitarVideoBuilder2.Playback.Decoding;

/// <summary>
/// <see cref="IVideoSource"/> adapter over the FFmpeg AutoGen API. Packets are read on a
/// background producer thread and fed to the decoder on demand.
///
/// <para>The decode loop calls <c>avcodec_receive_frame</c> before feeding the next packet,
/// so frames the decoder already holds are delivered before more input is sent.</para>
/// </summary>
public sealed unsafe partial class FFmpegVideoDecoder : IVideoSource, IDisposable
{
    /// <summary>
    /// Safety cap on the number of iterations of the <see cref="Seek"/> drain loop.
    /// </summary>
    private const int SeekDrainSafetyIterations = 4096;

    // Value of AV_CODEC_HW_CONFIG_METHOD_HW_DEVICE_CTX.
    private const int HwConfigMethodHwDeviceCtx = 0x1;

    // 1 MB AVIO buffer.
    private const int AvioBufferSizeBytes = 1024 * 1024;

    // Bounded read-ahead between the packet producer thread and the decoder.
    private const int PacketQueueCapacity = 256;

    // Display names for FFmpeg's canonical video codec names.
    private static readonly Dictionary<string, string> VideoCodecDisplayNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["h264"] = "H.264",
        ["hevc"] = "H.265",
        ["mpeg1video"] = "MPEG-1",
        ["mpeg2video"] = "MPEG-2",
        ["mpeg4"] = "MPEG-4",
        ["vc1"] = "VC-1",
    };

    private readonly object _lock = new();
    private AVFormatContext* _formatCtx;
    private AVCodecContext* _codecCtx;
    private AVPacket* _packet;
    private AVFrame* _frame;
    // Frame parked by Seek; emitted on the next TryReadFrame.
    private AVFrame* _seekResultFrame;
    // Set after each seek so the first frame delivered afterwards is logged once.
    private bool _postSeekFirstFreshFrameLogPending;
    // Position of the frame parked by the last seek, if any.
    private TimeSpan? _postSeekActualPosition;

    // Codecs for which the seek drain skips B-frames; all others decode every frame.
    private static readonly AVCodecID[] DrainBidirCodecs =
        Array.Empty<AVCodecID>();

    private AVBufferRef* _hwDeviceCtx;
    private AVFrame* _swFrame;
    private AVPixelFormat _hwPixelFormat;
    private bool _hwEnabled;
    private AVCodecContext_get_format? _getFormatCallback;
    private readonly ID3D11Device? _sharedDevice;
    private bool _zeroCopy;
    private int _videoStreamIndex;
    private AVRational _streamTimeBase;
    private long _streamStartPts;
    private bool _disposed;
    private bool _endOfFile;
    private long _framesReceived;
    private long _packetsFedThrough;
    private readonly FFmpegIoWatchdog _ioWatchdog;
    private bool _isNetworkSource;
    private Channel<nint>? _packetQueue;
    private Thread? _packetProducerThread;
    private CancellationTokenSource? _packetProducerCts;
    private volatile bool _endOfPackets;
    private volatile int _packetReadError;
    private TimeSpan _frameInterval;

    static FFmpegVideoDecoder()
    {
        // Load the FFmpeg native libraries before the first avformat / avcodec P/Invoke.
        FFmpegInitializer.EnsureInitialized();
    }

    public TimeSpan? PostSeekActualPosition
    {
        get { lock (_lock) { return _postSeekActualPosition; } }
    }

    public VideoFormat Format { get; private set; }
    public TimeSpan Duration { get; private set; }
    public bool CanSeek { get; private set; }
    public IReadOnlyList<VideoChapter> Chapters { get; private set; } = Array.Empty<VideoChapter>();

    /// <returns>null when the container has no video stream (audio-only input).</returns>
    public static FFmpegVideoDecoder? TryOpen(string path, ID3D11Device? sharedDevice = null)
    {
        try { return new FFmpegVideoDecoder(path, sharedDevice); }
        catch (NoVideoStreamException) { return null; }
    }

    // Chapter starts are converted with each chapter's own time base.
    private static IReadOnlyList<VideoChapter> ReadChapters(AVFormatContext* fmt)
    {
        uint count = fmt->nb_chapters;
        if (count == 0) return Array.Empty<VideoChapter>();
        var list = new List<VideoChapter>((int)count);
        for (uint i = 0; i < count; i++)
        {
            AVChapter* ch = fmt->chapters[i];
            if (ch == null) continue;
            // A zero or negative denominator would divide badly, so such a chapter starts at 0.
            // Negative starts are clamped to 0 as well.
            double startSeconds = ch->time_base.den > 0
                ? ch->start * (double)ch->time_base.num / ch->time_base.den
                : 0.0;
            if (startSeconds < 0) startSeconds = 0;
            string title = string.Empty;
            AVDictionaryEntry* entry = ffmpeg.av_dict_get(ch->metadata, "title", null, 0);
            if (entry != null) title = Marshal.PtrToStringUTF8((IntPtr)entry->value) ?? string.Empty;
            list.Add(new VideoChapter(TimeSpan.FromSeconds(startSeconds), title));
        }
        // Chapters are sorted by start time because the container's order is not relied on.
        list.Sort((a, b) => a.Start.CompareTo(b.Start));
        return list;
    }

    private AVBufferRef* CreateOwnDeviceCtx()
    {
        AVBufferRef* hwDeviceCtx = null;
        int rc = ffmpeg.av_hwdevice_ctx_create(&hwDeviceCtx, AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA, null, null, 0);
        if (rc < 0)
        {
            AsioDiagnosticLog.Line($"[VideoDecode] av_hwdevice_ctx_create failed: {FormatError(rc)}; SW decode");
            return null;
        }
        return hwDeviceCtx;
    }

    private AVBufferRef* CreateSharedDeviceCtx(ID3D11Device device)
    {
        AVBufferRef* hwDeviceCtx = ffmpeg.av_hwdevice_ctx_alloc(AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA);
        if (hwDeviceCtx == null)
        {
            AsioDiagnosticLog.Line("[VideoDecode] av_hwdevice_ctx_alloc failed; SW decode");
            return null;
        }

        var hwCtx = (AVHWDeviceContext*)hwDeviceCtx->data;
        var d3d11Ctx = (AVD3D11VADeviceContext*)hwCtx->hwctx;
        // AddRef so the FFmpeg device context holds its own reference to the device.
        // NativePointer is the raw COM interface pointer FFmpeg expects.
        device.AddRef();
        // Ownership rule: the reference added by AddRef belongs to FFmpeg's device context and is
        // released when that context is freed, so the caller keeps its own reference.
        d3d11Ctx->device = (FFmpeg.AutoGen.ID3D11Device*)(void*)device.NativePointer;

        int rc = ffmpeg.av_hwdevice_ctx_init(hwDeviceCtx);
        if (rc < 0)
        {
            AsioDiagnosticLog.Line($"[VideoDecode] av_hwdevice_ctx_init (shared device) failed: {FormatError(rc)}; SW decode");
            // Unreffing the failed context also releases the device reference taken above.
            ffmpeg.av_buffer_unref(&hwDeviceCtx);
            return null;
        }
        return hwDeviceCtx;
    }

    public bool TryReadFrame(out VideoFrame? frame)
    {
        frame = null;
        if (_disposed) return false;

        lock (_lock)
        {
            // Checked again under the lock because Dispose may have run between the unlocked check
            // and getting the lock.
            if (_disposed) return false;

            // A frame parked by Seek is delivered before anything else is decoded.
            if (_seekResultFrame != null)
            {
                // The parked frame already owns its own reference, so it is handed over as is,
                // without cloning. The slot is cleared so it is delivered only once.
                long resultPts = _seekResultFrame->best_effort_timestamp;
                if (resultPts == ffmpeg.AV_NOPTS_VALUE) resultPts = _seekResultFrame->pts;
                AVFrame* resultFrame = _seekResultFrame;
                _seekResultFrame = null;
                _framesReceived++;

                TimeSpan resultTs = TimeSpan.FromSeconds((resultPts - _streamStartPts) * Av2d(_streamTimeBase));
                frame = new VideoFrame(resultFrame, resultTs);
                if (_postSeekFirstFreshFrameLogPending)
                {
                    _postSeekFirstFreshFrameLogPending = false;
                    AsioDiagnosticLog.Line(
                        $"[DiagSeek-VideoFirstFrame] source=parked pts={resultTs.TotalSeconds:F3}s rawPts={resultPts} framesReceived={_framesReceived}");
                }
                return true;
            }

            // Loop rule: each pass either returns a frame, feeds exactly one packet, or ends.
            // After EOF has been signalled, EAGAIN just retries receive until the decoder itself
            // reports EOF.
            while (true)
            {
                // Receive before feeding: frames already buffered in the decoder are delivered
                // first, and a new packet is only fed when the decoder reports EAGAIN.
                int rc = ffmpeg.avcodec_receive_frame(_codecCtx, _frame);
                if (rc == 0)
                {
                    _framesReceived++;

                    long framePts = _frame->best_effort_timestamp;
                    if (framePts == ffmpeg.AV_NOPTS_VALUE) framePts = _frame->pts;
                    // Frames with no usable timestamp cannot be placed on the timeline, so they
                    // are dropped and decoding goes on.
                    if (framePts == ffmpeg.AV_NOPTS_VALUE)
                    {
                        ffmpeg.av_frame_unref(_frame);
                        continue;
                    }

                    // Frame time = stream timestamp minus the stream's own start pts.
                    TimeSpan ts = TimeSpan.FromSeconds((framePts - _streamStartPts) * Av2d(_streamTimeBase));

                    AVFrame* toClone;
                    if (_zeroCopy)
                    {
                        toClone = _frame;
                    }
                    else
                    {
                        toClone = TransferIfHw(_frame);
                        if (toClone == null)
                        {
                            ffmpeg.av_frame_unref(_frame);
                            continue;
                        }
                    }

                    // Cloning makes a new reference to the same buffers, so _frame can be unreffed
                    // and reused while the returned VideoFrame keeps the picture alive.
                    AVFrame* cloned = ffmpeg.av_frame_clone(toClone);
                    ffmpeg.av_frame_unref(_frame);
                    if (cloned == null)
                        throw new InvalidOperationException("av_frame_clone returned null.");

                    frame = new VideoFrame(cloned, ts);
                    if (_postSeekFirstFreshFrameLogPending)
                    {
                        _postSeekFirstFreshFrameLogPending = false;
                        AsioDiagnosticLog.Line(
                            $"[DiagSeek-VideoFirstFrame] source=fresh pts={ts.TotalSeconds:F3}s rawPts={framePts} framesReceived={_framesReceived}");
                    }
                    return true;
                }
                if (rc == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                {
                    if (_endOfFile) continue;
                    int feedRc = FeedDecoderOnePacket();
                    // Sends the flush packet once, on the first EOF from the feed. The _endOfFile
                    // check above keeps it from being sent again.
                    if (feedRc == ffmpeg.AVERROR_EOF) { _endOfFile = true; ffmpeg.avcodec_send_packet(_codecCtx, null); continue; }
                    if (feedRc < 0)
                    {
                        AsioDiagnosticLog.Line($"[VideoDecode] FeedDecoderOnePacket failed: {FormatError(feedRc)} — ending frame read");
                        return false;
                    }
                    continue;
                }
                if (rc == ffmpeg.AVERROR_EOF) return false;
                AsioDiagnosticLog.Line($"[VideoDecode] avcodec_receive_frame returned {rc}: {FormatError(rc)}");
                return false;
            }
        }
    }

    /// <summary>
    /// Dequeue a packet from the producer channel and push it into the decoder. Caller holds _lock.
    /// Returns 0 on successful send, AVERROR_EOF when the producer has signalled clean EOS, or a
    /// negative FFmpeg error code on a producer read failure. When the queue is empty but the
    /// producer is still running, blocks on the channel reader until something lands.
    /// </summary>
    private int FeedDecoderOnePacket()
    {
        double frameMs = _frameInterval.TotalMilliseconds;
        long entryStampTicks = Stopwatch.GetTimestamp();

        // Seek and Dispose set _packetQueue to null while the producer is stopped. A missing queue
        // reads as end of stream, not as an error.
        ChannelReader<nint>? reader = _packetQueue?.Reader;
        if (reader == null)
        {
            // Producer has been torn down. Treat as EOF.
            return ffmpeg.AVERROR_EOF;
        }

        while (true)
        {
            if (reader.TryRead(out var nativePtr))
            {
                var pkt = (AVPacket*)nativePtr;
                int pktSize = pkt->size;
                long sendStamp = Stopwatch.GetTimestamp();
                // Ownership of the heap packet moves to this method when it is dequeued, so it is
                // unreffed and freed here whatever the send result.
                ffmpeg.avcodec_send_packet(_codecCtx, pkt);
                double sendMs = Stopwatch.GetElapsedTime(sendStamp).TotalMilliseconds;
                ffmpeg.av_packet_unref(pkt);
                // Free the heap-allocated AVPacket alloc'd by the producer.
                ffmpeg.av_packet_free(&pkt);
                _packetsFedThrough++;

                double totalMs = Stopwatch.GetElapsedTime(entryStampTicks).TotalMilliseconds;
                // The budget is one frame interval. Going over it means the wait for the producer
                // or the decoder send took longer than a frame should.
                if (totalMs > frameMs)
                {
                    AsioDiagnosticLog.Line(
                        $"[DiagDecodeBudget-V] FeedOnePacket SLOW total={totalMs:F2}ms " +
                        $"wait={totalMs - sendMs:F2}ms send={sendMs:F2}ms " +
                        $"pktSize={pktSize}B packetsFed={_packetsFedThrough}");
                }
                return 0;
            }
            // The queue is empty and the writer has completed. A clean end of stream wins over a
            // stored read error, and a completion with no error also counts as EOF.
            if (reader.Completion.IsCompleted)
            {
                if (_endOfPackets) return ffmpeg.AVERROR_EOF;
                int readErr = _packetReadError;
                if (readErr < 0) return readErr;
                return ffmpeg.AVERROR_EOF;
            }
            try
            {
                // Block synchronously on the reader. The producer never takes _lock.
                reader.WaitToReadAsync(CancellationToken.None).AsTask().GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                return ffmpeg.AVERROR_EOF;
            }
        }
    }

    /// <summary>
    /// Drain-mode packet feed. Reads directly from <c>_formatCtx</c> (no producer involved) until
    /// a video packet lands, then pushes it into the decoder. Caller holds _lock; producer must
    /// already be stopped. Used by the post-flush drain inside <c>Seek</c>.
    /// <para>Returns 0 on a fed video packet, or the negative libavformat error code (including
    /// AVERROR_EOF) from the read. Non-video packets are unref'd and the loop continues.</para>
    /// </summary>
    private int FeedDecoderOnePacketDirect()
    {
        int readLoops = 0;
        while (true)
        {
            long startTicks = Stopwatch.GetTimestamp();
            // Reuses the single _packet owned by the decoder. This is safe only because the
            // producer is stopped while Seek runs, so nothing else calls av_read_frame.
            int rc = ffmpeg.av_read_frame(_formatCtx, _packet);
            long elapsedUs = (long)Stopwatch.GetElapsedTime(startTicks).TotalMicroseconds;
            readLoops++;
            int streamIndex = rc >= 0 ? _packet->stream_index : -1;
            AsioDiagnosticLog.Line(
                $"[DiagSeek-DrainRead] call={readLoops} ret={rc} readMs={elapsedUs / 1000.0:F2} " +
                $"streamIdx={streamIndex} pktSize={(rc >= 0 ? _packet->size : 0)}B");
            if (rc < 0)
            {
                ffmpeg.av_packet_unref(_packet);
                return rc;
            }
            if (_packet->stream_index == _videoStreamIndex)
            {
                int pktSize = _packet->size;
                long sendStart = Stopwatch.GetTimestamp();
                ffmpeg.avcodec_send_packet(_codecCtx, _packet);
                elapsedUs = (long)Stopwatch.GetElapsedTime(sendStart).TotalMicroseconds;
                AsioDiagnosticLog.Line(
                    $"[DiagSeek-DrainSend] call={readLoops} sendMs={elapsedUs / 1000.0:F2} pktSize={pktSize}B");
                ffmpeg.av_packet_unref(_packet);
                _packetsFedThrough++;
                return 0;
            }
            ffmpeg.av_packet_unref(_packet);
        }
    }

    private void StartPacketProducer()
    {
        // A full queue blocks the producer, which caps read-ahead at PacketQueueCapacity packets.
        // SingleReader and SingleWriter match the one producer thread and the one consumer under
        // _lock.
        var options = new BoundedChannelOptions(PacketQueueCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = true
        };
        // Producer hands FFmpeg packet pointers to the consumer thread; allocated AVPacket lives
        // across the channel hop and must be freed by the consumer (after avcodec_send_packet)
        // or by the drain path on stop.
        _packetQueue = Channel.CreateBounded<nint>(options);
        _endOfPackets = false;
        _packetReadError = 0;
        _packetProducerCts = new CancellationTokenSource();
        CancellationToken ct = _packetProducerCts.Token;
        _packetProducerThread = new Thread(() => RunPacketProducer(ct))
        {
            Name = "GuitarVideoBuilder2-VideoPacketProducer",
            IsBackground = true
        };
        _packetProducerThread.Start();
        AsioDiagnosticLog.Line($"[DiagPacketQueue-Init] decoder=video capacity={PacketQueueCapacity} packets");
    }

    private void StopPacketProducer()
    {
        CancellationTokenSource? cts = _packetProducerCts;
        Thread? thread = _packetProducerThread;
        Channel<nint>? queue = _packetQueue;
        int callerTid = Environment.CurrentManagedThreadId;

        long cancelStart = Stopwatch.GetTimestamp();
        // Cancel unblocks a WriteAsync waiting on a full queue. The watchdog abort unblocks a read
        // stuck in FFmpeg I/O. Both are needed before Join can return.
        cts?.Cancel();
        // Abort any blocking FFmpeg I/O the producer is parked in, so av_read_frame returns.
        _ioWatchdog.SignalAbort();
        long cancelMs = (long)Stopwatch.GetElapsedTime(cancelStart).TotalMilliseconds;

        // Drain unread packet pointers so the heap-allocated AVPackets are freed.
        long drainStart = Stopwatch.GetTimestamp();
        // Packets still in the channel are heap allocations owned by no one else, so they are
        // freed here or they would leak.
        if (queue != null)
        {
            while (queue.Reader.TryRead(out var pktPtr))
                FreePacketPtr(pktPtr);
            queue.Writer.TryComplete();
        }
        long drainMs = (long)Stopwatch.GetElapsedTime(drainStart).TotalMilliseconds;

        // Skip Thread.Join when called from the producer's own thread; joining self would deadlock.
        long joinMs = 0;
        bool joined = false;
        if (thread != null && !ReferenceEquals(thread, Thread.CurrentThread))
        {
            long joinStart = Stopwatch.GetTimestamp();
            try { thread.Join(); } catch { }
            joinMs = (long)Stopwatch.GetElapsedTime(joinStart).TotalMilliseconds;
            joined = true;
        }
        AsioDiagnosticLog.Line(
            $"[DiagProducerJoin] producer=v tid={callerTid} cancel={cancelMs}ms drain={drainMs}ms" +
            $" join={(joined ? joinMs.ToString() : "skip")}ms");

        // The fields are reset only after the join, so a restarted producer never shares a queue
        // or error state with the old thread.
        _packetProducerCts?.Dispose();
        _packetProducerCts = null;
        _packetProducerThread = null;
        _packetQueue = null;
        _endOfPackets = false;
        _packetReadError = 0;
        // The abort flag is cleared last. If it stayed set, the next producer's first read would
        // be aborted at once.
        _ioWatchdog.ClearAbort();
    }

    private static unsafe void FreePacketPtr(nint pktPtr)
    {
        if (pktPtr == IntPtr.Zero) return;
        AVPacket* pkt = (AVPacket*)pktPtr;
        ffmpeg.av_packet_unref(pkt);
        ffmpeg.av_packet_free(&pkt);
    }

    private void RunPacketProducer(CancellationToken ct)
    {
        Channel<nint>? queue = _packetQueue;
        if (queue == null) return;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                AVPacket* pkt = ffmpeg.av_packet_alloc();
                if (pkt == null)
                {
                    AsioDiagnosticLog.Line("[DiagPacketQueue-ERR] decoder=video av_packet_alloc returned null");
                    queue.Writer.TryComplete();
                    return;
                }

                if (_isNetworkSource)
                    _ioWatchdog.ArmDeadline(FFmpegIoWatchdog.ReadTimeoutMs);
                int rc = ffmpeg.av_read_frame(_formatCtx, pkt);
                if (rc < 0)
                {
                    ffmpeg.av_packet_unref(pkt);
                    ffmpeg.av_packet_free(&pkt);
                    if (rc == ffmpeg.AVERROR_EOF)
                    {
                        _endOfPackets = true;
                        queue.Writer.TryComplete();
                        return;
                    }
                    // EAGAIN means no packet is ready yet. The packet has already been freed, and
                    // a fresh one is allocated on the next pass.
                    if (rc == ffmpeg.AVERROR(ffmpeg.EAGAIN)) continue;
                    // AVERROR_EXIT together with cancellation is the watchdog abort asked for by
                    // StopPacketProducer, so it is not recorded as a read error.
                    if (rc == ffmpeg.AVERROR_EXIT && ct.IsCancellationRequested) return;
                    AsioDiagnosticLog.Line($"[DiagPacketQueue-ERR] decoder=video av_read_frame failed: {FormatError(rc)}");
                    _packetReadError = rc;
                    queue.Writer.TryComplete();
                    return;
                }

                // Only video packets are queued. Packets from other streams are freed right away
                // so they do not take up queue capacity.
                if (pkt->stream_index != _videoStreamIndex)
                {
                    ffmpeg.av_packet_unref(pkt);
                    ffmpeg.av_packet_free(&pkt);
                    continue;
                }

                try
                {
                    // Blocks while the queue is full (BoundedChannelFullMode.Wait); ct unblocks it on stop.
                    queue.Writer.WriteAsync((nint)pkt, ct).AsTask().GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    FreePacketPtr((nint)pkt);
                    return;
                }
                catch (ChannelClosedException)
                {
                    FreePacketPtr((nint)pkt);
                    return;
                }
                catch (Exception ex)
                {
                    FreePacketPtr((nint)pkt);
                    AsioDiagnosticLog.Line($"[DiagPacketQueue-ERR] decoder=video writer ex={ex.GetType().Name}: {ex.Message}");
                    queue.Writer.TryComplete(ex);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[DiagPacketQueue-ERR] decoder=video producer ex={ex.GetType().Name}: {ex.Message}");
            queue.Writer.TryComplete(ex);
        }
        finally
        {
            _ioWatchdog.DisarmDeadline();
            // Completing the writer on every exit path wakes a consumer blocked in
            // WaitToReadAsync. A second TryComplete after an earlier one is harmless.
            queue.Writer.TryComplete();
        }
    }

    public void Seek(TimeSpan position)
    {
        if (_disposed || !CanSeek) return;
        AsioDiagnosticLog.Line($"[DiagSeek-VideoEnter] target={position.TotalSeconds:F3}s");

        long lockStart = Stopwatch.GetTimestamp();
        lock (_lock)
        {
            long lockWaitMs = (long)Stopwatch.GetElapsedTime(lockStart).TotalMilliseconds;
            AsioDiagnosticLog.Line($"[DiagSeek-VideoLockAcquired] lockWaitMs={lockWaitMs}");

            if (_disposed) return;

            // Stop the producer so it is no longer reading from _formatCtx while the seek runs.
            // It is stopped under _lock, which the producer never takes, so a TryReadFrame in
            // flight finishes first and never reads the queue alongside the stop's drain or takes
            // its completion for the end of the stream.
            StopPacketProducer();

            // Drop any old seek-result frame before the new flush so it doesn't leak.
            if (_seekResultFrame != null) { AVFrame* oldRef = _seekResultFrame; ffmpeg.av_frame_free(&oldRef); _seekResultFrame = null; }

            // Reset the published seek-actual position; it is set again below if the drain
            // parks a frame.
            _postSeekActualPosition = null;

            double seekSec = Math.Max(0.0, position.TotalSeconds);
            // Converts seconds to stream ticks by multiplying by den/num, then shifts by the
            // stream start pts so the target is in the same raw units as frame pts. Example: 2.5 s
            // at time base 1/90000 with start pts 3600 gives 225000 + 3600 = 228600.
            long ts = (long)(seekSec * _streamTimeBase.den / _streamTimeBase.num) + _streamStartPts;
            if (_isNetworkSource)
                _ioWatchdog.ArmDeadline(FFmpegIoWatchdog.SeekTimeoutMs);
            AsioDiagnosticLog.Line($"[DiagSeek-VideoSeekCall] ts={ts} network={_isNetworkSource} timeoutMs={(_isNetworkSource ? FFmpegIoWatchdog.SeekTimeoutMs : 0)}");
            long seekStart = Stopwatch.GetTimestamp();
            // The stream index is given, so ts is taken in this stream's time base. With the
            // backward flag and max_ts equal to ts, the seek lands on a keyframe at or before the
            // target, and the drain below decodes forward from there.
            int rc = ffmpeg.avformat_seek_file(_formatCtx, _videoStreamIndex, long.MinValue, ts, ts, ffmpeg.AVSEEK_FLAG_BACKWARD);
            TimeSpan seekElapsed = Stopwatch.GetElapsedTime(seekStart);
            long seekMs = (long)seekElapsed.TotalMilliseconds;
            AsioDiagnosticLog.Line($"[DiagSeek-AvformatSeek] ret={rc} ts={ts} target={position.TotalSeconds:F3}s flags=BACKWARD lockWaitMs={lockWaitMs} seekMs={seekMs}");
            if (rc < 0)
            {
                AsioDiagnosticLog.Line($"[VideoDecode] avformat_seek_file failed: {FormatError(rc)} — seek abandoned, producer restarting");
                // Disarm so the restarted producer starts without a pending deadline.
                _ioWatchdog.DisarmDeadline();
                // On a failed seek the format context is still at its old position, so the
                // producer resumes from there and playback goes on as if no seek happened.
                StartPacketProducer();
                return;
            }

            // Flushing drops frames buffered from before the seek. Clearing _endOfFile lets the
            // decoder be fed again after a previous end of stream.
            ffmpeg.avcodec_flush_buffers(_codecCtx);
            _endOfFile = false;

            // Drain phase — decode forward until a frame's PTS lands at or past the target,
            // parking that frame for the consumer to read on the next TryReadFrame call.
            // Packets are read directly from the format context here, not via the producer.
            bool preferBidirectionalDecode = Array.IndexOf(DrainBidirCodecs, _codecCtx->codec_id) >= 0;
            AVDiscard savedSkipFrame = _codecCtx->skip_frame;
            AVDiscard savedSkipLoopFilter = _codecCtx->skip_loop_filter;
            // During the drain every frame is decoded: the frame at the target may be a
            // non-reference one, which a skip would drop and park a later frame in its place.
            _codecCtx->skip_frame = preferBidirectionalDecode ? AVDiscard.AVDISCARD_BIDIR : AVDiscard.AVDISCARD_DEFAULT;
            // The loop filter runs on every frame too: reference frames built without deblocking
            // would carry drift into the parked frame and those after it until the next keyframe.
            // Both settings are put back in the finally block.
            _codecCtx->skip_loop_filter = preferBidirectionalDecode ? AVDiscard.AVDISCARD_BIDIR : AVDiscard.AVDISCARD_DEFAULT;
            int drainIterations = 0;
            bool firstDrainFrameLogged = false;
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // The cap stops the drain when the target lies past the last decodable frame or
                // timestamps never reach ts. In that case nothing is parked and playback resumes
                // from wherever reading stopped.
                for (int i = 0; i < SeekDrainSafetyIterations; i++)
                {
                    drainIterations = i + 1;
                    long recvStart = Stopwatch.GetTimestamp();
                    int recvRc = ffmpeg.avcodec_receive_frame(_codecCtx, _frame);
                    long recvElapsed = (long)Stopwatch.GetElapsedTime(recvStart).TotalMicroseconds;
                    AsioDiagnosticLog.Line(
                        $"[DiagSeek-DrainIter] i={drainIterations} elapsedMs={stopwatch.Elapsed.TotalMilliseconds:F2} " +
                        $"recvRet={recvRc} recvMs={recvElapsed / 1000.0:F2}");
                    if (recvRc == 0)
                    {
                        long drainedPts = _frame->best_effort_timestamp;
                        if (drainedPts == ffmpeg.AV_NOPTS_VALUE) drainedPts = _frame->pts;
                        if (drainedPts == ffmpeg.AV_NOPTS_VALUE)
                        {
                            ffmpeg.av_frame_unref(_frame);
                            continue;
                        }
                        if (!firstDrainFrameLogged)
                        {
                            firstDrainFrameLogged = true;
                            TimeSpan firstTs = TimeSpan.FromSeconds((drainedPts - _streamStartPts) * Av2d(_streamTimeBase));
                            AsioDiagnosticLog.Line(
                                $"[DiagSeek-FirstDrainFrame] firstPts={firstTs.TotalSeconds:F3}s rawPts={drainedPts} target={position.TotalSeconds:F3}s landDeltaTicks={drainedPts - ts}");
                        }
                        // Compares raw pts against the raw target, so the parked frame is the
                        // first one at or after the requested position, never the keyframe before
                        // it.
                        if (drainedPts >= ts)
                        {
                            // Target reached; park this frame as _seekResultFrame for the next
                            // TryReadFrame and end the drain.
                            AVFrame* parkRef = _zeroCopy ? _frame : TransferIfHw(_frame);
                            if (parkRef != null) _seekResultFrame = ffmpeg.av_frame_clone(parkRef);
                            ffmpeg.av_frame_unref(_frame);
                            break;
                        }
                        ffmpeg.av_frame_unref(_frame);
                        continue;
                    }
                    if (recvRc == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                    {
                        // Feed directly from the format context (no producer).
                        int feedRc = FeedDecoderOnePacketDirect();
                        if (feedRc == ffmpeg.AVERROR_EOF)
                        {
                            _endOfFile = true;
                            // A null packet puts the decoder into draining mode, so its last
                            // buffered frames still come out before receive_frame returns EOF.
                            ffmpeg.avcodec_send_packet(_codecCtx, null);
                            continue;
                        }
                        if (feedRc < 0)
                        {
                            AsioDiagnosticLog.Line($"[VideoDecode] Seek-drain feed failed: {FormatError(feedRc)} — aborting drain");
                            break;
                        }
                        continue;
                    }
                    if (recvRc == ffmpeg.AVERROR_EOF) break;
                    AsioDiagnosticLog.Line($"[VideoDecode] Seek-drain receive_frame returned {recvRc}: {FormatError(recvRc)}");
                    break;
                }
            }
            finally
            {
                // Restoring here rather than after the loop also covers a drain that ends early
                // through break or an exception.
                _codecCtx->skip_frame = savedSkipFrame;
                _codecCtx->skip_loop_filter = savedSkipLoopFilter;
                stopwatch.Stop();

                AsioDiagnosticLog.Line(
                    $"[VideoDecode] Seek drain to {seekSec:F3}s: iters={drainIterations} elapsed={stopwatch.Elapsed.TotalMilliseconds:F1}ms codec={_codecCtx->codec_id} bidir={preferBidirectionalDecode}");

                if (_seekResultFrame != null)
                {
                    long resultPts = _seekResultFrame->best_effort_timestamp;
                    if (resultPts == ffmpeg.AV_NOPTS_VALUE) resultPts = _seekResultFrame->pts;
                    TimeSpan resultTs = TimeSpan.FromSeconds((resultPts - _streamStartPts) * Av2d(_streamTimeBase));
                    _postSeekActualPosition = resultTs;
                    AsioDiagnosticLog.Line(
                        $"[DiagSeek-VideoPark] parked=yes pts={resultTs.TotalSeconds:F3}s rawPts={resultPts} target={seekSec:F3}s targetRaw={ts}");
                }
                else
                {
                    AsioDiagnosticLog.Line(
                        $"[DiagSeek-VideoPark] parked=no target={seekSec:F3}s targetRaw={ts} iters={drainIterations}");
                }
                // Set even when nothing was parked, so the first frame after the seek is logged
                // whether it comes from the parked slot or a fresh decode.
                _postSeekFirstFreshFrameLogPending = true;

                _ioWatchdog.DisarmDeadline();
                // The producer is restarted on every path out of the drain, including a failed
                // feed or the iteration cap, so TryReadFrame always has a packet source
                // afterwards.
                StartPacketProducer();
            }
        }
    }

    /// <summary>
    /// A zero denominator gives 0 instead of dividing by zero, which makes every timestamp come out
    /// as zero.
    /// </summary>
    private static double Av2d(AVRational r) => r.den == 0 ? 0.0 : (double)r.num / r.den;

    private static unsafe string FormatError(int code)
    {
        byte* buf = stackalloc byte[256];
        ffmpeg.av_strerror(code, buf, 256);
        return Marshal.PtrToStringAnsi((IntPtr)buf) ?? $"FFmpeg error {code}";
    }

    private static string FormatVideoCodecName(string canonicalName)
    {
        if (string.IsNullOrEmpty(canonicalName)) return string.Empty;
        return VideoCodecDisplayNames.TryGetValue(canonicalName, out var display)
            ? display
            : canonicalName.ToUpperInvariant();
    }

    private static int ExtractDisplayRotation(AVCodecParameters* codecpar)
    {
        int nbSide = codecpar->nb_coded_side_data;
        for (int i = 0; i < nbSide; i++)
        {
            AVPacketSideData sd = codecpar->coded_side_data[i];
            if (sd.type != AVPacketSideDataType.AV_PKT_DATA_DISPLAYMATRIX) continue;
            // Skips a display matrix too short to hold nine 32-bit entries rather than reading
            // past its end.
            if (sd.size < (ulong)(9 * sizeof(int))) continue;

            int_array9 matrix = default;
            int* src = (int*)sd.data;
            for (int k = 0; k < 9; k++) matrix[(uint)k] = src[k];

            double theta = ffmpeg.av_display_rotation_get(matrix);
            if (double.IsNaN(theta)) return 0;

            // Rounds to the nearest quarter turn. Example: theta -88.6 rounds to -89, normalizes
            // to 271, and (271 + 45) / 90 % 4 = 3, giving 270.
            int normalized = ((int)Math.Round(theta) % 360 + 360) % 360;
            int quadrant = (normalized + 45) / 90 % 4;
            return quadrant * 90;
        }
        return 0;
    }

    public void Dispose()
    {
        // The producer is stopped before the lock is taken: it must no longer be reading
        // _formatCtx when the contexts are freed.
        StopPacketProducer();
        lock (_lock)
        {
            if (!_disposed)
            {
                AsioDiagnosticLog.Line($"[VideoDecode] Dispose stats: packetsFed={_packetsFedThrough} framesReceived={_framesReceived}");
            }
            DisposeLocked();
        }
        GC.SuppressFinalize(this);
    }

    private void DisposeLocked()
    {
        // The guard makes a second call a no-op, so running again from the finalizer or a repeated
        // Dispose does not free anything twice.
        if (_disposed) return;
        _disposed = true;
        if (_seekResultFrame != null) { AVFrame* tmpFrame = _seekResultFrame; ffmpeg.av_frame_free(&tmpFrame); _seekResultFrame = null; }
        if (_frame != null) { AVFrame* tmp = _frame; ffmpeg.av_frame_free(&tmp); _frame = null; }
        if (_swFrame != null) { AVFrame* tmp = _swFrame; ffmpeg.av_frame_free(&tmp); _swFrame = null; }
        if (_packet != null) { AVPacket* tmp = _packet; ffmpeg.av_packet_free(&tmp); _packet = null; }
        if (_codecCtx != null) { AVCodecContext* tmp = _codecCtx; ffmpeg.avcodec_free_context(&tmp); _codecCtx = null; }
        if (_hwDeviceCtx != null) { AVBufferRef* tmp = _hwDeviceCtx; ffmpeg.av_buffer_unref(&tmp); _hwDeviceCtx = null; }
        // The format context is closed last, after the producer has stopped and the codec context
        // and device context have been released.
        if (_formatCtx != null) { AVFormatContext* tmp = _formatCtx; ffmpeg.avformat_close_input(&tmp); _formatCtx = null; }
    }

    ~FFmpegVideoDecoder() => DisposeLocked();
}
