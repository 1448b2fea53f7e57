using System.IO;
using System.Text.Json;
using GuitarVideoBuilder2.Playback.Output;

namespace GuitarVideoBuilder2.Configuration;

/// <summary>
/// User preferences, kept as JSON in settings.json inside <see cref="AppDataDirectory"/>. Every
/// default is the one the reading code already assumes, so a missing file behaves like a fresh
/// install.
/// </summary>
public sealed class AppSettings
{
    private const string SettingsFileName = "settings.json";
    private const string DiagnosticLogFileName = "diagnostic.log";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The program's own folder under the user's roaming application data; the Settings menu opens
    /// it, and the diagnostic log lives beside the settings file there.
    /// </summary>
    public static string AppDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GuitarVideoBuilder2");

    /// <summary>The file AsioDiagnosticLog writes; kept with the settings so users find both together.</summary>
    public static string DiagnosticLogPath { get; } = Path.Combine(AppDataDirectory, DiagnosticLogFileName);

    private static string SettingsPath => Path.Combine(AppDataDirectory, SettingsFileName);

    public ThemeKind Theme { get; set; } = ThemeKind.System;

    /// <summary>Culture name; ja-JP is App's own fallback, so it is also the default.</summary>
    public string Language { get; set; } = "ja-JP";

    /// <summary>Null until the user picks an output; the program then starts on the shared default device.</summary>
    public SavedOutputSelection? Output { get; set; }

    /// <summary>Arrow-key step of both transports, in milliseconds.</summary>
    public int StepMs { get; set; } = 100;

    public string? AudioEditorPath { get; set; }

    // Window geometry is used only when all four are set (MainWindow.RestoreWindowGeometry).
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }

    public double Volume { get; set; } = VolumeRange.Max;

    /// <summary>Mirrors WarmPreflightPool.Enabled, which pre-warms by default.</summary>
    public bool UseWarmPreflightPool { get; set; } = true;

    public AsioPlaybackMode AsioPlaybackMode { get; set; } = AsioPlaybackMode.Native;

    public int AsioResampleOutputSampleRate { get; set; } = 48000;

    public int AsioPostResetDacMarginMs { get; set; } = AsioAudioSink.DefaultDacMarginMs;

    /// <summary>
    /// A missing, unreadable or corrupt file gives the defaults: a bad settings file must never
    /// keep the program from starting.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new AppSettings();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AsioDiagnosticLog.Line($"[Settings] load failed, using defaults: {ex.Message}");
        }

        return new AppSettings();
    }

    /// <summary>
    /// Writes every property. Called from UI handlers and on close, so a failed write is logged
    /// rather than thrown.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppDataDirectory);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AsioDiagnosticLog.Line($"[Settings] save failed: {ex.Message}");
        }
    }
}
