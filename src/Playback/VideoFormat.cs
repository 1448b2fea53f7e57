using FFmpeg.AutoGen;

namespace GuitarVideoBuilder2.Playback;

/// <summary>
/// Describes a video stream's pixel format, dimensions, frame rate, sample aspect ratio
/// and rotation.
/// </summary>
public readonly record struct VideoFormat
{
    /// <summary>Fallback frame interval (≈30 fps) for sources that report no frame rate.</summary>
    public static readonly TimeSpan DefaultFrameInterval = TimeSpan.FromMilliseconds(33);

    /// <summary>
    /// Parameter names match the properties so the type reads like a positional record. The
    /// defaults describe square pixels, no rotation, and an unknown codec and container.
    /// </summary>
    public VideoFormat(
        int Width,
        int Height,
        AVPixelFormat PixelFormat,
        double AvgFrameRate,
        string CodecName = "",
        int SarNum = 1,
        int SarDen = 1,
        string? SourceContainerName = null,
        int Rotation = 0)
    {
        this.Width    = Width;
        this.Height   = Height;
        this.PixelFormat = PixelFormat;
        this.AvgFrameRate     = AvgFrameRate;
        this.CodecName = CodecName;
        this.SarNum   = SarNum;
        this.SarDen   = SarDen;
        this.SourceContainerName = SourceContainerName;
        this.Rotation = Rotation;
    }

    public int Width { get; init; }

    public int Height { get; init; }

    public AVPixelFormat PixelFormat { get; init; }

    public double AvgFrameRate { get; init; }

    /// <summary>
    /// Returns Zero, not DefaultFrameInterval, when the rate is zero or negative. Example: 25 fps
    /// gives 40 ms.
    /// </summary>
    public TimeSpan FrameInterval =>
        AvgFrameRate > 0 ? TimeSpan.FromSeconds(1.0 / AvgFrameRate) : TimeSpan.Zero;

    /// <summary>Width after the SAR non-square-pixel correction; <see cref="Width"/> when SAR is 1:1.</summary>
    private int SarAppliedWidth =>
        Width <= 0 || SarNum <= 0 || SarDen <= 0
            ? Width
            : (int)Math.Round(Width * (double)SarNum / SarDen);

    /// <summary>
    /// Display width after SAR correction, swapped with <see cref="Height"/>
    /// when the stream carries a 90°/270° rotation.
    /// </summary>
    public int DisplayWidth => Rotation is 90 or 270 ? Height : SarAppliedWidth;

    /// <summary>
    /// Example: 720x576 with SAR 16:15 gives a corrected width of round(720*16/15) = 768; rotated
    /// 90°, the display size is 576x768. SAR is applied to the stored width before the swap.
    /// </summary>
    public int DisplayHeight => Rotation is 90 or 270 ? SarAppliedWidth : Height;

    /// <summary>
    /// Codec name of the source stream, or empty if unknown.
    /// </summary>
    public string CodecName { get; init; }

    /// <summary>
    /// Sample aspect ratio of the source as numerator and denominator.
    /// Square-pixel sources store 1:1. Negative or zero values mean "unknown" and are
    /// treated as square pixels.
    /// </summary>
    public int SarNum { get; init; }

    /// <summary>
    /// Both SAR parts must be positive before the division, so a zero denominator falls back to
    /// Width.
    /// </summary>
    public int SarDen { get; init; }

    /// <summary>
    /// Short name of the source container format, or <c>null</c> when unknown.
    /// </summary>
    public string? SourceContainerName { get; init; }

    /// <summary>
    /// Rotation of the decoded frames, in degrees (0 = none). A rotation of 90° or 270°
    /// swaps <see cref="DisplayWidth"/> and <see cref="DisplayHeight"/>.
    /// </summary>
    public int Rotation { get; init; }
}
