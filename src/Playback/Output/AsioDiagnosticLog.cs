using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using GuitarVideoBuilder2.Configuration;

namespace GuitarVideoBuilder2.Playback.Output;

/// <summary>
/// Async, buffered diagnostic logger for the ASIO/WASAPI audition path.
///
/// Design:
///   - <see cref="Line"/> is a <see cref="Channel{T}"/> TryWrite, a lock-free
///     queue post that does not wait on file I/O.
///   - A background writer thread drains the queue, batches up to
///     <see cref="FlushBatchMaxLines"/> lines per drain, and issues a single
///     <c>File.AppendAllText</c> per batch instead of one per line.
///   - <see cref="Header"/> goes through the same queue, so the separator lands
///     in the file after every line queued before it.
///
/// The first write of a session truncates the file; once it passes the 50 MB
/// cap it is rotated to a <c>.1</c> file.
/// </summary>
internal static class AsioDiagnosticLog
{
    /// <summary>
    /// Upper bound on lines folded into a single <c>File.AppendAllText</c> call.
    /// </summary>
    private const int FlushBatchMaxLines = 256;

    /// <summary>
    /// Maximum wait at process exit for the writer thread to finish draining.
    /// If the timeout elapses with unwritten lines still queued, they are lost —
    /// acceptable because losing the last diagnostics is preferable to
    /// hanging the UI on shutdown.
    /// </summary>
    private const int ShutdownDrainTimeoutSeconds = 2;

    private static readonly string _path = AppSettings.DiagnosticLogPath;
    private static readonly Stopwatch _sw = Stopwatch.StartNew();
    private static readonly Channel<string> _channel = Channel.CreateUnbounded<string>(
        new UnboundedChannelOptions
        {
            // Exactly one writer thread → SingleReader.
            // Lines can be posted from any thread → SingleWriter=false.
            SingleReader = true,
            SingleWriter = false,
        });
    private static readonly Thread _writer;

    /// <summary>
    /// Rotation cap: once the active log file crosses this size it is moved to
    /// the rotated file and a fresh file is started.
    /// </summary>
    private const long MaxLogBytes = 50L * 1024 * 1024;

    /// <summary>Filename suffix used for the rotated log.</summary>
    private const string RotatedSuffix = ".1";

    /// <summary>Full path to the log file, captured at static-init time.</summary>
    public static string FilePath => _path;

    static AsioDiagnosticLog()
    {
        // The constructor does no file I/O; the writer thread creates the file
        // on its first batch, so <see cref="Line"/> calls can be queued
        // immediately even if the file doesn't exist yet.
        _writer = new Thread(WriterLoop)
        {
            IsBackground = true,
            Name = "AsioDiagLog-Writer",
        };
        _writer.Start();

        // Best-effort drain on process exit so the writer thread gets a chance
        // to flush any pending batch. A hard kill can still lose the last few
        // in-flight lines — acceptable for diagnostics.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown();
    }

    /// <summary>
    /// Append a single line stamped with <c>[t+N.NNNms]</c> from
    /// <see cref="Stopwatch"/> start. Non-blocking: the line is enqueued on an
    /// unbounded channel and flushed by the background writer thread.
    /// </summary>
    public static void Line(string msg)
    {
        // The stamp is built on the calling thread, so the time recorded is when Line was called,
        // not when the writer thread got to it. Example: 1234.5 ms prints as "[  1234.500ms]",
        // padded to width 10.
        var stamp = $"[{_sw.Elapsed.TotalMilliseconds,10:F3}ms] {msg}\r\n";
        // TryWrite on an unbounded channel only returns false once the channel has completed.
        // After Shutdown, lines are dropped silently instead of throwing.
        _channel.Writer.TryWrite(stamp);
    }

    /// <summary>
    /// Append a separator header with a wall-clock time. It is queued on the
    /// same channel as <see cref="Line"/>, so it lands in the file after
    /// anything already queued and before anything queued later.
    /// </summary>
    public static void Header(string msg)
    {
        // The leading blank line separates the header from the line before it. DateTime.Now is
        // local wall-clock time, while the t+ value shares its zero with the Line stamps.
        var stamp = $"\r\n----- {msg} @ {DateTime.Now:HH:mm:ss.fff} (t+{_sw.Elapsed.TotalMilliseconds:F1}ms) -----\r\n";
        _channel.Writer.TryWrite(stamp);
    }

