/*
 * Serializes all transport operations on one media player onto a dedicated background thread. Most
 * public methods enqueue a command whose Task completes once the worker has run it. Scrub seeks
 * instead overwrite a single pending slot, which the worker takes only when no commands are
 * waiting. The queue, the pending and in-flight seek targets and the shutdown flag are read or
 * changed only under one lock, which the worker also uses to wait for work. Dispose stops the
 * worker, cancels queued commands and then disposes the player.
 */
using GuitarVideoBuilder2.Playback.Output;

namespace GuitarVideoBuilder2.Playback;

/// <summary>
/// A single background thread that owns all <see cref="MediaPlayer"/> transport
/// commands (open, play, pause, close, seek). The UI never calls
/// <see cref="MediaPlayer"/> directly — it posts commands here so the main thread
/// stays responsive.
///
/// Seeks are coalesced: while one seek is executing, a pending target is saved and
/// only the final one runs next (never queue discrete seek commands).
/// </summary>
public sealed class PlayerHost : IDisposable
{
    private readonly MediaPlayer _player;
    private readonly object _gate = new();
    /// <summary>
    /// Commands run in FIFO order, and each carries the completion source its caller awaits.
    /// </summary>
    private readonly Queue<(Func<Task> Action, TaskCompletionSource Tcs)> _commands = new();
    private readonly Thread _worker;
    /// <summary>
    /// The latest scrub target that has not started yet. Each RequestSeek overwrites it, so
    /// requests for 1s, 2s and 3s that arrive while a seek is running leave only 3s to run next.
    /// </summary>
    private TimeSpan? _pendingSeek;
    /// <summary>
    /// The target currently being executed. It is cleared only if it still equals the finishing
    /// seek's target, so an older seek completing never wipes a newer target.
    /// </summary>
    private TimeSpan? _inFlightSeek;
    private bool _shutdown;
    private bool _disposed;

