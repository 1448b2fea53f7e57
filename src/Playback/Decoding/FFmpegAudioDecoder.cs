using System;
using System.Buffers;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using FFmpeg.AutoGen;
using GuitarVideoBuilder2.Playback.Output;

namespace GuitarVideoBuilder2.Playback.Decoding;

/// <summary>
/// Decodes any FFmpeg-supported audio file to interleaved PCM via libavcodec +
/// libswresample. Decoding runs on background threads; the audio render
/// callback only copies pre-decoded PCM from memory.
/// </summary>
public sealed partial class FFmpegAudioDecoder : IAudioSource, IDisposable
{
    // Size of one pre-decoded PCM chunk the background producer hands to
    // the audio render callback. The render callback only reads PCM from
    // memory — it never calls into FFmpeg, so decode cost never lands on
    // the audio thread. At 48 kHz stereo Int16, 8 KiB is about 42.7 ms.
    private const int PrefetchChunkBytes = 8192;

    // Low-water level (in percent of the ring capacity) below which the
    // consumer emits a DiagPrefetch-Low line indicating the producer is
    // behind. This is observational only; the bounded channel provides
    // the actual back-pressure.
    private const int PrefetchLowLevelPercent = 25;

    // Capacity floor on the prefetched-chunk ring. Ensures a source still
    // gets at least this many chunks of runway so a momentary producer
    // stall doesn't immediately starve the consumer.
    private const int PrefetchMinCapacityChunks = 4;

    // Safety factor over the observed worst-case audio-side stall.
    private const int PrefetchSafetyFactor = 2;

    // Prefetch time budget in milliseconds.
    private const int PrefetchBudgetMs = 670;

    // Size of the AVIO read buffer (1 MiB).
    private const int AvioBufferSizeBytes = 1024 * 1024;

    // Capacity of the bounded packet queue between the demux thread and
    // the decode (prefetch) thread.
    private const int PacketQueueCapacity = 64;

    // Half the prefetch budget: the stall a single demux read may take
    // without starving the prefetch ring.
    private const int MaxObservedReadStallMs = (PrefetchBudgetMs / PrefetchSafetyFactor);

    // A prefetch fill or render-side read taking at least this long is logged.
    private const int LongReadThresholdMs = 50;

    // Seeks faster than this are not logged; failed seeks always are.
    private const int LongSeekThresholdMs = 100;

    // Upper bound on iterations of the post-seek drain-to-target loop; also
    // the sample count requested from each swr_convert drain call.
    private const int SeekDrainSafetyIterations = 4096;

    // FFmpeg codec names with this prefix mark the source as PCM.
    private const string PcmCodecNamePrefix = "pcm_";

    static FFmpegAudioDecoder() => FFmpegInitializer.EnsureInitialized();

    public byte[]? CoverArtBytes { get; private set; }

    /// <summary>
    /// Interrupt watchdog for blocking FFmpeg I/O. Network sources arm a
    /// deadline before blocking reads; stopping the packet producer signals
    /// an abort so a blocked native read returns promptly.
    /// </summary>
    private readonly FFmpegIoWatchdog _ioWatchdog = new();

    /// <summary>
    /// True when the decoder's source is a network URL rather than a local
    /// file. Network sources arm a deadline before blocking demux reads;
    /// local files do not. Default false.
    /// </summary>
    private bool _isNetworkSource;

    public AudioFormat Format { get; private set; }
    public TimeSpan Duration { get; private set; }

    /// <summary>
    /// Position of the most recently consumed audio sample, derived as
    /// <c>_consumerPcmBytes / Format.BytesPerSecond</c>. A successful
    /// <see cref="Seek"/> resets it to the seek target.
    /// </summary>
    public TimeSpan Position
        => Format.BytesPerSecond > 0
            ? TimeSpan.FromSeconds((double)_consumerPcmBytes / Format.BytesPerSecond)
            : TimeSpan.Zero;

    /// <summary>
    /// Ticks of the presentation time of the most recently demuxed audio
    /// packet, or <see cref="long.MinValue"/> when none has been seen.
    /// Written by the packet producer with <see cref="Interlocked.Exchange(ref long, long)"/>.
    /// </summary>
    private long _latestPacketPtsTicks = long.MinValue;

    /// <summary>
    /// Presentation time of the most recently demuxed audio packet, relative
    /// to the stream start; <see langword="null"/> when no packet with a
    /// timestamp has been read yet.
    /// </summary>
    public TimeSpan? LatestPacketPts
    {
        get
        {
            // Interlocked.Read keeps the 64-bit read whole against the producer's
            // Interlocked.Exchange on 32-bit runtimes.
            long ticks = Interlocked.Read(ref _latestPacketPtsTicks);
            return ticks == long.MinValue ? (TimeSpan?)null : TimeSpan.FromTicks(ticks);
        }
    }

    public bool CanSeek { get; private set; }

    private readonly object _lock = new();
    private unsafe AVFormatContext* _formatCtx;
    private unsafe AVCodecContext* _codecCtx;
    private unsafe SwrContext* _swrCtx;
    private unsafe AVFrame* _frame;
    private int _audioStreamIndex = -1;

    // Index of the stream passed to avformat_seek_file as the seek anchor.
    // -1 when no separate anchor stream is used, in which case the audio
    // stream index is used and the drain-to-target loop is skipped.
    private int _seekAnchorStreamIndex = -1;
    private byte[] _carryOver = Array.Empty<byte>();
    private int _carryOverOffset;
    private int _carryOverCount;
    private bool _endOfFile;
    /// <summary>Set once the decoder has reported end of stream after the
    /// final flush.</summary>
    private bool _decoderFlushed;
    /// <summary>Set once the SwrContext delay buffer has been drained at end
    /// of stream, so the drain is not attempted twice.</summary>
    private bool _swrDrained;
    private int _sourceRate;
    private int _outputRate;
    private bool _disposed;

    private AVRational _streamTimeBase;
    private long _streamStartPts;

    /// <summary>Format start offset expressed in the audio stream's time-base
    /// units; added to a target timestamp before seeking.</summary>
    private long _formatStartPtsInStreamTb;

    /// <summary>Time-base of the <see cref="_seekAnchorStreamIndex"/> stream.
    /// Seek targets are rescaled from the audio stream's time-base into this
    /// one before calling avformat_seek_file.</summary>
    private AVRational _seekAnchorTimeBase;

    /// <summary>PCM bytes produced by the decode path. Advanced after every
    /// decode fill; reseeded from the target on <see cref="Seek"/>.</summary>
    private long _producerPcmBytes;

    /// <summary>Total leading-silence bytes emitted before the first decoded
    /// sample.</summary>
    private long _leadingSilenceTotalBytes;

    /// <summary>Remaining leading-silence bytes for the current playback
    /// pass. Recomputed at every successful <see cref="Seek"/> as
    /// <c>max(0, _leadingSilenceTotalBytes - _producerPcmBytes)</c>. The
    /// decode path emits this many zeros before resuming decoding.</summary>
    private long _leadingSilenceBytes;

    /// <summary>Total PCM bytes delivered to the audio render callback
    /// through <see cref="Read(Span{byte})"/>. Drives <see cref="Position"/>.</summary>
    private long _consumerPcmBytes;

    private Channel<ChunkSeg>? _prefetchChannel;
    private volatile bool _endOfSource;
    /// <summary>Current chunk being drained. The render callback consumes
    /// this buffer left-to-right (via <see cref="Read(Span{byte})"/>) until
    /// it is empty, then returns it to the pool and reads the next chunk
    /// from <see cref="_prefetchChannel"/>.</summary>
    private byte[]? _currentChunkBuffer;
    /// <summary>Held by <see cref="Read(Span{byte})"/> while it uses the current chunk and by
    /// <see cref="StopProducer"/> while it returns it, so a seek on another thread never pools a
    /// chunk the render callback is still copying.</summary>
    private readonly object _chunkLock = new();
    private int _currentChunkOffset;
    private int _currentChunkLength;

