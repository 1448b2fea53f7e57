using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace GuitarVideoBuilder2.Playback.Output;

/// <summary>
/// The exclusive-mode format test. ExclusivePreflight compiles this same file, so the worker and
/// the program's in-process fallback answer alike, with one line: <see cref="Accepted"/>, or
/// <see cref="Refused"/> followed by the reason. The program asks the worker first because a
/// driver can hang or crash inside this call.
/// </summary>
internal static class ExclusiveFormatCheck
{
    public const string Accepted = "OK";
    public const string Refused = "REFUSED";

    /// <summary>
    /// The integer depths WasapiOut falls back to in exclusive mode when the device refuses the
    /// float feed. It converts to them at the same rate, so the file still plays unresampled.
    /// </summary>
    private static readonly int[] FallbackBits = { 24, 16 };

    /// <summary>A null or empty id means the default render endpoint, as in the Output menu.</summary>
    public static MMDevice OpenEndpoint(MMDeviceEnumerator enumerator, string? deviceId) =>
        string.IsNullOrEmpty(deviceId)
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
            : enumerator.GetDevice(deviceId);

    /// <summary>
    /// Accepted when the endpoint takes the rate and channel count in exclusive mode at
    /// <paramref name="bitsPerSample"/> (float at 32 bits, as NAudio's WaveFormatExtensible
    /// builds it) or at a fallback depth. Any failure, a missing endpoint included, refuses.
    /// </summary>
    public static string Answer(int sampleRate, int channels, int bitsPerSample, string? deviceId)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = OpenEndpoint(enumerator, deviceId);
            using var client = device.AudioClient;
            foreach (int bits in FallbackBits.Prepend(bitsPerSample))
            {
                if (client.IsFormatSupported(AudioClientShareMode.Exclusive, new WaveFormatExtensible(sampleRate, bits, channels)))
                    return Accepted;
            }
            return $"{Refused} {sampleRate} Hz / {channels} ch not supported";
        }
        catch (Exception ex)
        {
            // The answer travels as a single line over the worker's stdout.
            return $"{Refused} {ex.GetType().Name}: {ex.Message.ReplaceLineEndings(" ")}";
        }
    }
}
