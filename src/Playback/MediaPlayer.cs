using GuitarVideoBuilder2.Playback.Decoding;
using GuitarVideoBuilder2.Playback.Output;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Vortice.Direct3D11;

namespace GuitarVideoBuilder2.Playback
{
    /// <summary>
    /// Audio + optional video playback controller. The audio output backend
    /// drives the media clock; the video source, when present, follows it.
    /// </summary>
    public sealed class MediaPlayer : IMediaPlayer
    {
        private readonly IAudioSink _sink;
        private readonly IVideoSink? _videoSink;
        private IAudioSource? _source;
        private IVideoSource? _videoSource;
        private MediaClock? _clock;
        private PlaybackState _state;
        private bool _disposed;

        // Video hold-last-anchor threshold. When the post-seek precise video
        // frame differs from the requested target timestamp by more than
        // this amount, the audio source is realigned to the actual video
        // position.
        private const double VideoAnchorRealignThresholdMs = 50.0;

        /// <summary>
        /// Both sink events are subscribed here and detached only in Dispose. The audio sink is
        /// disposed by this player, while the video sink is only stopped.
        /// </summary>
        public MediaPlayer(IAudioSink sink, IVideoSink? videoSink = null)
        {
            ArgumentNullException.ThrowIfNull(sink);
            _sink = sink;
            _videoSink = videoSink;
            _sink.PlaybackStopped += OnSinkPlaybackStopped;
            _sink.ErrorOccurred += OnSinkError;
        }

        public bool HasVideo => _videoSource != null;
        public VideoFormat? VideoFormat => _videoSource?.Format;
        public IReadOnlyList<VideoChapter> Chapters => _videoSource?.Chapters ?? Array.Empty<VideoChapter>();
        public byte[]? CoverArtBytes => _source?.CoverArtBytes;

        public PlaybackState State => _state;
        public IAudioSink Sink => _sink;
        public MediaClock? Clock => _clock;
        public TimeSpan Position => _source?.Position ?? TimeSpan.Zero;
        public TimeSpan Duration => _source?.Duration ?? TimeSpan.Zero;

        /// <summary>
        /// Source-file PTS of the most recent audio packet the decoder
        /// returned. Returns null when the source is not an
        /// <see cref="Decoding.FFmpegAudioDecoder"/> (e.g. test fakes).
        /// </summary>
        public TimeSpan? LatestAudioPacketPts =>
            (_source as Decoding.FFmpegAudioDecoder)?.LatestPacketPts;

        public double Volume
        {
            get => _sink.Volume;
            set => _sink.Volume = value;
        }

        public string? CurrentPath { get; private set; }

        /// <summary>
        /// Optional human-readable label for the currently-opened source.
        /// Set by the OpenAsync overloads that take a display title; cleared
        /// on Close so subsequent sources don't inherit a stale value.
        /// </summary>
        public string? CurrentDisplayTitle { get; private set; }

        /// <summary>
        /// Optional source-side context label that pairs with
        /// CurrentDisplayTitle. Cleared on Close.
        /// </summary>
        public string? CurrentSourceLabel { get; private set; }

        public event EventHandler<PlaybackState>? StateChanged;
        public event EventHandler? MediaOpened;
        public event EventHandler? MediaEnded;
        public event EventHandler<Exception>? ErrorOccurred;

        /// <summary>
        /// A single path serves as both the video and the audio source.
        /// </summary>
        public Task OpenAsync(string path, CancellationToken cancellationToken = default)
            => OpenAsync(path, path, null, null, null, cancellationToken);

        public Task OpenAsync(string videoPath, string audioPath, CancellationToken cancellationToken = default)
            => OpenAsync(videoPath, audioPath, null, null, null, cancellationToken);

        public Task OpenAsync(string videoPath, string audioPath, string? displayTitle, CancellationToken cancellationToken = default)
            => OpenAsync(videoPath, audioPath, displayTitle, null, null, cancellationToken);

        // Optional initial video position: the video decoder is seeked
        // there before it is handed over to the video sink.
        public Task OpenAsync(string videoPath, string audioPath, TimeSpan initialVideoPosition, CancellationToken cancellationToken = default)
            => OpenAsync(videoPath, audioPath, null, null, initialVideoPosition, cancellationToken);

