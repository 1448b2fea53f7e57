using System.Diagnostics;
using System.IO;

namespace GuitarVideoBuilder2.Services;

/// <summary>
/// Pooled worker for exclusive-mode preflight checks.
///
/// <para>Keeps one long-lived <c>ExclusivePreflight.exe --warm</c> process
/// alive and drives it over stdin/stdout. Each call sends a one-line request
/// (<c>sampleRate channels bitsPerSample deviceId</c>) and waits for a one-line
/// response, avoiding the per-call cost of starting a fresh process.</para>
///
/// <para>Crash containment: a hung or crashed worker is killed via
/// <see cref="Process.Kill()"/> and the call throws so the caller can fall
/// back to another path. The next invocation respawns a fresh worker.</para>
/// </summary>
internal static class WarmPreflightPool
{
    private static readonly object _gate = new();

    private static Process? _worker;
    // Created once per worker (EnsureWorkerLocked) and disposed once per
    // worker (DisposeWorkerLocked) — the same lifetime as _worker.
    private static StreamWriter? _stdin;
    private static StreamReader? _stdout;

    /// <summary>
    /// Send a request to the warm worker and return its response line.
    /// Spawns the worker on first use; respawns it if a previous call killed
    /// it. Throws if the write fails, the response times out, or the worker
    /// closes stdout before responding.
    /// </summary>
    public static string RunRequest(int sampleRate, int channels, int bitsPerSample,
                                    string? deviceId, string exePath, int timeoutMs)
    {
        // One lock covers spawn, write and read, so request and response lines from concurrent
        // callers can never interleave on the shared pipes.
        lock (_gate)
        {
            EnsureWorkerLocked(exePath);

            // "-" stands for an empty or null deviceId, so the request always has exactly four
            // space-separated fields.
            string devArg = string.IsNullOrEmpty(deviceId) ? "-" : deviceId;
            string request = $"{sampleRate} {channels} {bitsPerSample} {devArg}";

            try
            {
                // EnsureWorkerLocked either sets _stdin and _stdout or throws, so both are
                // non-null here.
                _stdin!.WriteLine(request);
                _stdin.Flush();
            }
            catch (Exception ex)
            {
                AsioDiagnosticLog.Line($"[WarmPool] stdin write failed: {ex.Message} — recycling worker");
                DisposeWorkerLocked();
                throw;
            }

            // Timed read via Task — the synchronous ReadLine() has no
            // timeout on StandardOutput.
            var readTask = _stdout!.ReadLineAsync();
            // Blocking here holds _gate, so other callers wait up to timeoutMs as well. On a
            // timeout the worker is killed, which ends the pending ReadLineAsync.
            if (!readTask.Wait(timeoutMs))
            {
                // Timeout — hung worker. Kill it and throw so the caller can
                // distinguish and fall back.
                AsioDiagnosticLog.Line($"[WarmPool] response wait exceeded {timeoutMs}ms — killing worker");
                DisposeWorkerLocked();
                throw new TimeoutException($"WarmPool response wait exceeded {timeoutMs}ms");
            }
            // The task has completed at this point, so Result does not block. A faulted read
            // throws here without recycling the worker.
            string? response = readTask.Result;

            if (response is null)
            {
                // Worker's stdout closed without a response — dead.
                AsioDiagnosticLog.Line("[WarmPool] worker stdout closed unexpectedly — recycling");
                DisposeWorkerLocked();
                throw new IOException("Warm worker closed stdout");
            }

            return response;
        }
    }

