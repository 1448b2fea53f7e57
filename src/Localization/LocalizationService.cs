using System.Globalization;
using System.Windows;

namespace GuitarVideoBuilder2.Localization;

/// <summary>
/// Holds the UI strings of one language as a merged dictionary of the application's resources, so
/// every DynamicResource and SetResourceReference follows a language switch without being set
/// again; <see cref="L"/> serves the same dictionary to code that formats its texts.
/// </summary>
public sealed class LocalizationService
{
    /// <summary>
    /// ja-JP is the program's default: App keeps it when the saved culture is unsupported.
    /// </summary>
    private const string DefaultCultureName = "ja-JP";

    /// <summary>
    /// Cultures with a Strings.&lt;name&gt;.xaml dictionary in this folder.
    /// </summary>
    private static readonly string[] SupportedCultureNames = { DefaultCultureName, "en-US" };

    /// <summary>
    /// Created on first use, which is App.OnStartup (ApplySavedLanguage), so Application.Current
    /// already exists and the ja-JP strings are in place before any SetCulture, for the
    /// FFmpeg-missing message and for the main window.
    /// </summary>
    public static LocalizationService Instance { get; } = new();

    private ResourceDictionary _strings;

    public CultureInfo CurrentCulture { get; private set; } = CultureInfo.GetCultureInfo(DefaultCultureName);

    private LocalizationService()
    {
        _strings = LoadStrings(CurrentCulture);
        Application.Current.Resources.MergedDictionaries.Add(_strings);
    }

    /// <summary>
    /// A missing key returns the key itself, so an untranslated text shows up in the UI instead of
    /// throwing from a click handler.
    /// </summary>
    public static string L(string key) => Instance._strings[key] as string ?? key;

    /// <summary>
    /// Throws <see cref="NotSupportedException"/> for a culture without a dictionary and leaves the
    /// current language in place; App catches it and falls back to ja-JP.
    /// </summary>
    public void SetCulture(CultureInfo culture)
    {
        var strings = LoadStrings(culture);
        // Only this service's dictionary is swapped; the theme's merged dictionaries stay.
        var merged = Application.Current.Resources.MergedDictionaries;
        merged.Remove(_strings);
        merged.Add(strings);
        _strings = strings;
        CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    private static ResourceDictionary LoadStrings(CultureInfo culture)
    {
        if (!SupportedCultureNames.Contains(culture.Name))
        {
            throw new NotSupportedException($"No UI strings for culture '{culture.Name}'.");
        }

        // The XAML files are compiled as Page resources of this assembly.
        return new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Localization/Strings.{culture.Name}.xaml")
        };
    }
}
