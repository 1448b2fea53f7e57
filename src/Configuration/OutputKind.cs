using GuitarVideoBuilder2.Playback;
using GuitarVideoBuilder2.Playback.Output;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GuitarVideoBuilder2.Configuration;

/// <summary>Player output pipeline; only one mode runs at a time.</summary>
public enum OutputKind
{
    /// <summary>
    /// The numeric values are what gets stored in settings, so renumbering would change which mode
    /// a saved file selects.
    /// </summary>
    WasapiShared = 0,
    WasapiExclusive = 1,
    Asio = 2,
}
