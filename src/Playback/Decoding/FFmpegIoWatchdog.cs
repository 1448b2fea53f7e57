using System;
using System.Runtime.InteropServices;
using System.Threading;
using FFmpeg.AutoGen;

namespace GuitarVideoBuilder2.Playback.Decoding;

/// <summary>
/// Per-stage I/O deadline for the FFmpeg decode path: the interrupt callback polls a
/// <see cref="Environment.TickCount64"/> deadline and an abort flag. The flag lets
/// <see cref="SignalAbort"/> interrupt a stalled <c>http</c>/<c>https</c> operation.
/// The callback delegate is rooted for the watchdog's lifetime so the native thunk
/// never dangles.
/// </summary>
internal sealed class FFmpegIoWatchdog
{
    /// <summary>
    /// Open timeout: TCP connect, TLS handshake and initial fetch.
    /// </summary>
    public const int OpenTimeoutMs = 20_000;

    /// <summary>Deadline re-armed for each AVFormat seek.</summary>
    public const int SeekTimeoutMs = 10_000;

    /// <summary>Deadline re-armed for each packet read.</summary>
    public const int ReadTimeoutMs = 15_000;

    /// <summary>
    /// 0 means disarmed; written and read only through Interlocked, because the callback runs on
    /// FFmpeg's thread.
    /// </summary>
    private long _deadlineTick;
    private volatile bool _abort;
    private readonly AVIOInterruptCB_callback _callback;

    /// <summary>Builds the watchdog and pins its native callback thunk.</summary>
    public unsafe FFmpegIoWatchdog()
    {
        // Keeping the delegate in a field stops the GC from collecting it while native code still
        // holds its function pointer.
        _callback = OnInterrupt;
    }

    /// <summary>
    /// Native interrupt callback: aborts when <see cref="SignalAbort"/> was invoked or
    /// the currently armed deadline has passed; otherwise lets the blocking call proceed.
    /// </summary>
    private unsafe int OnInterrupt(void* opaque)
    {
        // Abort wins over the deadline, so a signalled watchdog interrupts even while disarmed.
        if (_abort)
        {
            return 1;
        }
        long deadline = Interlocked.Read(ref _deadlineTick);
        // Returning 1 tells FFmpeg to abandon the blocking call; a zero deadline never times out.
        return deadline != 0 && Environment.TickCount64 > deadline ? 1 : 0;
    }

    /// <summary>
    /// Installs this watchdog's interrupt callback on the given format context.
    /// </summary>
    public unsafe void Install(AVFormatContext* fmt)
    {
        // The context stores only the raw pointer, so this watchdog must outlive every use of fmt.
        fmt->interrupt_callback = new AVIOInterruptCB
        {
            callback = new AVIOInterruptCB_callback_func { Pointer = Marshal.GetFunctionPointerForDelegate(_callback) },
            opaque = null,
        };
    }

    /// <summary>Re-arms the deadline window before a blocking stage.</summary>
    public void ArmDeadline(int timeoutMs)
    {
        // Absolute tick: arming at tick 100_000 with 15_000 makes the deadline 115_000.
        Interlocked.Exchange(ref _deadlineTick, Environment.TickCount64 + timeoutMs);
    }

    /// <summary>Disarms the deadline between stages.</summary>
    public void DisarmDeadline()
    {
        Interlocked.Exchange(ref _deadlineTick, 0);
    }

    /// <summary>
    /// Requests cooperative cancellation. The flag is polled by the interrupt callback.
    /// </summary>
    public void SignalAbort()
    {
        _abort = true;
    }

    /// <summary>Re-arms the watchdog for a fresh decode session.</summary>
    public void ClearAbort()
    {
        // Abort stays set until this is called, so every later stage is interrupted at once until
        // then.
        _abort = false;
    }
}
