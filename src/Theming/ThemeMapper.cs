using System;
using System.Windows;
using GuitarVideoBuilder2.Configuration;

namespace GuitarVideoBuilder2.Theming;

/// <summary>
/// Pure mapping from the user-facing <see cref="ThemeKind"/> preference to the
/// <see cref="ThemeMode"/> WPF consumes. Kept separate so the mapping can be tested
/// without a running <see cref="System.Windows.Application"/>.
/// </summary>
public static class ThemeMapper
{
    /// <summary>
    /// Throws for any value outside the three named kinds, so adding a new ThemeKind member fails
    /// loudly here until it gets a mapping.
    /// </summary>
    public static ThemeMode ToThemeMode(ThemeKind kind) => kind switch
    {
        ThemeKind.System => ThemeMode.System,
        ThemeKind.Light => ThemeMode.Light,
        ThemeKind.Dark => ThemeMode.Dark,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };
}
