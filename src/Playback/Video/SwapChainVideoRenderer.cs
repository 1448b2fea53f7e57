// Stand-in for the D3D11 swap-chain renderer, which is not rebuilt. Its constructor always
// throws, so MainWindow falls back to WriteableBitmapVideoRenderer as it already does when the
// swap chain cannot start.
using System.Windows.Media;
using System.Windows.Threading;
using Vortice.Direct3D11;

namespace GuitarVideoBuilder2.Playback.Video;

/// <summary>
/// Stand-in for the D3D11 swap-chain renderer, which is not rebuilt. It exists so MainWindow's
/// "swap chain first, bitmap as fallback" construction compiles unchanged; no instance is ever
/// made, so the members below are never reached.
/// </summary>
public sealed class SwapChainVideoRenderer : IVideoSink
{
    public SwapChainVideoRenderer(Dispatcher dispatcher) =>
        throw new NotSupportedException(
            "The D3D11 swap-chain video renderer is not part of this build; video is shown through the WriteableBitmap renderer.");

    // Empty accessors: the events are never raised, and field-like events would warn (CS0067).
    public event EventHandler<ImageSource>? BitmapChanged { add { } remove { } }

    public event EventHandler<Exception>? ErrorOccurred { add { } remove { } }

    public ID3D11Device? HardwareDecodeDevice => null;

    public void Initialize(IVideoSource source, MediaClock clock) => throw new NotSupportedException();
    public void Start() => throw new NotSupportedException();
    public void Pause() => throw new NotSupportedException();
    public void Stop() => throw new NotSupportedException();
    public void BeginSeek() => throw new NotSupportedException();
    public void EndSeek() => throw new NotSupportedException();
    public void RenderCurrentFrame() => throw new NotSupportedException();
    public void Dispose() { }
}