    /// <summary>
    /// Log the current WASAPI default playback endpoint (id + friendly name).
    /// Queries MMDeviceEnumerator on demand, so it requires COM on the calling
    /// thread.
    /// </summary>
    public static void LogDefaultEndpoint(string when)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            Line($"[default endpoint @ {when}] id='{device.ID}' name='{device.FriendlyName}'");
        }
        catch (Exception ex)
        {
            Line($"[default endpoint @ {when}] query failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Background-thread body. Blocks on <see cref="ChannelReader{T}.WaitToReadAsync"/>
    /// until at least one line is queued, then drains up to
    /// <see cref="FlushBatchMaxLines"/> to a reusable <see cref="StringBuilder"/>
    /// and issues one <c>File.AppendAllText</c> per batch. Once the channel is
    /// completed, the remaining queue is drained in one final batch.
    /// </summary>
    private static void WriterLoop()
    {
        var batch = new StringBuilder(8 * 1024);
        bool firstWrite = true;
        var reader = _channel.Reader;
        try
        {
            while (true)
            {
                // Block the writer thread until the channel has something to
                // drain — no polling, no sleeps.
                bool hasMore;
                try
                {
                    // This blocks synchronously on the async wait because the writer is a
                    // dedicated thread with no async context. It returns false only after
                    // TryComplete has been called and the queue is empty.
                    hasMore = reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult();
                }
                catch
                {
                    // Leave the loop and let the exit-path drain below handle
                    // whatever is still in the queue.
                    break;
                }
                // False means the channel has completed, which happens only through Shutdown at
                // process exit.
                if (!hasMore) break;

                batch.Clear();
                int drained = 0;
                // The 256-line cap bounds a single append. Anything left over is picked up on the
                // next pass, because WaitToReadAsync returns true at once while items remain.
                while (drained < FlushBatchMaxLines && reader.TryRead(out var line))
                {
                    batch.Append(line);
                    drained++;
                }

                if (batch.Length > 0)
                    WriteBatch(batch, ref firstWrite);
            }

            // Final drain in the completed-channel case.
            batch.Clear();
            // Catches anything left if the loop ended through the exception path while lines were
            // still queued.
            while (reader.TryRead(out var line))
                batch.Append(line);
            if (batch.Length > 0)
                WriteBatch(batch, ref firstWrite);
        }
        catch
        {
            // Writer must never take down the app. If something throws here,
            // the thread exits silently — subsequent Line() calls queue up
            // into the unbounded channel but never get written.
        }
    }

    /// <summary>
    /// Flush <paramref name="batch"/> to the active log file. On the first
    /// write of the session, the file is truncated and a session-start header
    /// is written. After the batch lands, the file size is checked and
    /// rotated if it has passed <see cref="MaxLogBytes"/>.
    /// </summary>
    /// <param name="batch">The accumulated lines for this drain.</param>
    /// <param name="firstWrite">
    /// Set to <c>false</c> after the first call so that the header
    /// logic only runs once per session.
    /// </param>
    private static void WriteBatch(StringBuilder batch, ref bool firstWrite)
    {
        try
        {
            if (firstWrite)
            {
                // This is cleared before the I/O, so a failed first write does not truncate the
                // file again on a later batch. That batch simply appends.
                firstWrite = false;
                // Ensure the directory exists: AppDataDirectory may not have
                // been created yet, and File.WriteAllText throws
                // DirectoryNotFoundException otherwise.
                Directory.CreateDirectory(AppSettings.AppDataDirectory);
                // WriteAllText truncates, so each process run starts with a fresh file. Only the
                // rotated .1 file keeps earlier content once the cap is hit.
                File.WriteAllText(_path,
                    $"===== Log session start @ {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====\r\n");
            }

            // Any exception here is swallowed by the catch below, so the batch is lost but the
            // writer thread keeps running.
            File.AppendAllText(_path, batch.ToString());
            RotateIfOverCap();
        }
        catch { }
    }

    private static void RotateIfOverCap()
    {
        // The size is checked after the append, so the file can grow past 50 MB by at most one
        // batch before it is rotated.
        var size = new FileInfo(_path).Length;
        if (size < MaxLogBytes) return;

        // overwrite: true replaces the previous .1 file, so at most two files, about 100 MB in
        // total, are kept on disk.
        File.Move(_path, _path + RotatedSuffix, overwrite: true);
        File.WriteAllText(_path,
            $"===== Log rotated (size cap reached) @ {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====\r\n");
    }

    /// <summary>
    /// Complete the channel (no new lines will be accepted) and wait up to
    /// <see cref="ShutdownDrainTimeoutSeconds"/> for the background thread to
    /// drain any pending batch. This is best-effort; callers must not depend
    /// on the log file containing every queued line at exit time.
    /// </summary>
    private static void Shutdown()
    {
        // Completing the channel makes WaitToReadAsync return false once the queue drains, which
        // lets WriterLoop reach its final drain and exit.
        _channel.Writer.TryComplete();
        // The Join is bounded, so a stalled disk write cannot hold up process exit for more than 2
        // s.
        try { _writer.Join(TimeSpan.FromSeconds(ShutdownDrainTimeoutSeconds)); } catch { }
    }
}
