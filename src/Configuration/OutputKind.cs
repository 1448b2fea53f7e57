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

/// <summary>
/// The output choice as settings.json keeps it. Kind is stored as its number (see
/// <see cref="OutputKind"/>), so a file may carry an undefined value; readers check it.
/// </summary>
public sealed record SavedOutputSelection(OutputKind Kind, string? Id);

/// <summary>
/// One entry of the Output menus. Id is the ASIO driver name or the WASAPI endpoint id (null for
/// the default render endpoint); DisplayName is only the menu text.
/// </summary>
public sealed record OutputSelection(OutputKind Kind, string? Id, string DisplayName)
{
    /// <summary>
    /// Makes the sink of this kind. Throws when the driver or endpoint can't be opened; callers
    /// fall back to the shared default.
    /// </summary>
    public IAudioSink CreateSink() => Kind switch
    {
        OutputKind.Asio => new AsioAudioSink(Id!),
        OutputKind.WasapiShared => new WasapiSharedAudioSink(Id),
        OutputKind.WasapiExclusive => new WasapiExclusiveAudioSink(Id),
        _ => throw new ArgumentOutOfRangeException(nameof(Kind), Kind, null),
    };

    /// <summary>
    /// Kind and Id only: the display name is localized and changes with the language, while the
    /// menus are rebuilt and matched by identity.
    /// </summary>
    public bool SameIdentity(OutputSelection other) =>
        Kind == other.Kind && string.Equals(Id, other.Id, StringComparison.Ordinal);
}
