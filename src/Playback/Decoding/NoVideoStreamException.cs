using System;

namespace GuitarVideoBuilder2.Playback.Decoding;

/// <summary>
/// Distinguishes "file opened cleanly but holds no video stream" (for example an
/// audio-only mp4) from I/O, format, or decoder failures.
/// </summary>
internal sealed class NoVideoStreamException : Exception
{
    /// <summary>
    /// Only a message is taken, with no inner exception, since no lower-level failure lies behind
    /// it.
    /// </summary>
    public NoVideoStreamException(string message) : base(message)
    {
    }
}