    /// <summary>Capacity of the prefetch ring in chunks.</summary>
    private int _prefetchCapacityChunks;

    /// <summary>Prefetch (decode) producer thread state.</summary>
    private Thread? _producerThread;
    private CancellationTokenSource? _producerCts;

    /// <summary>Packet queue between the demux thread, which owns
    /// <c>av_read_frame</c>, and the decode thread. Bounded at
    /// <see cref="PacketQueueCapacity"/> packets with
    /// <see cref="BoundedChannelFullMode.Wait"/>; each entry is an
    /// <c>AVPacket*</c> the reader must free.</summary>
    private Channel<nint>? _packetQueue;
    private Thread? _packetProducerThread;
    private CancellationTokenSource? _packetProducerCts;

    /// <summary>Set when the demux thread reached the end of the file (or
    /// timed out, or hit a lasting read error) and completed the packet queue.</summary>
    private volatile bool _endOfPackets;

    public FFmpegAudioDecoder(string path, Func<int, int>? rateResolver = null, int? requiredChannels = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        try
        {
            Open(path, rateResolver, requiredChannels);
        }
        catch
        {
            // Dispose frees only the contexts that are non-null, so a partly opened decoder is
            // released before the exception propagates.
            Dispose();
            throw;
        }
    }

    private void StartPacketProducer()
    {
        // The demux thread runs av_read_frame against _formatCtx, filters
        // to _audioStreamIndex and forwards every matching AVPacket* into
        // the packet queue. EOF terminates the queue cleanly so the decode
        // thread sees a completed channel as its own EOF signal.
        var queueOpts = new BoundedChannelOptions(PacketQueueCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = true
        };
        // Each start creates a fresh channel, because a completed channel cannot be reused after a
        // seek.
        _packetQueue = Channel.CreateBounded<nint>(queueOpts);
        // This is cleared before the thread starts, so an end of file from an earlier pass cannot
        // leak in.
        _endOfPackets = false;
        _packetProducerCts = new CancellationTokenSource();
        var ct = _packetProducerCts.Token;
        _packetProducerThread = new Thread(() => RunPacketProducer(ct))
        {
            Name = "GuitarVideoBuilder2-AudioPacketProducer",
            IsBackground = true
        };
        _packetProducerThread.Start();
        AsioDiagnosticLog.Line(
            $"[DiagPacketQueue-Init] capacity={PacketQueueCapacity} packets");
    }

    private void StopPacketProducer()
    {
        // Captured onto locals before the fields are cleared below.
        var cts = _packetProducerCts;
        var thread = _packetProducerThread;
        var pktQueue = _packetQueue;
        int outerTid = Environment.CurrentManagedThreadId;

        long cancelStart = Stopwatch.GetTimestamp();
        cts?.Cancel();
        // Cancellation tokens only reach managed code. A thread blocked in
        // native FFmpeg code never observes the token, so signal the
        // watchdog abort as well; a blocked native read then returns
        // AVERROR_EXIT.
        _ioWatchdog.SignalAbort();
        long cancelMs = (long)Stopwatch.GetElapsedTime(cancelStart).TotalMilliseconds;

        long drainStart = Stopwatch.GetTimestamp();
        if (pktQueue != null)
        {
            // Draining frees packets that the decode thread will never take. It also frees queue
            // space, so a producer blocked in WriteAsync can observe the cancellation.
            while (pktQueue.Reader.TryRead(out var pktPtr))
                FreePacketPtr(pktPtr);
            pktQueue.Writer.TryComplete();
        }
        long drainMs = (long)Stopwatch.GetElapsedTime(drainStart).TotalMilliseconds;

        long joinMs = 0;
        bool joinRan = false;
        // A thread cannot join itself. When the stop runs on the producer thread, the join is
        // skipped.
        if (thread != null && !ReferenceEquals(thread, Thread.CurrentThread))
        {
            long joinStart = Stopwatch.GetTimestamp();
            try
            {
                thread.Join();
            }
            catch
            {
                // Swallow — producer exits on cancellation, closed-channel,
                // or read error; no other recovery is needed here.
            }
            joinMs = (long)Stopwatch.GetElapsedTime(joinStart).TotalMilliseconds;
            joinRan = true;
        }

        AsioDiagnosticLog.Line(
            $"[DiagProducerJoin] producer=a tid={outerTid} cancel={cancelMs}ms drain={drainMs}ms" +
            $" join={(joinRan ? joinMs.ToString() : "skip")}ms");

        // The fields are cleared only after the join, so the exiting thread never sees them reset
        // under it.
        _packetProducerCts?.Dispose();
        _packetProducerCts = null;
        _packetProducerThread = null;
        _packetQueue = null;
        _endOfPackets = false;
        // Clear the abort signal so the next producer cycle can read again;
        // if left set, the first read after a Seek would abort immediately.
        _ioWatchdog.ClearAbort();
    }

    /// <summary>Frees a leftover <c>AVPacket*</c> taken from the packet
    /// queue.</summary>
    private static unsafe void FreePacketPtr(nint pktPtr)
    {
        if (pktPtr == IntPtr.Zero)
            return;
        var pkt = (AVPacket*)pktPtr;
        ffmpeg.av_packet_unref(pkt);
        ffmpeg.av_packet_free(&pkt);
    }

