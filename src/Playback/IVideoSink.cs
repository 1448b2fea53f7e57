using System;
using System.Windows;
using System.Windows.Media;
using Vortice.Direct3D11;

namespace GuitarVideoBuilder2.Playback;

/// <summary>
/// Video output that paces frames against the MediaClock given to Initialize.
/// </summary>
public interface IVideoSink : IDisposable
{
    void Initialize(IVideoSource source, MediaClock clock);
    void Start();
    void Pause();
    void Stop();
    void BeginSeek();
    void EndSeek();
    void RenderCurrentFrame();
    /// <summary>
    /// Default does nothing, for sinks with no display surface.
    /// </summary>
    void ClearDisplay() { }

    /// <summary>
    /// The UI element the host adds to its video area. Null for a headless implementation.
    /// </summary>
    UIElement? HostElement => null;

    /// <summary>
    /// Raised when the displayed image object changes so the host can rebind to it.
    /// </summary>
    event EventHandler<ImageSource>? BitmapChanged;

    /// <summary>
    /// The D3D11 device hardware-decode frames must be created on, or null when hardware
    /// decoding is unavailable.
    /// </summary>
    ID3D11Device? HardwareDecodeDevice { get; }

    event EventHandler<Exception>? ErrorOccurred;
}