        public async Task OpenAsync(string videoPath, string audioPath, string? displayTitle, string? sourceLabel, TimeSpan? initialVideoPosition, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrEmpty(videoPath);
            ArgumentException.ThrowIfNullOrEmpty(audioPath);
            ObjectDisposedException.ThrowIf(_disposed, this);

            // Any previously opened media is torn down first. Close returns at once when nothing
            // is loaded.
            Close();
            SetState(PlaybackState.Loading);

            // Log the opened paths only when video and audio come from
            // different locations.
            if (!string.Equals(videoPath, audioPath, StringComparison.Ordinal))
            {
                AsioDiagnosticLog.Line($"[DiagOpenUrl-Begin] video={videoPath} audio={audioPath}");
            }

            FFmpegAudioDecoder? source = null;
            try
            {
                // Ask the device for its channel requirement BEFORE we open the
                // decoder, so the decoder can be set up for it.
                var requiredChannels = _sink.RequiredChannels;

                await _sink.PrepareAsync(cancellationToken).ConfigureAwait(true);
                cancellationToken.ThrowIfCancellationRequested();

                source = await Task.Run(() =>
                    new FFmpegAudioDecoder(audioPath, _sink.ResolvePlaybackRate, requiredChannels),
                    cancellationToken).ConfigureAwait(true);
                cancellationToken.ThrowIfCancellationRequested();

                // With the source format known, let a WASAPI exclusive device
                // prepare for the file's format.
                if (_sink is WasapiExclusiveAudioSink wasapiSink)
                {
                    wasapiSink.PreheatPreflight(source.Format);
                }

                // ASIO devices may be switched to the file's sample rate before
                // the sink is initialized.
                if (_sink is AsioAudioSink asioSink)
                {
                    await asioSink.PreSetRateAsync(source.Format.SampleRate, cancellationToken).ConfigureAwait(true);
                }

                // Once the source format is known, let the sink set up its
                // playback state for it.
                _sink.Initialize(source);

                _clock = new MediaClock(_sink);
                // The clock starts paused, so video cannot advance before Play(), even though
                // StartAsync below already starts the sink.
                _clock.NotifyPaused(true); // stay paused until explicit Play()

                // Attempt video open AFTER the audio sink is initialized.
                await TryOpenVideoAsync(videoPath, initialVideoPosition, cancellationToken).ConfigureAwait(true);

                await _sink.StartAsync(cancellationToken).ConfigureAwait(true);

                // _source is assigned only after everything has succeeded. Until then Position and
                // Duration report zero and Play/Seek treat the player as empty.
                _source = source;
                CurrentPath = videoPath;
                CurrentDisplayTitle = displayTitle;
                CurrentSourceLabel = sourceLabel;
                SetState(PlaybackState.Ready);
                MediaOpened?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
                // Only dispose the local decoder if it has not already been
                // handed off to _source.
                if (!ReferenceEquals(source, _source))
                {
                    source?.Dispose();
                }
                CleanupSource();
                CurrentPath = null;
                CurrentDisplayTitle = null;
                CurrentSourceLabel = null;

                SetState(PlaybackState.Error);
                throw;
            }
        }

