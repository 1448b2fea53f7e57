/*
 * Holds the volume bounds, 0 to 1, and the small and large step sizes.
 */
namespace GuitarVideoBuilder2.Playback.Output;

public static class VolumeRange
{
    public const double Min = 0.0;
    public const double Max = 1.0;
    public const double Step = 0.05;
    public const double StepLarge = 0.1;
}
