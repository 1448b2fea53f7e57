namespace GuitarVideoBuilder2.Playback.Output;

/// <summary>
/// Process-global state shared by the audition sinks for concerns that
/// outlive any one sink or driver instance.
/// </summary>
internal static class SinkTransitionState
{
    /// <summary>
    /// Non-zero after a WASAPI output has been disposed and before the next
    /// ASIO driver access has cleared it. Written with
    /// <see cref="Interlocked.Exchange(ref int, int)"/>.
    /// </summary>
    private static int _wasapiRcwsPendingRelease;

    /// <summary>True if a WASAPI output was disposed since the flag was last
    /// cleared. Set by <see cref="MarkWasapiDisposed"/>, cleared by
    /// <see cref="ClearWasapiFlag"/>.</summary>
    public static bool WasapiRcwsPendingRelease => _wasapiRcwsPendingRelease != 0;

    /// <summary>Atomically sets <see cref="WasapiRcwsPendingRelease"/> to
    /// <c>1</c>. Call when a WASAPI output is disposed.</summary>
    public static void MarkWasapiDisposed() =>
        Interlocked.Exchange(ref _wasapiRcwsPendingRelease, 1);

    /// <summary>Atomically resets <see cref="WasapiRcwsPendingRelease"/> to
    /// <c>0</c>. Call at the top of an ASIO driver-touching frame after
    /// reading <see cref="WasapiRcwsPendingRelease"/>, so the flag is
    /// consumed once.</summary>
    public static void ClearWasapiFlag() =>
        Interlocked.Exchange(ref _wasapiRcwsPendingRelease, 0);
}