    private unsafe void RunPacketProducer(CancellationToken ct)
    {
        var pktQueue = _packetQueue;
        if (pktQueue == null)
            return;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                AVPacket* pktPtr = ffmpeg.av_packet_alloc();
                if (pktPtr == null)
                {
                    AsioDiagnosticLog.Line(
                        "[DiagPacketQueue-ERR] av_packet_alloc returned null");
                    pktQueue.Writer.TryComplete();
                    return;
                }

                // Bound the blocking demux read on network sources. On a
                // local file the watchdog cannot interrupt the read, so no
                // deadline is armed there.
                if (_isNetworkSource)
                    _ioWatchdog.ArmDeadline(FFmpegIoWatchdog.ReadTimeoutMs);
                int rf = ffmpeg.av_read_frame(_formatCtx, pktPtr);
                if (rf < 0)
                {
                    ffmpeg.av_packet_unref(pktPtr);
                    ffmpeg.av_packet_free(&pktPtr);
                    if (rf == ffmpeg.AVERROR_EOF)
                    {
                        _endOfPackets = true;
                        pktQueue.Writer.TryComplete();
                        return;
                    }

                    // AVERROR_EXIT comes from the watchdog. Cancellation is checked first so that
                    // a stop is not logged as a timeout.
                    if (rf == ffmpeg.AVERROR_EXIT)
                    {
                        // Aborted by the watchdog. Either the stop path
                        // signaled the abort (exit cleanly) or the network
                        // read exceeded its deadline (treat as end of stream).
                        if (ct.IsCancellationRequested)
                            return;

                        AsioDiagnosticLog.Line(
                            "[DiagPacketQueue-ERR] av_read_frame timed out: " +
                            $"{FormatError(rf)} — treating as end of stream");
                        _endOfPackets = true;
                        pktQueue.Writer.TryComplete();
                        return;
                    }

                    // EAGAIN is retried with a fresh packet. Any other error lasts (a dropped
                    // connection, a disk error), so it ends the stream as a timeout does.
                    if (rf == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                        continue;
                    AsioDiagnosticLog.Line(
                        $"[DiagPacketQueue-ERR] av_read_frame failed: {FormatError(rf)} — treating as end of stream");
                    _endOfPackets = true;
                    pktQueue.Writer.TryComplete();
                    return;
                }

                // Packets from other streams are freed here, so only audio packets ever enter the
                // queue.
                if (pktPtr->stream_index != _audioStreamIndex)
                {
                    ffmpeg.av_packet_unref(pktPtr);
                    ffmpeg.av_packet_free(&pktPtr);
                    continue;
                }

                // Publish the packet's presentation time relative to the
                // stream start for LatestPacketPts.
                long pktPts = pktPtr->pts;
                // Without a pts or a valid time-base, LatestPacketPts keeps its previous value.
                if (pktPts != ffmpeg.AV_NOPTS_VALUE && _streamTimeBase.den > 0)
                {
                    double tbNum = _streamTimeBase.num;
                    double tbDen = _streamTimeBase.den;
                    // For example, with a 1/44100 time-base, a pts of 88200 and a start pts of 0
                    // give 2.0 s.
                    double ptsSec = (pktPts - _streamStartPts) * (tbNum / tbDen);
                    Interlocked.Exchange(ref _latestPacketPtsTicks,
                        TimeSpan.FromSeconds(ptsSec).Ticks);
                }

                // Push to the bounded packet queue. WriteAsync honours
                // BoundedChannelFullMode.Wait so the producer blocks when
                // the queue is at capacity; cancellation or a closed
                // channel frees the packet and exits.
                try
                {
                    // Blocking on the task is acceptable here because this is a dedicated thread.
                    // It waits while the queue holds 64 packets and wakes on cancellation or
                    // channel completion.
                    pktQueue.Writer.WriteAsync((nint)pktPtr, ct)
                            .AsTask()
                            .GetAwaiter()
                            .GetResult();
                }
                catch (OperationCanceledException)
                {
                    // The packet never entered the queue, so this thread still owns it and must
                    // free it.
                    FreePacketPtr((nint)pktPtr);
                    return;
                }
                catch (System.Threading.Channels.ChannelClosedException)
                {
                    FreePacketPtr((nint)pktPtr);
                    return;
                }
                catch (Exception ex)
                {
                    FreePacketPtr((nint)pktPtr);
                    AsioDiagnosticLog.Line(
                        $"[DiagPacketQueue-ERR] writer ex={ex.GetType().Name}: {ex.Message}");
                    // Completing with an exception makes the reader see a completed queue while
                    // _endOfPackets is still false. The decode side then returns EAGAIN instead of
                    // end of stream.
                    pktQueue.Writer.TryComplete(ex);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line(
                $"[DiagPacketQueue-ERR] producer ex={ex.GetType().Name}: {ex.Message}");
            pktQueue.Writer.TryComplete(ex);
        }
        finally
        {
            // Disarm any pending deadline on every exit path.
            _ioWatchdog.DisarmDeadline();

            // Single channel completion point on normal loop exit;
            // duplicate TryComplete calls above are no-ops.
            pktQueue.Writer.TryComplete();
        }
    }

    private void StartProducer()
    {
        var opts = new BoundedChannelOptions(_prefetchCapacityChunks)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = true
        };
        // Capacity comes from _prefetchCapacityChunks. Wait mode blocks the producer when the ring
        // is full rather than dropping chunks.
        _prefetchChannel = Channel.CreateBounded<ChunkSeg>(opts);
        _endOfSource = false;
        _producerCts = new CancellationTokenSource();
        var ct = _producerCts.Token;
        _producerThread = new Thread(() => RunProducer(ct))
        {
            Name = "GuitarVideoBuilder2-AudioPrefetch",
            IsBackground = true
        };
        _producerThread.Start();
    }

    private void StopProducer()
    {
        // Captured onto locals before the fields are cleared below.
        var cts = _producerCts;
        var thread = _producerThread;
        var chan = _prefetchChannel;
        int outerTid = Environment.CurrentManagedThreadId;

        long cancelStart = Stopwatch.GetTimestamp();
        cts?.Cancel();
        long cancelMs = (long)Stopwatch.GetElapsedTime(cancelStart).TotalMilliseconds;

        long drainStart = Stopwatch.GetTimestamp();
        if (chan != null)
        {
            // Queued chunks hold rented buffers the consumer will never read, so they are returned
            // to the pool here.
            while (chan.Reader.TryRead(out var drained))
                ArrayPool<byte>.Shared.Return(drained.Buffer);
            chan.Writer.TryComplete();
        }
        long drainMs = (long)Stopwatch.GetElapsedTime(drainStart).TotalMilliseconds;

        long joinMs = 0;
        bool joinRan = false;
        if (thread != null && !ReferenceEquals(thread, Thread.CurrentThread))
        {
            long joinStart = Stopwatch.GetTimestamp();
            try
            {
                thread.Join();
            }
            catch
            {
                // Swallow — producer exits on cancellation or decoder error;
                // no extra recovery is needed here.
            }
            joinMs = (long)Stopwatch.GetElapsedTime(joinStart).TotalMilliseconds;
            joinRan = true;
        }

        AsioDiagnosticLog.Line(
            $"[DiagProducerJoin] producer=b tid={outerTid} cancel={cancelMs}ms drain={drainMs}ms" +
            $" join={(joinRan ? joinMs.ToString() : "skip")}ms");

        // The consumer's partly read chunk is also returned, under the lock Read copies under, so
        // a Read in flight never copies from a returned buffer or returns it a second time.
        lock (_chunkLock)
        {
            if (_currentChunkBuffer != null)
            {
                ArrayPool<byte>.Shared.Return(_currentChunkBuffer);
                _currentChunkBuffer = null;
                _currentChunkOffset = 0;
                _currentChunkLength = 0;
            }
        }
        _producerCts?.Dispose();
        _producerCts = null;
        _producerThread = null;
        _prefetchChannel = null;
        _endOfSource = false;
    }

