/*
 * Checks that settings survive a save and load round trip, and that a settings file that cannot be
 * parsed falls back to the defaults. Both tests use AppSettings.AppDataDirectory, and the first
 * asserts that it lies under TestUserDataFolder.Root before anything is written there.
 */
using GuitarVideoBuilder2.Configuration;

namespace GuitarVideoBuilder2.Tests;

public class AppSettingsTests
{
    private static string SettingsPath => Path.Combine(AppSettings.AppDataDirectory, "settings.json");

    [Fact]
    public void SaveThenLoadKeepsEveryProperty()
    {
        // This guard runs before Save, so the test fails instead of writing settings.json outside
        // the test folder.
        Assert.StartsWith(TestUserDataFolder.Root, AppSettings.AppDataDirectory);
        // Each value checked against its default in the corrupt-file test differs from that
        // default here (Theme, Language, Output, WindowLeft, Volume, UseWarmPreflightPool). So a
        // property that Save or Load drops fails the comparison instead of passing by matching a
        // default.
        var saved = new AppSettings
        {
            Theme = ThemeKind.Dark,
            Language = "en-US",
            Output = new SavedOutputSelection(OutputKind.WasapiExclusive, "{0.0.0.00000000}.{abc}"),
            StepMs = 40,
            AudioEditorPath = @"C:\Tools\editor.exe",
            WindowLeft = -10.5,
            WindowTop = 20,
            WindowWidth = 1100,
            WindowHeight = 700,
            WindowMaximized = true,
            Volume = 0.35,
            UseWarmPreflightPool = false,
            AsioPlaybackMode = AsioPlaybackMode.Resample,
            AsioResampleOutputSampleRate = 96000,
            AsioPostResetDacMarginMs = 800,
        };

        saved.Save();
        var loaded = AppSettings.Load();

        // Reflection covers every public instance property, so a new one is compared without
        // editing the test. Assert.Equal then needs value equality from each property's type, for
        // example Output's.
        foreach (var property in typeof(AppSettings).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            Assert.Equal(property.GetValue(saved), property.GetValue(loaded));
        }
    }

    [Fact]
    public void CorruptFileLoadsTheDefaults()
    {
        Directory.CreateDirectory(AppSettings.AppDataDirectory);
        // The JSON breaks off after "Language":, so parsing fails partway through. The Theme value
        // 2 read before that point must not reach the result, as the Theme assertion checks.
        File.WriteAllText(SettingsPath, "{ \"Theme\": 2, \"Language\": ");

        var loaded = AppSettings.Load();

        Assert.Equal(ThemeKind.System, loaded.Theme);
        Assert.Equal("ja-JP", loaded.Language);
        Assert.Null(loaded.Output);
        Assert.Null(loaded.WindowLeft);
        Assert.Equal(1.0, loaded.Volume);
        Assert.True(loaded.UseWarmPreflightPool);
        Assert.Equal(AsioAudioSink.DefaultDacMarginMs, loaded.AsioPostResetDacMarginMs);
    }
}
