namespace GuitarVideoBuilder2.Playback.Decoding;
// SKELETON
public sealed partial class FFmpegAudioDecoder
{
    private void Open(string path, Func<int, int>? rateResolver, int? requiredChannels) => throw new NotImplementedException();
}