    private unsafe void RunProducer(CancellationToken ct)
    {
        var channel = _prefetchChannel;
        if (channel == null) return;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Rent may return a larger array. Only the first PrefetchChunkBytes bytes are
                // filled and counted.
                var buffer = ArrayPool<byte>.Shared.Rent(PrefetchChunkBytes);
                int written;
                try
                {
                    var fillSw = Stopwatch.StartNew();
                    var lockWaitSw = Stopwatch.StartNew();
                    // This is the same lock Seek and Dispose take. The producer rechecks _disposed
                    // and cancellation inside it, because either may have happened while it
                    // waited.
                    lock (_lock)
                    {
                        lockWaitSw.Stop();
                        if (_disposed || ct.IsCancellationRequested)
                        {
                            ArrayPool<byte>.Shared.Return(buffer);
                            return;
                        }
                        var diagBreakdown = default(ReadDiagBreakdown);
                        written = ReadLocked(buffer.AsSpan(0, PrefetchChunkBytes),
                                             ref diagBreakdown);
                        fillSw.Stop();
                        if (fillSw.ElapsedMilliseconds >= LongReadThresholdMs)
                        {
                            AsioDiagnosticLog.Line(
                                $"[DiagAudioRead] total={fillSw.ElapsedMilliseconds}ms " +
                                $"lockWait={lockWaitSw.ElapsedMilliseconds}ms iters={diagBreakdown.Iters} " +
                                $"readFrame={diagBreakdown.ReadFrameMs}ms(calls={diagBreakdown.ReadFrameCalls},max={diagBreakdown.ReadFrameMaxMs}ms) " +
                                $"sendPacket={diagBreakdown.SendPacketMs}ms(calls={diagBreakdown.SendPacketCalls}) " +
                                $"recvFrame={diagBreakdown.RecvFrameMs}ms(calls={diagBreakdown.RecvFrameCalls}) " +
                                $"swrConvert={diagBreakdown.SwrMs}ms(calls={diagBreakdown.SwrCalls}) " +
                                $"written={written} req={PrefetchChunkBytes}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                    AsioDiagnosticLog.Line(
                        $"[DiagPrefetch-ERR] producer ex={ex.GetType().Name}: {ex.Message}");
                    channel.Writer.TryComplete(ex);
                    return;
                }

                // Zero bytes with no cancellation means ReadLocked found nothing more to decode.
                // This is the only place _endOfSource is set to true.
                if (written == 0)
                {
                    // Return the buffer; mark _endOfSource and complete the
                    // channel only when this is a genuine end of stream
                    // rather than a cancellation.
                    if (ct.IsCancellationRequested)
                    {
                        ArrayPool<byte>.Shared.Return(buffer);
                        return;
                    }
                    ArrayPool<byte>.Shared.Return(buffer);
                    _endOfSource = true;
                    channel.Writer.TryComplete();
                    return;
                }

                try
                {
                    channel.Writer.WriteAsync(new ChunkSeg(buffer, written), ct)
                          .AsTask()
                          .GetAwaiter()
                          .GetResult();
                }
                catch (OperationCanceledException)
                {
                    // A chunk that was never written stays owned by this thread and goes back to
                    // the pool here.
                    ArrayPool<byte>.Shared.Return(buffer);
                    return;
                }
                catch (System.Threading.Channels.ChannelClosedException)
                {
                    // The channel was completed by StopProducer while this
                    // write was pending; the chunk never reaches the
                    // consumer, so return it to the pool here.
                    ArrayPool<byte>.Shared.Return(buffer);
                    return;
                }
                catch (Exception ex)
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                    AsioDiagnosticLog.Line(
                        $"[DiagPrefetch-ERR] writer ex={ex.GetType().Name}: {ex.Message}");
                    channel.Writer.TryComplete(ex);
                    return;
                }
            }
        }
        finally
        {
            channel.Writer.TryComplete();
        }
    }

    /// <param name="destination">PCM buffer to fill.</param>
    /// <param name="diag">Per-phase timing counters the method accumulates
    /// into (av_read_frame queue waits, avcodec_send_packet,
    /// avcodec_receive_frame and swr_convert).</param>
    private unsafe int ReadLocked(Span<byte> destination,
                                  ref ReadDiagBreakdown diag)
    {
        // Stopwatch reused across iterations and phases.
        var phaseSw = new Stopwatch();
        int dataBytes = 0;

        // The loop stops early only on break. A short count means end of stream or a decoder
        // error.
        while (dataBytes < destination.Length)
        {
            diag.Iters++;

            // Leading silence is emitted before any decoded audio.
            if (_leadingSilenceBytes > 0)
            {
                // The clamp keeps the slice within the free part of the destination. The cast is
                // safe because the minimum is bounded by the span length.
                int silenceThis =
                    (int)Math.Min(_leadingSilenceBytes, destination.Length - dataBytes);
                destination.Slice(dataBytes, silenceThis).Clear();
                dataBytes += silenceThis;
                _leadingSilenceBytes -= silenceThis;
                continue;
            }

            // Leftover resampled bytes from an earlier frame are handed out before the decoder is
            // asked for more.
            if (_carryOverCount > 0)
            {
                int toCopy = Math.Min(_carryOverCount, destination.Length - dataBytes);
                _carryOver.AsSpan(_carryOverOffset, toCopy).CopyTo(destination[dataBytes..]);
                _carryOverOffset += toCopy;
                _carryOverCount -= toCopy;
                dataBytes += toCopy;
                continue;
            }

            phaseSw.Restart();
            int receiveFrameResult = ffmpeg.avcodec_receive_frame(_codecCtx, _frame);
            phaseSw.Stop();
            diag.RecvFrameMs += phaseSw.ElapsedMilliseconds;
            diag.RecvFrameCalls++;
            if (receiveFrameResult == 0)
            {
                phaseSw.Restart();
                ResampleFrameToCarryOver();
                phaseSw.Stop();
                diag.SwrMs += phaseSw.ElapsedMilliseconds;
                diag.SwrCalls++;
                ffmpeg.av_frame_unref(_frame);
                continue;
            }

            if (receiveFrameResult == ffmpeg.AVERROR(ffmpeg.EAGAIN))
            {
                // EAGAIN after end of file means the decoder wants input that no longer exists, so
                // the fill ends.
                if (_endOfFile)
                    break;
                int feedResult = FeedDecoderOnePacket(ref diag);
                if (feedResult == ffmpeg.AVERROR_EOF)
                {
                    _endOfFile = true;
                    // A null packet starts the decoder's drain. Later receives return the buffered
                    // frames and then AVERROR_EOF.
                    ffmpeg.avcodec_send_packet(_codecCtx, null);
                    continue;
                }
                // EAGAIN from the feed means the demux thread stopped early. The fill returns what
                // it has, possibly 0.
                if (feedResult == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                    break;
                continue;
            }

            // Decoder errors other than EOF end this fill with the bytes gathered so far.
            if (receiveFrameResult != ffmpeg.AVERROR_EOF)
                break;

            if (!_decoderFlushed)
                _decoderFlushed = true;

            // The resampler tail is drained only once. A second end of stream returns no more
            // data.
            if (_swrDrained)
                break;

            DrainSwrToCarryOver();
            _swrDrained = true;

            // An empty resampler tail means there is nothing left, so the fill ends.
            if (_carryOverCount <= 0)
                break;
        }

        // Counts only bytes produced by this fill, including any leading silence.
        _producerPcmBytes += dataBytes;
        return dataBytes;
    }

    /// <summary>
    /// Takes the next packet from the packet queue and sends it to the
    /// decoder. Returns 0 when a packet was sent, AVERROR_EOF at end of
    /// stream and AVERROR(EAGAIN) when the demux thread stopped without
    /// reaching the end of the file. Caller must hold <see cref="_lock"/>
    /// because <c>avcodec_send_packet</c> mutates the codec context.
    /// </summary>
    private unsafe int FeedDecoderOnePacket(ref ReadDiagBreakdown diag)
    {
        var phaseSw = new Stopwatch();
        var pktQueue = _packetQueue;
        if (pktQueue == null)
            return ffmpeg.AVERROR_EOF;

        // Poll the queue without awaiting:
        //   - Success: the packet is available now and is sent directly.
        //   - Empty + completed: the demux thread reached EOF or stopped;
        //     _endOfPackets distinguishes the two.
        //   - Empty + not completed: wait until a packet arrives or the
        //     queue completes, then try again.
        while (true)
        {
            phaseSw.Restart();
            // TryRead is tried before the completion check, so packets queued before completion
            // are still decoded.
            if (pktQueue.Reader.TryRead(out nint pktPtr))
            {
                phaseSw.Stop();
                long drainMs = phaseSw.ElapsedMilliseconds;
                diag.ReadFrameMs += drainMs;
                diag.ReadFrameCalls++;
                if (drainMs > diag.ReadFrameMaxMs)
                    diag.ReadFrameMaxMs = drainMs;
                var pkt = (AVPacket*)pktPtr;
                try
                {
                    phaseSw.Restart();
                    ffmpeg.avcodec_send_packet(_codecCtx, pkt);
                    phaseSw.Stop();
                    diag.SendPacketMs += phaseSw.ElapsedMilliseconds;
                    diag.SendPacketCalls++;
                    return 0;
                }
                finally
                {
                    // The decoder keeps its own reference to the packet
                    // data, so the queued packet is always released here.
                    ffmpeg.av_packet_unref(pkt);
                    ffmpeg.av_packet_free(&pkt);
                }
            }

            // Completion is checked only once the queue is empty. _endOfPackets separates a real
            // end of file from an early stop.
            if (pktQueue.Reader.Completion.IsCompleted)
            {
                phaseSw.Stop();
                long drainMs = phaseSw.ElapsedMilliseconds;
                diag.ReadFrameMs += drainMs;
                diag.ReadFrameCalls++;
                if (drainMs > diag.ReadFrameMaxMs)
                    diag.ReadFrameMaxMs = drainMs;
                if (!_endOfPackets)
                {
                    // The demux thread stopped without reaching the end of
                    // the file (producer failure or stop request).
                    return ffmpeg.AVERROR(ffmpeg.EAGAIN);
                }

                return ffmpeg.AVERROR_EOF;
            }

            // Queue empty but still open: wait for the demux thread.
            bool packetArrived;
            try
            {
                // No token is passed here. The wait ends when a packet arrives or when the queue
                // is completed, which the stop path always does.
                var waitTask = pktQueue.Reader.WaitToReadAsync();
                packetArrived = waitTask.AsTask().GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                phaseSw.Stop();
                long drainMs = phaseSw.ElapsedMilliseconds;
                diag.ReadFrameMs += drainMs;
                diag.ReadFrameCalls++;
                if (drainMs > diag.ReadFrameMaxMs)
                    diag.ReadFrameMaxMs = drainMs;
                return ffmpeg.AVERROR_EOF;
            }

            // A true result does not hand over a packet, so the loop goes back to TryRead.
            if (packetArrived)
                continue; // a packet is available; take it on the next pass

            phaseSw.Stop();
            long awaitDrainMs = phaseSw.ElapsedMilliseconds;
            diag.ReadFrameMs += awaitDrainMs;
            diag.ReadFrameCalls++;
            if (awaitDrainMs > diag.ReadFrameMaxMs)
                diag.ReadFrameMaxMs = awaitDrainMs;
            if (!_endOfPackets)
            {
                return ffmpeg.AVERROR(ffmpeg.EAGAIN);
            }

            return ffmpeg.AVERROR_EOF;
        }
    }

    /// <summary>
    /// Reads packets directly from the <c>AVFormatContext</c> until one for
    /// the audio stream is found and sends it to the decoder. Used by the
    /// post-seek drain while the demux thread is stopped. Caller must hold
    /// <see cref="_lock"/>.
    /// </summary>
    private unsafe int FeedDecoderOnePacketDirect()
    {
        AVPacket* pkt = ffmpeg.av_packet_alloc();
        if (pkt == null)
            return ffmpeg.AVERROR(ffmpeg.ENOMEM);

        try
        {
            while (true)
            {
                // Packets from other streams are dropped until an audio packet or a read error
                // arrives. AVERROR_EOF is returned as is.
                int readResult = ffmpeg.av_read_frame(_formatCtx, pkt);
                if (readResult < 0)
                {
                    ffmpeg.av_packet_unref(pkt);
                    return readResult;
                }

                if (pkt->stream_index == _audioStreamIndex)
                {
                    ffmpeg.avcodec_send_packet(_codecCtx, pkt);
                    ffmpeg.av_packet_unref(pkt);
                    return 0;
                }

                ffmpeg.av_packet_unref(pkt);
            }
        }
        finally
        {
            ffmpeg.av_packet_free(&pkt);
        }
    }

    private unsafe void ResampleFrameToCarryOver()
    {
        int nbSamples = _frame->nb_samples;
        // The resampler may hold delayed samples, so size the output for
        // swr_get_delay + nbSamples input samples, rescaled to the output
        // rate and rounded up.
        long srcDelayPlusN = ffmpeg.swr_get_delay(_swrCtx, _sourceRate) + nbSamples;
        // Rounding up keeps swr_convert from truncating output. For example, a delay of 16 plus
        // 1024 input samples at 44100 to 48000 Hz is 1040 * 48000 / 44100 = 1131.97, which rounds
        // up to 1132 samples. At a BlockAlign of 8 that is 9056 bytes.
        int outCount = (int)ffmpeg.av_rescale_rnd(
            srcDelayPlusN, _outputRate, _sourceRate,
            AVRounding.AV_ROUND_UP);
        int outBytes = outCount * Format.BlockAlign;
        EnsureCarryOverCapacity(outBytes);

        fixed (byte* dst = _carryOver)
        {
            byte** dstArray = stackalloc byte*[1];
            dstArray[0] = dst;
            int outSamples = ffmpeg.swr_convert(_swrCtx, dstArray,
                outCount, _frame->extended_data, nbSamples);
            // When swr_convert fails, the frame's audio is dropped and the carry-over is emptied.
            if (outSamples < 0)
            {
                _carryOverOffset = 0;
                _carryOverCount = 0;
                return;
            }

            _carryOverOffset = 0;
            _carryOverCount = outSamples * Format.BlockAlign;
        }
    }

    private unsafe void DrainSwrToCarryOver()
    {
        // One call drains at most 4096 output samples. For example, at a BlockAlign of 8 that is
        // 32768 bytes.
        int outBytes = SeekDrainSafetyIterations * Format.BlockAlign;
        EnsureCarryOverCapacity(outBytes);
        fixed (byte* dst = _carryOver)
        {
            byte** dstArray = stackalloc byte*[1];
            dstArray[0] = dst;
            int outSamples = ffmpeg.swr_convert(_swrCtx, dstArray, SeekDrainSafetyIterations, null, 0);
            // The carry-over is only replaced when samples came out. With nothing drained, the
            // existing count (0 at this point) is kept.
            if (outSamples > 0)
            {
                _carryOverOffset = 0;
                _carryOverCount = outSamples * Format.BlockAlign;
            }
        }
    }

    public unsafe void Seek(TimeSpan position)
    {
        if (_disposed || !CanSeek) return;

        // Per-phase wall-clock breakdown, logged when the seek is slow or
        // fails.
        var seekWallSw = Stopwatch.StartNew();
        var wallStageSw = new Stopwatch();
        long wallPhase1a = 0;
        long wallPhase1b = 0;
        long wallPhase2 = 0;
        long wallPhase3 = 0;
        long wallPhase4 = 0;
        long wallPhase5a = 0;
        long wallPhase5b = 0;
        bool seekFailed = false;

        // Stop the demux thread first so a pending WriteAsync on the full
        // packet queue can return, then stop the prefetch thread.
        wallStageSw.Restart();
        // The order matters: the demux thread may be blocked in WriteAsync on a full queue, and
        // its stop path drains the queue and signals the abort before joining. The prefetch thread
        // is stopped second, so it no longer holds _lock when the seek takes it. Its token is
        // cancelled before the packet queue completes, so the empty fill it gets then is not taken
        // for the end of the source.
        _producerCts?.Cancel();
        StopPacketProducer();
        wallPhase1a = wallStageSw.ElapsedMilliseconds;

        wallStageSw.Restart();
        StopProducer();
        wallPhase1b = wallStageSw.ElapsedMilliseconds;

        wallStageSw.Restart();
        lock (_lock)
        {
            wallPhase2 = wallStageSw.ElapsedMilliseconds;
            // Dispose may have run while the producers were being stopped. Returning here leaves
            // both producers stopped.
            if (_disposed) return;

            double seconds = Math.Max(0, position.TotalSeconds);
            // Converts seconds to stream time-base units and adds the format start offset. For
            // example, with a 1/44100 time-base and a start offset of 0, a target of 2.5 s gives
            // 2.5 * 44100 / 1 = 110250.
            long rawTargetTs = (long)(seconds * _streamTimeBase.den / _streamTimeBase.num)
                               + _formatStartPtsInStreamTb;

            // With an anchor stream, seek on that stream with the target
            // rescaled into its time-base; otherwise seek on the audio
            // stream directly.
            int seekStreamIndex;
            long seekTs;
            if (_seekAnchorStreamIndex >= 0)
            {
                seekStreamIndex = _seekAnchorStreamIndex;
                seekTs = ffmpeg.av_rescale_q(
                    rawTargetTs, _streamTimeBase, _seekAnchorTimeBase);
            }
            else
            {
                seekStreamIndex = _audioStreamIndex;
                seekTs = rawTargetTs;
            }

            // Only network sources get a deadline; local reads cannot be
            // interrupted by the watchdog.
            if (_isNetworkSource)
                _ioWatchdog.ArmDeadline(FFmpegIoWatchdog.SeekTimeoutMs);

            AsioDiagnosticLog.Line(
                $"[DiagSeek-AudioSeekCall] ts={seekTs} anchorStream={seekStreamIndex} " +
                $"network={_isNetworkSource} timeoutMs={(_isNetworkSource ? FFmpegIoWatchdog.SeekTimeoutMs : 0)}");

            wallStageSw.Restart();
            // The range is long.MinValue to seekTs with seekTs as the wanted timestamp, so the
            // demuxer lands at or before the target. That is why the anchored path needs the
            // drain-to-target loop.
            int seekResult = ffmpeg.avformat_seek_file(
                _formatCtx, seekStreamIndex, long.MinValue, seekTs, seekTs, 0);
            wallPhase3 = wallStageSw.ElapsedMilliseconds;

            // A failed seek leaves codec, resampler and counters untouched. The producers restart
            // and continue from the pre-seek position.
            if (seekResult < 0)
            {
                // Seek failed: restart the producers at the current
                // position so playback continues.
                AsioDiagnosticLog.Line(
                    $"[AudioDecode] avformat_seek_file failed: {FormatError(seekResult)}" +
                    " — seek abandoned, producers restarting");
                _ioWatchdog.DisarmDeadline();
                seekFailed = true;
                EmitSeekPhases(seekWallSw, wallPhase1a, wallPhase1b,
                                  wallPhase2, wallPhase3, wallPhase4,
                                  wallPhase5a, wallPhase5b, seekFailed);
                StartPacketProducer();
                StartProducer();
                return;
            }

            // Flush the decoder so the post-seek read sees fresh state.
            wallStageSw.Restart();
            ffmpeg.avcodec_flush_buffers(_codecCtx);

            // Discard the resampler's delayed pre-seek samples.
            if (_sourceRate != _outputRate)
                DrainSwrToDiscard();

            wallPhase4 = wallStageSw.ElapsedMilliseconds;

            // These flags are reset so ReadLocked treats the stream as live again after a seek
            // that follows end of file.
            _carryOverOffset = 0;
            _carryOverCount = 0;
            _endOfFile = false;
            _decoderFlushed = false;
            _swrDrained = false;
            // Seed the byte counters from the requested position, not zero,
            // so Position continues from the seek target.
            _producerPcmBytes = (long)(seconds * Format.BytesPerSecond);
            _consumerPcmBytes = _producerPcmBytes;

            // Recompute the leading-silence remainder against the new
            // _producerPcmBytes so a Seek inside the silent prefix re-emits
            // silence and a Seek past the prefix discards it.
            _leadingSilenceBytes =
                Math.Max(0L, _leadingSilenceTotalBytes - _producerPcmBytes);

            // With an anchor stream the demuxer may land before the target;
            // decode and discard audio frames until the first frame at or
            // past the target timestamp.
            if (_seekAnchorStreamIndex >= 0)
            {
                long drainStart = Stopwatch.GetTimestamp();
                int loopIters = 0, loopDiscarded = 0;
                long firstFlushPts = ffmpeg.AV_NOPTS_VALUE;
                bool loopFlushed = false;
                // Every pass of this loop, including feeding a packet, counts toward the 4096
                // bound. A target that is never reached ends the loop with reachedTarget=false
                // rather than hanging.
                for (int loopOuter = 0; loopOuter < SeekDrainSafetyIterations; loopOuter++)
                {
                    loopIters = loopOuter + 1;
                    int receiveFrameResult =
                        ffmpeg.avcodec_receive_frame(_codecCtx, _frame);
                    if (receiveFrameResult == 0)
                    {
                        // best_effort_timestamp is preferred. The plain pts is the fallback when
                        // the decoder could not estimate one.
                        long framePts = _frame->best_effort_timestamp;
                        if (framePts == ffmpeg.AV_NOPTS_VALUE)
                            framePts = _frame->pts;

                        // A frame with neither a best-effort timestamp nor a pts cannot be placed
                        // against the target. It is dropped without counting as discarded.
                        if (framePts == ffmpeg.AV_NOPTS_VALUE)
                        {
                            ffmpeg.av_frame_unref(_frame);
                            continue;
                        }

                        // Frames whose timestamp is still before the target are decoded and
                        // dropped, so the first audio handed out is at or past the seek target.
                        if (framePts < rawTargetTs)
                        {
                            loopDiscarded++;
                            ffmpeg.av_frame_unref(_frame);
                            continue;
                        }

                        firstFlushPts = framePts;
                        ResampleFrameToCarryOver();
                        ffmpeg.av_frame_unref(_frame);
                        loopFlushed = true;
                        break;
                    }
                    if (receiveFrameResult == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                    {
                        // The demux thread is stopped during a seek, so the format context is read
                        // directly here and not through the packet queue.
                        int feedResult = FeedDecoderOnePacketDirect();
                        if (feedResult == ffmpeg.AVERROR_EOF)
                        {
                            _endOfFile = true;
                            // A null packet puts the decoder into drain mode, so the next receive
                            // returns the remaining buffered frames and then AVERROR_EOF.
                            ffmpeg.avcodec_send_packet(_codecCtx, null);
                            continue;
                        }
                        if (feedResult < 0)
                        {
                            AsioDiagnosticLog.Line(
                                $"[AudioDecode] Seek-drain feed failed: " +
                                $"{FormatError(feedResult)} — aborting drain");
                            break;
                        }
                        continue;
                    }
                    // Any result other than success or EAGAIN ends the drain, including
                    // AVERROR_EOF. Playback then resumes from whatever the carry-over holds.
                    break;
                }
                long drainMs = (long)Stopwatch.GetElapsedTime(drainStart).TotalMilliseconds;
                AsioDiagnosticLog.Line(
                    $"[DiagSeek-AudioDrain] target_pts={rawTargetTs} " +
                    $"anchorStream={seekStreamIndex}(audio={_audioStreamIndex}) " +
                    $"iters={loopIters} discardedFrames={loopDiscarded} " +
                    $"firstAcceptedPts={firstFlushPts} " +
                    $"reachedTarget={loopFlushed} elapsed={drainMs}ms");
            }

            // This disarms the deadline armed before the seek on network sources. Local sources
            // never armed one.
            _ioWatchdog.DisarmDeadline();
        }

        wallStageSw.Restart();
        StartPacketProducer();
        wallPhase5a = wallStageSw.ElapsedMilliseconds;
        wallStageSw.Restart();
        StartProducer();
        wallPhase5b = wallStageSw.ElapsedMilliseconds;
        EmitSeekPhases(seekWallSw, wallPhase1a, wallPhase1b,
                          wallPhase2, wallPhase3, wallPhase4,
                          wallPhase5a, wallPhase5b, seekFailed);
    }

    /// <summary>
    /// Logs the per-phase timing of a <see cref="Seek"/>. Seeks faster than
    /// <see cref="LongSeekThresholdMs"/> are skipped unless avformat_seek_file
    /// failed.
    /// </summary>
    private static void EmitSeekPhases(
        Stopwatch wallSw, long p1a, long p1b, long p2, long p3,
        long p4, long p5a, long p5b, bool avformatFailed)
    {
        long wallMs = wallSw.ElapsedMilliseconds;
        long phasesSum = p1a + p1b + p2 + p3 + p4 + p5a + p5b;
        // A failed seek is always logged, however fast it was.
        if (wallMs < LongSeekThresholdMs && !avformatFailed)
            return;
        string tailStr = avformatFailed ? " status=avformat_FAILED" : "";
        AsioDiagnosticLog.Line(
            $"[DiagSeek-AudioPhases] wall={wallMs}ms phasesSum={phasesSum}ms " +
            $"p1a_stopPacketProducer={p1a}ms p1b_stopProducer={p1b}ms " +
            $"p2_lockWait={p2}ms p3_avformatSeek={p3}ms " +
            $"p4_flushSwrDrain={p4}ms " +
            $"p5a_startPacketProducer={p5a}ms p5b_startProducer={p5b}ms{tailStr}");
    }

    /// <summary>Drain the SwrContext's internal delay buffer by repeatedly
    /// calling swr_convert with no input until it returns no samples. The
    /// output is discarded so playback restarts cleanly at the seek
    /// target.</summary>
    private unsafe void DrainSwrToDiscard()
    {
        int outBytes = SeekDrainSafetyIterations * Format.BlockAlign;
        // A scratch array is allocated per seek. Its contents are never read.
        fixed (byte* dst = new byte[outBytes])
        {
            byte** dstArray = stackalloc byte*[1];
            dstArray[0] = dst;
            // This repeats until swr_convert returns 0 or an error, flushing all pre-seek delay.
            while (ffmpeg.swr_convert(_swrCtx, dstArray, SeekDrainSafetyIterations, null, 0) > 0) { }
        }
    }

    /// <summary>Grows _carryOver to at least minBytes, at least doubling its
    /// size on each growth.</summary>
    private void EnsureCarryOverCapacity(int minBytes)
    {
        if (_carryOver.Length < minBytes)
        {
            // The array at least doubles in size. For example, 9056 bytes needed with 8192 held
            // gives max(9056, 16384) = 16384. The old contents are not copied, so callers
            // overwrite from offset 0.
            int newLen = Math.Max(minBytes, _carryOver.Length * 2);
            _carryOver = new byte[newLen];
        }
    }

    /// <summary>
    /// Describes the source codec: <c>"PCM"</c> for all <c>pcm_*</c> codecs,
    /// otherwise the upper-cased FFmpeg codec name. Returns
    /// <see langword="null"/> when FFmpeg has no name for the codec.
    /// </summary>
    private static unsafe string? DescribeSourceCodecName(AVCodecContext* codecCtx)
    {
        var codecName = ffmpeg.avcodec_get_name(codecCtx->codec_id);
        if (string.IsNullOrEmpty(codecName))
            return null;

        // Every pcm_ variant, such as little- and big-endian or signed and unsigned, is reported
        // as one name.
        if (codecName.StartsWith(PcmCodecNamePrefix, StringComparison.OrdinalIgnoreCase))
            return ContainerFormat.PcmCodecDisplayName;

        return codecName.ToUpperInvariant();
    }

    /// <summary>
    /// Reports whether the codec's descriptor carries the
    /// <c>AV_CODEC_PROP_LOSSY</c> flag. Codecs without a descriptor are
    /// treated as not lossy.
    /// </summary>
    private static unsafe bool IsLossyCodec(AVCodecContext* codecCtx)
    {
        var desc = ffmpeg.avcodec_descriptor_get(codecCtx->codec_id);
        if (desc == null)
            return false;
        // Only the lossy bit is tested. All other property bits are ignored.
        return (desc->props & ffmpeg.AV_CODEC_PROP_LOSSY) != 0;
    }

    /// <summary>Derives the source bit depth from the decoder's sample format
    /// and whether the samples are floating point. For 32-bit integer
    /// formats the decoder's raw bit depth is used when known.</summary>
    private static unsafe (int Depth, bool IsFloat) DescribeSourceBitDepth(AVCodecContext* codecCtx)
    {
        var sampleFmt = codecCtx->sample_fmt;
        switch (sampleFmt)
        {
            case AVSampleFormat.AV_SAMPLE_FMT_U8:
            case AVSampleFormat.AV_SAMPLE_FMT_U8P:
                return (8, false);

            case AVSampleFormat.AV_SAMPLE_FMT_S16:
            case AVSampleFormat.AV_SAMPLE_FMT_S16P:
                return (16, false);

            case AVSampleFormat.AV_SAMPLE_FMT_S32:
            case AVSampleFormat.AV_SAMPLE_FMT_S32P:
            {
                int raw = codecCtx->bits_per_raw_sample;
                // A raw depth outside 1 to 32, such as 0 for unknown, falls back to 32. A 24-bit
                // source reports 24.
                int depth = raw > 0 && raw <= 32 ? raw : 32;
                return (depth, false);
            }

            case AVSampleFormat.AV_SAMPLE_FMT_FLT:
            case AVSampleFormat.AV_SAMPLE_FMT_FLTP:
                return (32, true);

            case AVSampleFormat.AV_SAMPLE_FMT_DBL:
            case AVSampleFormat.AV_SAMPLE_FMT_DBLP:
                return (64, true);

            default:
                return (0, false);
        }
    }

    /// <summary>
    /// Picks the output sample format: interleaved 32-bit integer
    /// (<see cref="SampleType.Int32"/>) for 32-bit integer sources with a raw
    /// bit depth of 32, interleaved 32-bit float
    /// (<see cref="SampleType.Float32"/>) for everything else.
    /// </summary>
    private static unsafe (AVSampleFormat Format, SampleType SampleType)
        ChooseOutputSampleFormat(AVCodecContext* codecCtx)
    {
        int rawBits = codecCtx->bits_per_raw_sample;
        var sampleFmt = codecCtx->sample_fmt;
        // A 32-bit integer source with a raw depth of 24, or with an unknown depth, is output as
        // Float32, not Int32.
        if ((sampleFmt == AVSampleFormat.AV_SAMPLE_FMT_S32
             || sampleFmt == AVSampleFormat.AV_SAMPLE_FMT_S32P)
            && rawBits == 32)
        {
            return (AVSampleFormat.AV_SAMPLE_FMT_S32, SampleType.Int32);
        }
        return (AVSampleFormat.AV_SAMPLE_FMT_FLT, SampleType.Float32);
    }

    private static unsafe string FormatError(int code)
    {
        // av_strerror writes a null-terminated string into the 256 bytes, which PtrToStringAnsi
        // then reads.
        var buf = stackalloc byte[256];
        ffmpeg.av_strerror(code, buf, 256);
        return Marshal.PtrToStringAnsi((IntPtr)buf) ?? $"FFmpeg error {code}";
    }

    /// <summary>Releases the native FFmpeg audio decoder resources.</summary>
    public void Dispose()
    {
        // Both threads are joined before the native contexts are freed, so neither can touch a
        // freed context.
        StopPacketProducer();
        StopProducer();
        lock (_lock)
        {
            DisposeLocked();
        }
        GC.SuppressFinalize(this);
    }

    private unsafe void DisposeLocked()
    {
        // Repeat calls, from Dispose and from the finalizer, do nothing after the first.
        if (_disposed) return;
        _disposed = true;

        if (_frame != null)
        {
            AVFrame* f = _frame;
            ffmpeg.av_frame_free(&f);
            _frame = null;
        }
        if (_swrCtx != null)
        {
            SwrContext* s = _swrCtx;
            ffmpeg.swr_free(&s);
            _swrCtx = null;
        }
        if (_codecCtx != null)
        {
            AVCodecContext* c = _codecCtx;
            ffmpeg.avcodec_free_context(&c);
            _codecCtx = null;
        }
        if (_formatCtx != null)
        {
            AVFormatContext* f = _formatCtx;
            ffmpeg.avformat_close_input(&f);
            _formatCtx = null;
        }
    }

    /// <summary>
    /// The finalizer frees only native contexts. It does not stop threads or take the lock.
    /// </summary>
    ~FFmpegAudioDecoder() => DisposeLocked();

    /// <summary>
    /// Single-chunk payload the producer thread hands across the bounded
    /// <see cref="Channel{T}"/>. The consumer drains it via
    /// <see cref="Read(Span{byte})"/> and then returns <see cref="Buffer"/>
    /// to <see cref="ArrayPool{T}.Shared"/>. Length is the count of valid
    /// bytes in Buffer; bytes beyond it are stale pool contents.
    /// </summary>
    private readonly struct ChunkSeg
    {
        public readonly byte[] Buffer;
        public readonly int Length;

        public ChunkSeg(byte[] buffer, int length)
        {
            Buffer = buffer;
            Length = length;
        }
    }

    /// <summary>
    /// Consumer side of the prefetch channel. Copies pre-decoded chunks into
    /// the destination buffer without calling into FFmpeg. Returns the full
    /// destination length under normal operation. On an underrun the
    /// uncovered portion is filled with silence and the full length is
    /// returned; at end of source only the copied bytes are returned.
    /// Returns 0 when the decoder is disposed or the destination is empty.
    /// </summary>
    /// <param name="destination">Destination byte span to fill.</param>
    public int Read(Span<byte> destination)
    {
        int Fail(Span<byte> dst, int total, bool endOfSource)
        {
            // At end of source only the real bytes are returned, so the caller can tell that
            // playback ended.
            if (endOfSource)
                return total;

            // Underrun. Fill the remainder with silence rather than
            // blocking the render thread.
            dst.Slice(total).Clear();
            return dst.Length;
        }

        if (_disposed || destination.IsEmpty)
            return 0;

        var loopSw = Stopwatch.StartNew();
        int diagIters = 0;
        int diagTryReadCalls = 0;
        int diagTryReadEmpty = 0;
        int diagChunkTakes = 0;
        string diagSilenceFill = "none";

        int total = 0;
        lock (_chunkLock)
        {
            while (total < destination.Length)
            {
                diagIters++;

                var chan = _prefetchChannel;
                // The channel is null during a seek or after dispose. Reads in that window return
                // silence.
                if (chan == null)
                {
                    diagSilenceFill = "channelNull";
                    total = Fail(destination, total, false);
                    break;
                }

                if (_currentChunkBuffer == null)
                {
                    diagTryReadCalls++;
                    // TryRead never blocks. An empty channel yields silence immediately instead of a
                    // wait on the audio thread.
                    if (!chan.Reader.TryRead(out var seg))
                    {
                        diagTryReadEmpty++;
                        if (chan.Reader.Completion.IsCompleted)
                        {
                            diagSilenceFill = _endOfSource ? "eof" : "completedNotEof";
                            total = Fail(destination, total, _endOfSource);
                            break;
                        }

                        diagSilenceFill = "emptyNonCompleted";
                        total = Fail(destination, total, false);
                        break;
                    }

                    _currentChunkBuffer = seg.Buffer;
                    _currentChunkOffset = 0;
                    _currentChunkLength = seg.Length;

                    // Emit a low-water line when fewer than
                    // PrefetchLowLevelPercent percent of the ring's chunks
                    // remain queued. Diagnostic only.
                    int remaining = chan.Reader.Count;
                    // Compares percentages. For example, with 16 chunks of capacity and the 25 percent
                    // low level, the right side is 400, so the line is logged only when fewer than 4
                    // chunks (remaining times 100 below 400) are left queued.
                    if (remaining * 100 <
                        _prefetchCapacityChunks * PrefetchLowLevelPercent)
                    {
                        AsioDiagnosticLog.Line(
                            $"[DiagPrefetch-Low] remaining={remaining}/" +
                            $"{_prefetchCapacityChunks} chunks");
                    }
                }

                // A chunk may span several Read calls. Its offset persists across calls in the fields.
                int fragment = Math.Min(
                    _currentChunkLength - _currentChunkOffset,
                    destination.Length - total);

                new ReadOnlySpan<byte>(_currentChunkBuffer, _currentChunkOffset, fragment)
                    .CopyTo(destination[total..]);

                _currentChunkOffset += fragment;
                total += fragment;
                diagChunkTakes++;

                // Return the chunk buffer to the pool only when it is fully
                // drained.
                if (_currentChunkOffset >= _currentChunkLength)
                {
                    // A buffer is returned only after its last valid byte has been copied, so no data
                    // in use is ever pooled.
                    ArrayPool<byte>.Shared.Return(_currentChunkBuffer);
                    _currentChunkBuffer = null;
                    _currentChunkOffset = 0;
                    _currentChunkLength = 0;
                }
            }
        }
        // Silence padding counts too, so Position keeps advancing through underruns.
        _consumerPcmBytes += total;

        loopSw.Stop();
        // Only slow consumer calls are logged, at 50 ms or more.
        if (loopSw.ElapsedMilliseconds >= LongReadThresholdMs)
        {
            AsioDiagnosticLog.Line(
                $"[DiagAudioSrcRead] totalMs={loopSw.ElapsedMilliseconds} " +
                $"iters={diagIters} tryReadCalls={diagTryReadCalls} tryReadEmpty={diagTryReadEmpty} " +
                $"chunkTakes={diagChunkTakes} silenceFill={diagSilenceFill} " +
                $"written={total} req={destination.Length}");
        }

        return total;
    }

    /// <summary>Timing breakdown of one decode fill, passed by ref into
    /// <see cref="ReadLocked"/>.
    ///
    /// Counter semantics:
    ///   - <c>Iters</c> : loop iterations
    ///   - <c>ReadFrameMs</c>/<c>ReadFrameCalls</c> : time spent waiting for
    ///     packets from the packet queue and how many waits
    ///   - <c>ReadFrameMaxMs</c> : longest single packet wait
    ///   - <c>SendPacketMs</c>/<c>SendPacketCalls</c> : time in
    ///     <c>avcodec_send_packet</c> + count
    ///   - <c>RecvFrameMs</c>/<c>RecvFrameCalls</c> : time in
    ///     <c>avcodec_receive_frame</c> + count
    ///   - <c>SwrMs</c>/<c>SwrCalls</c> : time in resampling + count
    /// </summary>
    private struct ReadDiagBreakdown
    {
        public int Iters;
        public long ReadFrameMs;
        public int ReadFrameCalls;
        public long ReadFrameMaxMs;
        public long SendPacketMs;
        public int SendPacketCalls;
        public long RecvFrameMs;
        public int RecvFrameCalls;
        public long SwrMs;
        public int SwrCalls;
    }
}
