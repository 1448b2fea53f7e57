using System;
using System.Runtime.InteropServices;

namespace GuitarVideoBuilder2.Playback;

// Keeps the system and the display awake while suppressed, and hands control back to the
// normal idle timeouts on release.
internal static class IdleSuppressor
{
    /// <summary>
    /// Values are passed unchanged to SetThreadExecutionState, so they must match its flag bits.
    /// </summary>
    [Flags]
    private enum ExecutionState : uint
    {
        Continuous = 0x80000000,
        SystemRequired = 0x00000001,
        DisplayRequired = 0x00000002,
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);

    /// <summary>
    /// Unsynchronized; Suppress and Release are expected on a single thread.
    /// </summary>
    private static bool _suppressed;

    public static void Suppress()
    {
        // Repeated calls are no-ops, so a single Release undoes any number of Suppress calls.
        if (_suppressed)
            return;
        // Continuous makes the request persist until changed rather than only resetting the idle
        // timers once.
        SetThreadExecutionState(ExecutionState.Continuous | ExecutionState.SystemRequired | ExecutionState.DisplayRequired);
        _suppressed = true;
    }

    public static void Release()
    {
        if (!_suppressed)
            return;
        // Continuous alone clears the system and display requirements while leaving the state
        // persistent.
        SetThreadExecutionState(ExecutionState.Continuous);
        _suppressed = false;
    }
}
