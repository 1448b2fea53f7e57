using System.Windows.Media;
using System.Windows.Threading;
using Vortice.Direct3D11;
namespace GuitarVideoBuilder2.Playback.Video;
// SKELETON
public sealed class SwapChainVideoRenderer : IVideoSink
{
    public SwapChainVideoRenderer(Dispatcher dispatcher) => throw new NotImplementedException();
    public void Initialize(IVideoSource source, MediaClock clock) => throw new NotImplementedException();
    public void Start() => throw new NotImplementedException();
    public void Pause() => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
    public void BeginSeek() => throw new NotImplementedException();
    public void EndSeek() => throw new NotImplementedException();
    public void RenderCurrentFrame() => throw new NotImplementedException();
    public event EventHandler<ImageSource>? BitmapChanged;
    public ID3D11Device? HardwareDecodeDevice => null;
    public event EventHandler<Exception>? ErrorOccurred;
    public void Dispose() => throw new NotImplementedException();
}