    /// <summary>
    /// Switch for pre-warming. When false, <see cref="PreWarm"/> does nothing.
    /// </summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>
    /// Spawn the warm worker in the background so the first audition doesn't
    /// pay the worker startup cost. Safe to call from any thread; does nothing
    /// if the worker is already alive. No-op if the exe can't be found.
    /// </summary>
    public static void PreWarm()
    {
        // Enabled only gates pre-warming. RunRequest still spawns a worker when needed, whatever
        // this is set to.
        if (!Enabled) return;

        string? exe = LocateExe();
        if (exe is null)
        {
            AsioDiagnosticLog.Line("[WarmPool] pre-warm skipped: ExclusivePreflight.exe not found");
            return;
        }

        // Fire-and-forget on a thread-pool thread — spawn happens inside
        // the lock, so a concurrent RunRequest won't race the spawn. Any
        // exception during pre-warm is logged; the first real request will
        // retry.
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                lock (_gate)
                {
                    EnsureWorkerLocked(exe);
                }
            }
            catch (Exception ex)
            {
                AsioDiagnosticLog.Line($"[WarmPool] pre-warm failed: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Resolve the path to <c>ExclusivePreflight.exe</c>: the output folder,
    /// or the dev-tree sibling bin folder.
    /// </summary>
    public static string? LocateExe()
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string sameDir = Path.Combine(baseDir, "ExclusivePreflight.exe");
        if (File.Exists(sameDir)) return sameDir;
        // Four levels up from the base directory, then ExclusivePreflight/bin/<config>/<tfm>/. The
        // first match in directory enumeration order wins.
        string devCandidate = Path.GetFullPath(Path.Combine(
            baseDir, "..", "..", "..", "..",
            "ExclusivePreflight", "bin"));
        if (Directory.Exists(devCandidate))
        {
            foreach (var confDir in Directory.GetDirectories(devCandidate))
            {
                foreach (var tfmDir in Directory.GetDirectories(confDir))
                {
                    string c = Path.Combine(tfmDir, "ExclusivePreflight.exe");
                    if (File.Exists(c)) return c;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Signal the warm worker to exit cleanly (sends "EXIT" to stdin and
    /// waits briefly, killing it otherwise). Safe to call on app shutdown;
    /// no-op if no worker is running.
    /// </summary>
    public static void Shutdown()
    {
        lock (_gate)
        {
            if (_worker is null) return;
            try
            {
                // A worker that is already dead makes the write throw. The catch skips to
                // disposal, which kills the process if it is still running.
                _stdin?.WriteLine("EXIT");
                _stdin?.Flush();
                if (!_worker.WaitForExit(500))
                    _worker.Kill();
            }
            catch { }
            DisposeWorkerLocked();
        }
    }

    private static void EnsureWorkerLocked(string exePath)
    {
        // A live worker is reused whatever exePath is passed. The path only matters when spawning.
        if (_worker is not null && !_worker.HasExited)
            return;

        // Spawn fresh worker.
        if (_worker is not null && _worker.HasExited)
        {
            AsioDiagnosticLog.Line($"[WarmPool] previous worker has exited (code={_worker.ExitCode}) — respawning");
            DisposeWorkerLocked();
        }

        var sw = Stopwatch.StartNew();
        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            Arguments = "--warm",
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            // Redirected so worker errors land in the diagnostic log.
            // Draining is handled by the handler wired up below — a
            // redirected stream nobody reads can stall the child once the
            // pipe buffer fills.
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        var started = Process.Start(psi)
            ?? throw new InvalidOperationException("Failed to start warm preflight worker");

        // Drain stderr asynchronously into the diagnostic log so the blocking
        // read on stdout in RunRequest can't deadlock against an un-drained
        // stderr pipe.
        started.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null)
                AsioDiagnosticLog.Line($"[WarmPool worker] {e.Data}");
        };
        // Async reading of stderr has to start after Process.Start and after the handler is
        // attached, or early lines are missed.
        started.BeginErrorReadLine();

        _worker = started;
        _stdin = started.StandardInput;
        _stdout = started.StandardOutput;

        AsioDiagnosticLog.Line($"[WarmPool] worker spawned in {sw.Elapsed.TotalMilliseconds:F1}ms (pid={started.Id})");
    }

    private static void DisposeWorkerLocked()
    {
        try
        {
            // HasExited can throw on a disposed or invalid handle, so it is wrapped in a try as
            // well.
            if (_worker is not null && !_worker.HasExited)
                _worker.Kill();
        }
        catch { }

        // Dispose every IDisposable the worker owns: the stdin writer, the
        // stdout reader, and the Process with its OS handle.
        try { _stdin?.Dispose(); } catch { }
        try { _stdout?.Dispose(); } catch { }
        try { _worker?.Dispose(); } catch { }
        // Clearing all three fields makes the next EnsureWorkerLocked spawn a new worker.
        _stdin  = null;
        _stdout = null;
        _worker = null;
    }
}