        public void Play()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_source is null)
            {
                return;
            }
            if (_state == PlaybackState.Playing)
            {
                return;
            }
            // Rewind to start if finished
            if (_state == PlaybackState.Stopped && _source.Position >= _source.Duration - TimeSpan.FromMilliseconds(50)
                && _source.Duration > TimeSpan.Zero)
            {
                _source.Seek(TimeSpan.Zero);
                if (_videoSource is not null)
                {
                    _videoSink?.BeginSeek();
                    // The finally re-arms the video sink even if the decoder seek throws.
                    try { _videoSource.Seek(TimeSpan.Zero); }
                    finally { _videoSink?.EndSeek(); }
                }
            }
            // The sink starts before the clock is unpaused, and video starts after that, so video
            // always follows a clock that is already running.
            _sink.Start();
            _clock?.NotifyPaused(false);
            if (_videoSource is not null)
            {
                _videoSink?.Start();
            }
            SetState(PlaybackState.Playing);
        }

        public void Pause()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_state != PlaybackState.Playing)
            {
                return;
            }
            _sink.Pause();
            _clock?.NotifyPaused(true);
            if (_videoSource is not null)
            {
                _videoSink?.Pause();
            }
            SetState(PlaybackState.Paused);
        }

        public void Stop()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_source is null)
            {
                return;
            }
            // Nothing to tear down in these states.
            switch (_state)
            {
                case PlaybackState.Idle:
                case PlaybackState.Stopped:
                    return;
            }

            // Per-phase wall-time and calling thread for the stop sequence.
            int  stopTid = Environment.CurrentManagedThreadId;
            var  stopSw  = Stopwatch.StartNew();
            // The state goes to Stopped before _sink.Stop() so that a PlaybackStopped raised
            // during the stop finds the player not Playing and skips the end-of-stream rewind in
            // OnSinkPlaybackStopped.
            SetState(PlaybackState.Stopped);

            long tSinkStop = Stopwatch.GetTimestamp();
            _sink.Stop();
            long sinkStopMs = (long)Stopwatch.GetElapsedTime(tSinkStop).TotalMilliseconds;

            _clock?.NotifyPaused(true);

            long tVideoSinkStop = Stopwatch.GetTimestamp();
            if (_videoSource is not null)
            {
                _videoSink?.Stop();
            }
            long videoSinkStopMs = (long)Stopwatch.GetElapsedTime(tVideoSinkStop).TotalMilliseconds;

            long tSrcSeek = Stopwatch.GetTimestamp();
            _source.Seek(TimeSpan.Zero);
            long sourceSeekMs = (long)Stopwatch.GetElapsedTime(tSrcSeek).TotalMilliseconds;

            long tVideoSrcSeek = Stopwatch.GetTimestamp();
            _videoSource?.Seek(TimeSpan.Zero);
            long videoSourceSeekMs = (long)Stopwatch.GetElapsedTime(tVideoSrcSeek).TotalMilliseconds;

            // The clock resets only after both sources are at zero, so video follows the rewound
            // audio position.
            _clock?.Reset(TimeSpan.Zero);

            // When video is present, render the start frame now so the user
            // sees the rewound position, not the last frame from playback.
            if (_videoSource is not null)
            {
                // The start frame is drawn after the clock reset, so it matches the zero position.
                _videoSink?.RenderCurrentFrame();
            }

            AsioDiagnosticLog.Line(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[DiagStopPhases] op=Stop tid={stopTid} wall={stopSw.ElapsedMilliseconds}ms" +
                $" sinkStop={sinkStopMs}ms videoSinkStop={videoSinkStopMs}ms" +
                $" sourceSeek={sourceSeekMs}ms videoSourceSeek={videoSourceSeekMs}ms" +
                $" hasVideo={_videoSource is not null}"));
        }

        public void Seek(TimeSpan position)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (_source is null || !_source.CanSeek)
            {
                AsioDiagnosticLog.Line(
                    $"[DiagSeek-Player] target={position.TotalSeconds:F3}s skipped " +
                    $"source={(_source is null ? "null" : "ok")} " +
                    $"canSeek={_source?.CanSeek.ToString() ?? "-"}");
                return;
            }

            // Targets are clamped to the range 0 to Duration. A zero Duration is treated as
            // unknown and only the lower clamp applies, e.g. -2 s becomes 0 s.
            if (position < TimeSpan.Zero)
            {
                position = TimeSpan.Zero;
            }
            if (_source.Duration > TimeSpan.Zero && position > _source.Duration)
            {
                position = _source.Duration;
            }

            long swTotalTicks = Stopwatch.GetTimestamp();
            // Sub-phase timings of the seek chain.
            long swAudioSeekMs  = 0;
            long swVideoSeekMs  = 0;
            long swVideoBeginMs = 0;
            long swVideoEndMs   = 0;
            long swAnchorMs     = 0;

            // The audio sink's seek bracket is the outermost one. It opens first and its EndSeek
            // runs last in the finally, even when a source seek throws.
            _sink.BeginSeek();

            TimeSpan effectivePosition = position;
            try
            {
                // Disarm the video sink before either source moves so frames
                // decoded from the pre-seek state are not presented.
                if (_videoSource is not null)
                {
                    long tBegin = Stopwatch.GetTimestamp();
                    _videoSink?.BeginSeek();
                    swVideoBeginMs = (long)Stopwatch.GetElapsedTime(tBegin).TotalMilliseconds;
                }

                long tAudio = Stopwatch.GetTimestamp();
                _source.Seek(position);
                swAudioSeekMs = (long)Stopwatch.GetElapsedTime(tAudio).TotalMilliseconds;

                if (_videoSource is not null)
                {
                    long tVideo = Stopwatch.GetTimestamp();
                    _videoSource.Seek(position);
                    swVideoSeekMs = (long)Stopwatch.GetElapsedTime(tVideo).TotalMilliseconds;

                    // Hold on anchor: when the precise video frame lands away
                    // from the requested target, realign the audio source to
                    // the frame that is actually shown.
                    TimeSpan? post = _videoSource.PostSeekActualPosition;
                    if (post.HasValue)
                    {
                        TimeSpan actual = post.Value;
                        double deltaMs = Math.Abs((actual - position).TotalMilliseconds);
                        // Example with a 50 ms threshold: target 10.000 s and actual frame at
                        // 9.920 s gives an 80 ms delta, so audio is re-seeked to 9.920 s and the
                        // clock resets there. An actual frame at 9.970 s (30 ms) leaves the audio
                        // at 10.000 s.
                        if (deltaMs > VideoAnchorRealignThresholdMs)
                        {
                            effectivePosition = actual;
                            long tRealign = Stopwatch.GetTimestamp();
                            _source.Seek(actual);
                            swAnchorMs = (long)Stopwatch.GetElapsedTime(tRealign).TotalMilliseconds;
                            AsioDiagnosticLog.Line(
                                $"[DiagSeek-VideoAnchor] target={position.TotalSeconds:F3}s actual={actual.TotalSeconds:F3}s delta={(actual - position).TotalSeconds:+0.000;-0.000}s audioRealignMs={swAnchorMs}");
                        }
                    }
                }

                // The clock resets only after every source seek, at the position audio really sits
                // on: the video anchor when a realignment happened, otherwise the clamped target.
                _clock?.Reset(effectivePosition);
            }
            finally
            {
                if (_videoSource is not null)
                {
                    long tEnd = Stopwatch.GetTimestamp();
                    try { _videoSink?.EndSeek(); }
                    finally { swVideoEndMs = (long)Stopwatch.GetElapsedTime(tEnd).TotalMilliseconds; }
                }
                _sink.EndSeek();
            }

            long totalMs = (long)Stopwatch.GetElapsedTime(swTotalTicks).TotalMilliseconds;
            // The output position is read after EndSeek so the log shows where the sink resumed.
            TimeSpan outputPosAfter = _sink.OutputPosition;
            AsioDiagnosticLog.Line(
                $"[DiagSeek-Player] target={position.TotalSeconds:F3}s effective={effectivePosition.TotalSeconds:F3}s audioSrc={swAudioSeekMs}ms audioRealign={swAnchorMs}ms " +
                $"videoBegin={swVideoBeginMs}ms videoSrc={swVideoSeekMs}ms videoSinkEnd={swVideoEndMs}ms total={totalMs}ms hasVideo={_videoSource is not null} " +
                $"sinkOutputPosAfter={outputPosAfter.TotalSeconds:F3}s gen={_sink.Generation}");
            // Seeked is raised only when the seek completed. An early return or an exception from
            // a source seek never raises it.
            Seeked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Preview seek with separate targets: the video source is seeked to
        /// <paramref name="videoPos"/> and the audio source to
        /// <paramref name="audioPos"/>. The media clock is reset at the audio
        /// target.
        /// </summary>
        public void SeekPreview(TimeSpan videoPos, TimeSpan audioPos)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_source is null || !_source.CanSeek)
            {
                AsioDiagnosticLog.Line(
                    $"[DiagSeekPreview] video={videoPos.TotalSeconds:F3}s audio={audioPos.TotalSeconds:F3}s skipped " +
                    $"source={(_source is null ? "null" : "ok")} canSeek={_source?.CanSeek.ToString() ?? "-"}");
                return;
            }

            // Clamp both targets to the valid range of their sources.
            if (videoPos < TimeSpan.Zero) videoPos = TimeSpan.Zero;
            if (audioPos < TimeSpan.Zero) audioPos = TimeSpan.Zero;
            if (_source.Duration > TimeSpan.Zero && audioPos > _source.Duration)
            {
                audioPos = _source.Duration;
            }
            // The video target is clamped to the video's own duration, which can differ from the
            // audio's.
            if (_videoSource is not null && _videoSource.Duration > TimeSpan.Zero && videoPos > _videoSource.Duration)
            {
                videoPos = _videoSource.Duration;
            }

            _sink.BeginSeek();
            try
            {
                // Disarm video render BEFORE the audio/video source seeks
                // (same ordering as Seek()).
                if (_videoSource is not null)
                {
                    _videoSink?.BeginSeek();
                }
                _source.Seek(audioPos);
                _videoSource?.Seek(videoPos);
                // The clock follows the audio target. Any picture offset from the video target is
                // left to the clock's presentation offset, which is logged below.
                _clock?.Reset(audioPos);
                // When not playing, keep the clock frozen at the new position.
                if (_state != PlaybackState.Playing)
                {
                    _clock?.NotifyPaused(true);
                }
            }
            finally
            {
                // The nested finally makes sure the audio sink's EndSeek still runs when the video
                // sink's EndSeek throws, so neither sink is left in seek mode.
                try
                {
                    if (_videoSource is not null)
                    {
                        _videoSink?.EndSeek();
                    }
                }
                finally
                {
                    _sink.EndSeek();
                }
            }

            // Log the preview seek outcome.
            TimeSpan? videoActual = _videoSource?.PostSeekActualPosition;
            AsioDiagnosticLog.Line(
                $"[DiagSeekPreview] videoTarget={videoPos.TotalSeconds:F3}s audioTarget={audioPos.TotalSeconds:F3}s " +
                $"videoActual={(videoActual.HasValue ? videoActual.Value.TotalSeconds.ToString("F3") : "-")}s " +
                $"presentationOffset={(_clock?.VideoPresentationOffset.TotalSeconds.ToString("F3") ?? "-")}s " +
                $"hasVideo={_videoSource is not null}");
            Seeked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// This does nothing while no media is open, because the clock exists only after a
        /// successful open.
        /// </summary>
        public void SetVideoPresentationOffset(TimeSpan offset)
        {
            _clock?.SetVideoPresentationOffset(offset);
        }

        public event EventHandler? Seeked;

        public void Close()
        {
            // Idempotent short-circuit: nothing loaded, nothing to tear down.
            if (_state == PlaybackState.Idle && _source is null)
            {
                return;
            }

            // Per-phase wall-time and calling thread for the close sequence.
            int closeTid = Environment.CurrentManagedThreadId;
            var closeSw  = Stopwatch.StartNew();
            long sinkStopMs = 0;
            bool sinkStopped = false;

            try
            {
                // Only Playing or Paused has a running sink to stop. Errors are swallowed so the
                // sources below are always released.
                if (_state is PlaybackState.Playing or PlaybackState.Paused)
                {
                    // The state goes to Stopped before the sink stops for the same reason as in
                    // Stop(): OnSinkPlaybackStopped acts only while Playing.
                    SetState(PlaybackState.Stopped);
                    long sinkStopT = Stopwatch.GetTimestamp();
                    _sink.Stop();
                    sinkStopMs = (long)Stopwatch.GetElapsedTime(sinkStopT).TotalMilliseconds;
                    sinkStopped = true;
                }
            }
            catch
            {
                // Suppress so Close() always completes.
            }

            long cleanupT  = Stopwatch.GetTimestamp();
            CleanupSource();
            long cleanupSourceMs = (long)Stopwatch.GetElapsedTime(cleanupT).TotalMilliseconds;

            CurrentPath = null;
            CurrentDisplayTitle = null;
            CurrentSourceLabel = null;
            // SetState raises StateChanged only on an actual change, so closing from Idle raises
            // nothing.
            SetState(PlaybackState.Idle);

            AsioDiagnosticLog.Line(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[DiagStopPhases] op=Close tid={closeTid} wall={closeSw.ElapsedMilliseconds}ms" +
                $" sinkStop={(sinkStopped ? sinkStopMs.ToString() : "skip")}ms" +
                $" cleanupSource={cleanupSourceMs}ms"));
        }

        private void OnSinkPlaybackStopped(object? sender, EventArgs e)
        {
            // Transition Playing -> Stopped on natural end of stream and
            // rewind, so pressing Play again replays from the beginning.
            if (_state == PlaybackState.Playing)
            {
                int stoppedTid = Environment.CurrentManagedThreadId;
                var stoppedSw  = Stopwatch.StartNew();

                long tVideoSinkStop = Stopwatch.GetTimestamp();
                // The video render loop stops before the sources are rewound, so it does not keep
                // presenting frames while the decoder seeks.
                if (_videoSource is not null)
                {
                    _videoSink?.Stop();
                }
                long videoSinkStopMs  = (long)Stopwatch.GetElapsedTime(tVideoSinkStop).TotalMilliseconds;

                long tSrcSeek = Stopwatch.GetTimestamp();
                if (_source is not null)
                {
                    _source.Seek(TimeSpan.Zero);
                }
                long sourceSeekMs     = (long)Stopwatch.GetElapsedTime(tSrcSeek).TotalMilliseconds;

                long tVideoSrcSeek = Stopwatch.GetTimestamp();
                _videoSource?.Seek(TimeSpan.Zero);
                long videoSourceSeekMs = (long)Stopwatch.GetElapsedTime(tVideoSrcSeek).TotalMilliseconds;

                // The clock is paused before it is reset, so it stays frozen at zero until the
                // next Play.
                _clock?.NotifyPaused(true);
                _clock?.Reset(TimeSpan.Zero);

                // Render the start frame after the reset so the user sees the
                // rewound position, not the last decoded frame.
                if (_videoSource is not null)
                {
                    _videoSink?.RenderCurrentFrame();
                }
                SetState(PlaybackState.Stopped);
                MediaEnded?.Invoke(this, EventArgs.Empty);

                AsioDiagnosticLog.Line(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"[DiagStopPhases] op=OnSinkPlaybackStopped tid={stoppedTid} wall={stoppedSw.ElapsedMilliseconds}ms" +
                    $" videoSinkStop={videoSinkStopMs}ms" +
                    $" sourceSeek={sourceSeekMs}ms videoSourceSeek={videoSourceSeekMs}ms" +
                    $" hasVideo={_videoSource is not null}"));
            }
        }

        private void OnSinkError(object? sender, Exception ex)
        {
            // Sink errors only change the state and forward the exception. Sources stay open until
            // Close or Dispose.
            SetState(PlaybackState.Error);
            ErrorOccurred?.Invoke(this, ex);
        }

        /// <summary>
        /// Attempts to open a video source alongside the audio and register
        /// it with the video sink. Skipped if there is no video sink or clock.
        /// </summary>
        private async Task TryOpenVideoAsync(string path, TimeSpan? initialPosition, CancellationToken cancellationToken)
        {
            // This is skipped when the player has no video sink or when the clock has not been
            // created yet.
            if (_videoSink is null || _clock is null)
            {
                return;
            }

            FFmpegVideoDecoder? videoSource = null;
            try
            {
                var hwDevice = _videoSink.HardwareDecodeDevice;
                var opened = await Task.Run(
                    () => FFmpegVideoDecoder.TryOpen(path, hwDevice),
                    cancellationToken).ConfigureAwait(true);
                videoSource = opened;
                if (videoSource is null)
                {
                    return; // no video stream — audio-only file, keep going
                }

                // A cancellation here leaves the decoder unassigned, so the catch below disposes
                // it as a local.
                cancellationToken.ThrowIfCancellationRequested();
                _videoSource = videoSource;

                // Optional warm seek to the caller's requested starting
                // position before we hand the decoder over to the sink.
                if (initialPosition is { } startPos && startPos > TimeSpan.Zero)
                {
                    await Task.Run(() => videoSource.Seek(startPos),
                        cancellationToken).ConfigureAwait(true);
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // The sink receives the decoder only after the optional warm seek, so its first
                // frame comes from the requested start.
                _videoSink.Initialize(videoSource, _clock);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so OpenAsync fails as a whole. The decoder is disposed
                // once, either here as a local or through CleanupVideoSource once it is assigned.
                if (!ReferenceEquals(videoSource, _videoSource))
                {
                    videoSource?.Dispose();
                }
                CleanupVideoSource();
                throw;
            }
            catch (Exception ex)
            {
                // Video open failure is NON-FATAL: the audio alone keeps the
                // session usable.
                AsioDiagnosticLog.Line("[MediaPlayer] video open failed, continuing audio-only: " + ex.GetType().Name + ": " + ex.Message);
                // Any other failure falls back to audio only: the decoder is released and
                // _videoSource ends up null, so HasVideo reports false.
                if (!ReferenceEquals(videoSource, _videoSource))
                {
                    videoSource?.Dispose();
                }
                CleanupVideoSource();
            }
        }

        /// <summary>
        /// Audio is disposed before the video cleanup. _source is nulled so a second call skips the
        /// dispose.
        /// </summary>
        private void CleanupSource()
        {
            // Per-phase timing for the source-dispose + video-cleanup paths.
            int  cleanupTid = Environment.CurrentManagedThreadId;
            var  cleanupSw  = Stopwatch.StartNew();
            long sourceDisposeMs = 0;
            bool sourceDisposed  = false;

            if (_source is not null)
            {
                long tSourceDispose = Stopwatch.GetTimestamp();
                _source.Dispose();
                sourceDisposeMs = (long)Stopwatch.GetElapsedTime(tSourceDispose).TotalMilliseconds;
                sourceDisposed  = true;
                _source = null;
            }

            long tCleanupVideo = Stopwatch.GetTimestamp();
            CleanupVideoSource();
            long cleanupVideoMs = (long)Stopwatch.GetElapsedTime(tCleanupVideo).TotalMilliseconds;

            AsioDiagnosticLog.Line(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[DiagStopPhases] op=CleanupSource tid={cleanupTid} wall={cleanupSw.ElapsedMilliseconds}ms" +
                $" audioDispose={(sourceDisposed ? sourceDisposeMs.ToString() : "skip")}ms" +
                $" cleanupVideo={cleanupVideoMs}ms"));
        }

        private void CleanupVideoSource()
        {
            // Per-phase timing for the video sink stop and decoder disposal.
            int  cleanupTid    = Environment.CurrentManagedThreadId;
            var  cleanupSw     = Stopwatch.StartNew();
            long videoDisposeMs = 0;
            bool videoDisposed = false;

            long tSinkStop = Stopwatch.GetTimestamp();
            try
            {
                // Video sink stop errors are swallowed so the decoder below is still disposed.
                _videoSink?.Stop();
            }
            catch
            {
            }
            long sinkStopMs = (long)Stopwatch.GetElapsedTime(tSinkStop).TotalMilliseconds;

            if (_videoSource is not null)
            {
                long tVideoDispose = Stopwatch.GetTimestamp();
                _videoSource.Dispose();
                videoDisposeMs = (long)Stopwatch.GetElapsedTime(tVideoDispose).TotalMilliseconds;
                videoDisposed  = true;
                // Nulling the field makes HasVideo false and makes repeated cleanups skip the
                // dispose.
                _videoSource   = null;
            }

            AsioDiagnosticLog.Line(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[DiagStopPhases] op=CleanupVideoSource tid={cleanupTid} wall={cleanupSw.ElapsedMilliseconds}ms" +
                $" videoSinkStop={sinkStopMs}ms" +
                $" videoDispose={(videoDisposed ? videoDisposeMs.ToString() : "skip")}ms"));
        }

        private void SetState(PlaybackState newState)
        {
            // Repeated requests for the same state do not raise StateChanged again.
            if (_state == newState)
            {
                return;
            }
            _state = newState;
            StateChanged?.Invoke(this, newState);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // The flag is set first so a reentrant Dispose returns. Handlers are detached before
            // the sink stops, so stopping cannot run the end-of-stream or error logic on a
            // disposing player.
            _disposed = true;
            _sink.PlaybackStopped -= OnSinkPlaybackStopped;
            _sink.ErrorOccurred -= OnSinkError;
            // Sink stop and sink dispose errors are swallowed so sources are still released and
            // disposal always completes.
            try { _sink.Stop(); } catch { }
            CleanupSource();
            try { _sink.Dispose(); } catch { }
        }
    }
}
