namespace GuitarVideoBuilder2.Configuration;

/// <summary>How the ASIO player drives the hardware: source PCM handed to the driver
/// at its native rate (driver does the SRC, and its own stream clock), or resampled
/// here to the driver's rate (player clocks to the driver's callback cadence).</summary>
public enum AsioPlaybackMode
{
    /// <summary>
    /// Native leaves the sample rate conversion and the stream clock to the driver.
    /// </summary>
    Native = 0,
    Resample = 1,
}
