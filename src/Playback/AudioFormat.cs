namespace GuitarVideoBuilder2.Playback;

/// <summary>
/// Interleaved PCM layout that a source delivers and a sink opens. The Source* members keep the
/// file's own rate and depth, which the output format may differ from after resampling, so the
/// status bar and the ASIO device negotiation can still show what the file really is.
/// </summary>
/// <param name="SourceSampleRate">The file's own rate; 0 when unknown, then SampleRate stands for it.</param>
/// <param name="SourceBitsPerSample">The file's own bit depth; 0 when unknown.</param>
/// <param name="SourceIsFloat">True when the file's own samples are floating point.</param>
public sealed record AudioFormat(
    int SampleRate,
    int Channels,
    SampleType SampleType,
    int SourceSampleRate = 0,
    int SourceBitsPerSample = 0,
    bool SourceIsFloat = false)
{
    /// <summary>Width of one output sample; Float32 and Int32 both take 32 bits.</summary>
    public int BitsPerSample => SampleType switch
    {
        SampleType.Int16 => 16,
        SampleType.Int24 => 24,
        _ => 32,
    };

    /// <summary>Bytes of one frame (one sample of every channel); Read and Seek keep to it.</summary>
    public int BlockAlign => Channels * BitsPerSample / 8;

    public int BytesPerSecond => SampleRate * BlockAlign;
}