    public PlayerHost(IAudioSink sink, IVideoSink renderer)
    {
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentNullException.ThrowIfNull(renderer);
        _player = new MediaPlayer(sink, renderer);
        _worker = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Name = "GVB2-PlayerTransport",
        };
        _worker.Start();
    }

    /// <summary>Player instance — read-only inspection only; all transport goes through the host.</summary>
    public MediaPlayer Player => _player;

    /// <summary>Timeline head for auto-scroll/playhead: last committed target while a seek is in flight.</summary>
    public TimeSpan TransportPosition
    {
        get
        {
            // A pending target wins over an in-flight one, which wins over the player's own
            // position, so the playhead shows the newest requested target instead of jumping back
            // while seeks catch up.
            lock (_gate)
                return _pendingSeek ?? _inFlightSeek ?? _player.Position;
        }
    }

    public Task OpenAsync(string path) =>
        Post(() => _player.OpenAsync(path));

    /// <summary>Open with an initial seek target to warm the first decode for preview.</summary>
    public Task OpenAsync(string path, TimeSpan initialVideoPosition) =>
        Post(() => _player.OpenAsync(path, path, initialVideoPosition));

    public Task OpenPreviewAsync(string videoPath, string audioPath, TimeSpan initialVideoPosition) =>
        Post(() => _player.OpenAsync(videoPath, audioPath, initialVideoPosition));

    public Task SeekPreviewAsync(TimeSpan videoPos, TimeSpan audioPos) =>
        Post(() =>
        {
            _player.SeekPreview(videoPos, audioPos);
            return Task.CompletedTask;
        });

    /// <summary>
    /// Runs directly on the caller's thread instead of going through the worker queue.
    /// </summary>
    public void SetVideoPresentationOffset(TimeSpan offset) =>
        _player.SetVideoPresentationOffset(offset);

    public Task PlayAsync() => Post(() =>
    {
        _player.Play();
        return Task.CompletedTask;
    });

    public Task PauseAsync() => Post(() =>
    {
        _player.Pause();
        return Task.CompletedTask;
    });

    public Task StopAsync() => Post(() =>
    {
        _player.Stop();
        return Task.CompletedTask;
    });

    public Task CloseAsync() => Post(() =>
    {
        _player.Close();
        return Task.CompletedTask;
    });

    /// <summary>
    /// Seek during scrub/pan — replaces any pending target; never blocks the UI.
    /// </summary>
    public void RequestSeek(TimeSpan target)
    {
        lock (_gate)
        {
            // After shutdown, scrub requests are dropped without any error.
            if (_shutdown)
                return;
            _pendingSeek = target;
            // Wakes the worker if it is waiting for work.
            Monitor.Pulse(_gate);
        }
    }

    /// <summary>Final seek on pointer-up / loop / open boundaries — still async on the worker.</summary>
    public Task CommitSeekAsync(TimeSpan target)
    {
        lock (_gate)
        {
            // The commit runs as a queued command, and a pending seek would run after it. Clearing
            // the pending target keeps a stale scrub target from overriding the committed
            // position.
            _pendingSeek = null;
            _inFlightSeek = target;
        }

        var task = Post(() =>
        {
            try
            {
                _player.Seek(target);
            }
            finally
            {
                lock (_gate)
                {
                    if (_inFlightSeek == target)
                        _inFlightSeek = null;
                }
            }

            return Task.CompletedTask;
        });

        // After shutdown, Post returns an already canceled task and the command never runs, so the
        // in-flight target set above is cleared here instead.
        if (task.IsCanceled)
        {
            lock (_gate)
            {
                if (_inFlightSeek == target)
                    _inFlightSeek = null;
            }
        }

        return task;
    }

    private Task Post(Func<Task> action)
    {
        // RunContinuationsAsynchronously keeps the continuations of awaiting callers from running
        // inline on the worker thread when the worker completes the task.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            // After shutdown or dispose, nothing is queued and the caller gets a canceled task.
            if (_shutdown || _disposed)
            {
                tcs.TrySetCanceled();
                return tcs.Task;
            }

            _commands.Enqueue((action, tcs));
            Monitor.Pulse(_gate);
        }

        return tcs.Task;
    }

    private void WorkerLoop()
    {
        while (true)
        {
            (Func<Task> Action, TaskCompletionSource Tcs)? command = null;
            TimeSpan? pending = null;
            lock (_gate)
            {
                // Waits until there is a queued command, a pending seek or a shutdown request; the
                // condition is checked again after every wake.
                while (_commands.Count == 0 && _pendingSeek is null && !_shutdown)
                    Monitor.Wait(_gate);

                // Shutdown exits even if work remains, because Dispose cancels the queued commands
                // itself.
                if (_shutdown)
                    break;

                // Queued commands take priority. The pending seek runs only when the queue is
                // empty, and it is marked in flight under the lock before it starts.
                if (_commands.Count > 0)
                {
                    command = _commands.Dequeue();
                }
                else
                {
                    pending = _pendingSeek;
                    _pendingSeek = null;
                    _inFlightSeek = pending;
                }
            }

            if (command is { } cmd)
            {
                try
                {
                    // Blocks the worker until the action's task finishes, so no command starts
                    // before the previous one completes. The result or exception is passed to the
                    // caller's task.
                    cmd.Action().GetAwaiter().GetResult();
                    cmd.Tcs.SetResult();
                }
                catch (Exception ex)
                {
                    cmd.Tcs.SetException(ex);
                }

                continue;
            }

            if (pending is { } seekTarget)
            {
                try
                {
                    // No caller awaits a coalesced seek, so a failure is logged rather than
                    // rethrown, which keeps the worker loop running.
                    _player.Seek(seekTarget);
                }
                catch (Exception ex)
                {
                    AsioDiagnosticLog.Line($"[PlayerHost] async seek to {seekTarget.TotalSeconds:F3}s failed: {ex.GetType().Name}: {ex.Message}");
                }
                finally
                {
                    lock (_gate)
                    {
                        if (_inFlightSeek == seekTarget)
                            _inFlightSeek = null;
                    }
                }
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        lock (_gate)
        {
            _shutdown = true;
            // Queued commands are canceled rather than run, so every awaiting caller still gets a
            // completed task.
            while (_commands.Count > 0)
                _commands.Dequeue().Tcs.TrySetCanceled();
            _pendingSeek = null;
            Monitor.Pulse(_gate);
        }

        // Waits at most 3000 ms for the worker to exit, then disposes the player.
        _worker.Join(WorkerJoinTimeoutMs);
        _player.Dispose();
    }

    private const int WorkerJoinTimeoutMs = 3000;
}
