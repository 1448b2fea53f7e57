/*
 * Sets up the application at startup by registering three handlers that log unhandled exceptions
 * from the dispatcher, the AppDomain and unobserved tasks, then loading settings and applying the
 * theme and saved language. It then checks for the bundled FFmpeg libraries before normal startup
 * continues. The loaded settings live in a static property that the rest of the app reads.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using GuitarVideoBuilder2.Configuration;
using GuitarVideoBuilder2.Localization;
using GuitarVideoBuilder2.Playback.Decoding;
using GuitarVideoBuilder2.Playback.Output;
using GuitarVideoBuilder2.Theming;
using AppLocalization = GuitarVideoBuilder2.Localization.LocalizationService;

namespace GuitarVideoBuilder2;

public partial class App : Application
{
    /// <summary>
    /// Starts as a default instance so it is never null before OnStartup replaces it with the
    /// loaded settings.
    /// </summary>
    public static AppSettings Settings { get; private set; } = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        // Unhandled exception handlers — always-on diagnostic logging.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // Settings must load before the theme and language lines, which read them, and the
        // language must be set before the FFmpeg error shows localized text.
        Settings = AppSettings.Load();
        ThemeMode = ThemeMapper.ToThemeMode(Settings.Theme);
        ApplySavedLanguage();

        // FFmpeg DLLs are bundled beside the EXE; surface a clear error and exit when missing.
        if (!FFmpegInitializer.HasBundledLibraries())
        {
            AsioDiagnosticLog.Line("[DiagBoot] FFmpeg DLLs missing from EXE folder — showing error and exiting");
            MessageBox.Show(
                AppLocalization.L("Error_FFmpegMissing"),
                AppLocalization.L("Error_OpenFileTitle"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Exits the process at once, so base.OnStartup never runs and no window opens.
            Environment.Exit(1);
        }

        base.OnStartup(e);
    }

    /// <summary>
    /// A stale or corrupted <c>settings.json</c> may carry an unsupported culture identifier;
    /// fall back to the default culture rather than crashing startup.
    /// </summary>
    private static void ApplySavedLanguage()
    {
        try
        {
            var savedCulture = CultureInfo.GetCultureInfo(Settings.Language);
            AppLocalization.Instance.SetCulture(savedCulture);
        }
        catch (Exception ex) when (ex is CultureNotFoundException or NotSupportedException)
        {
            AsioDiagnosticLog.Line($"[DiagBoot] Unsupported saved language '{Settings.Language}' — falling back to default");
            // Only the stored setting is reset here; the localization culture is not changed by
            // this catch.
            Settings.Language = "ja-JP";
        }
    }

    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        AsioDiagnosticLog.Line("[EX] DispatcherUnhandledException: " + DescribeException(e.Exception));
    }

    private static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception; the cast then yields null, which logs as
        // "<null>".
        AsioDiagnosticLog.Line($"[EX] AppDomain.UnhandledException terminating={e.IsTerminating}: {DescribeException(e.ExceptionObject as Exception)}");
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        AsioDiagnosticLog.Line("[EX] UnobservedTaskException: " + DescribeException(e.Exception));
    }

    private static string DescribeException(Exception? ex)
    {
        if (ex == null) return "<null>";
        var msg = $"{ex.GetType().FullName}: {ex.Message}\r\n{ex.StackTrace}";
        // Recurses through each inner exception, so one wrapped exception gives two blocks joined
        // by "-- InnerException:".
        if (ex.InnerException is { } inner)
            msg += "\r\n-- InnerException: " + DescribeException(inner);
        return msg;
    }
}
