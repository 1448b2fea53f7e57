using System.Windows;

namespace GuitarVideoBuilder2.Configuration;

/// <summary>UI theme preference persisted in settings.</summary>
public enum ThemeKind
{
    /// <summary>Follow the Windows shell-UI light/dark mode.</summary>
    System = 0,
    /// <summary>Always light, regardless of OS.</summary>
    Light = 1,
    /// <summary>Always dark, regardless of OS.</summary>
    Dark = 2,
}
