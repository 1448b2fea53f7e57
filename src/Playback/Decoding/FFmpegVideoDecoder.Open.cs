using FFmpeg.AutoGen;
using ID3D11Device = Vortice.Direct3D11.ID3D11Device;
namespace GuitarVideoBuilder2.Playback.Decoding;
// SKELETON
public sealed unsafe partial class FFmpegVideoDecoder
{
    private FFmpegVideoDecoder(string path, ID3D11Device? sharedDevice) => throw new NotImplementedException();
    private AVFrame* TransferIfHw(AVFrame* frame) => throw new NotImplementedException();
}
