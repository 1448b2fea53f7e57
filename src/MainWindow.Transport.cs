/*
 * Manages the player host's lifetime and the events it raises, the switch to shared WASAPI before
 * external tools run, and saving and restoring window geometry. Player events are marshalled to
 * the UI thread with Dispatcher.BeginInvoke, then routed to Tab 2 preview handlers or Tab 1
 * handlers by the selected tab. CreatePlayerHost and DisposePlayerHost must be paired: each host
 * gets three event subscriptions, which disposal removes before the host is disposed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using GuitarVideoBuilder2.Configuration;
using GuitarVideoBuilder2.Playback.Output;

namespace GuitarVideoBuilder2;

public partial class MainWindow
{
    /// <summary>
    /// MemberNotNull tells the compiler that _playerHost is assigned after this call, which
    /// satisfies nullable analysis for the constructor.
    /// </summary>
    [MemberNotNull(nameof(_playerHost))]
    private void CreatePlayerHost(Playback.IAudioSink sink)
    {
        _playerHost = new Playback.PlayerHost(sink, _videoRenderer);
        // Every rebuilt host, after an output switch or a fallback, starts at the saved volume.
        _playerHost.Player.Volume = App.Settings.Volume;
        _playerHost.Player.StateChanged += OnPlayerStateChanged;
        _playerHost.Player.MediaEnded += OnPlayerMediaEnded;
        _playerHost.Player.ErrorOccurred += OnPlayerError;
    }

    private void DisposePlayerHost()
    {
        // Unsubscribing before disposal keeps a replaced host from reaching this window's
        // handlers.
        _playerHost.Player.StateChanged -= OnPlayerStateChanged;
        _playerHost.Player.MediaEnded -= OnPlayerMediaEnded;
        _playerHost.Player.ErrorOccurred -= OnPlayerError;
        _playerHost.Dispose();
    }

    /// <summary>
    /// Switches to the shared WASAPI system-default output so an external
    /// tool can use the audio device alongside this app.
    /// Returns true when a switch happened.
    /// </summary>
    private async Task<bool> SwitchToWasapiSharedForExternalToolAsync()
    {
        // A missing item or a tag that is not an OutputSelection yields null, which counts as not
        // shared, so the switch goes ahead.
        var current = _currentOutputItem?.Tag as OutputSelection;
        if (current?.Kind == OutputKind.WasapiShared)
        {
            return false;
        }

        // Close failures are ignored because the host is discarded anyway.
        try { await _playerHost.CloseAsync(); } catch { }
        DisposePlayerHost();

        // Always leaves a valid host behind: shared / system-default exists
        // unconditionally.
        var shared = FindDefaultSharedItem();
        // The host is rebuilt on the default shared sink, but no media is reopened here.
        CreatePlayerHost(((OutputSelection)shared.Tag).CreateSink());
        // This is set before the check marks change, so the Checked event for this item sees it as
        // already current and is ignored, and the old item's Unchecked handler no longer re-checks
        // it.
        _currentOutputItem = shared;
        SetCheckedAcrossOutputMenus(shared);
        UpdateOutputDisplay();
        // True tells callers to show the switch notice panel.
        return true;
    }

    private void OnVideoBitmapChanged(object? sender, System.Windows.Media.ImageSource? bitmap)
    {
        // Raised only when the renderer has no host element; the new frame source is assigned on
        // the UI thread.
        Dispatcher.BeginInvoke(() => { videoImage.Source = bitmap; });
    }

    private void OnPlayerStateChanged(object? sender, Playback.PlaybackState state)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // The Tab 2 buttons also depend on _previewOpen, while the Tab 1 buttons depend only
            // on the state.
            if (tabMain.SelectedIndex == TabSyncIndex)
            {
                UpdateActivePreviewButtons(state);
            }
            else
            {
                UpdatePlaybackButtons(state);
            }
            UpdateOutputDisplay(); // Keep the output status fresh across state changes.
            // The system and display stay awake only while something plays.
            if (state == Playback.PlaybackState.Playing)
            {
                Playback.IdleSuppressor.Suppress();
            }
            else
            {
                Playback.IdleSuppressor.Release();
            }
        });
    }

    // ===== Player events =====

    private void OnPlayerMediaEnded(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (tabMain.SelectedIndex == TabSyncIndex)
            {
                // Tab 2 rewinds to the start of the segment; Tab 1 only resets the slider and the
                // time text.
                HandlePreviewMediaEnded();
            }
            else
            {
                ResetSeekUi();
                UpdateTimeDisplay();
            }
        });
    }

    private void OnPlayerError(object? sender, Exception ex)
    {
        // The error text goes to the status line of whichever tab is selected when it runs.
        Dispatcher.BeginInvoke(() => ReportPlaybackError(ex));
    }

    // ===== Window close =====

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Geometry is captured first, while the window still has its final bounds and state.
        SaveWindowGeometry();
        _uiTimer.Stop();
        _videoRenderer.BitmapChanged -= OnVideoBitmapChanged;
        // The UI timer is stopped earlier so that no tick reaches the disposed host.
        DisposePlayerHost();
        WarmPreflightPool.Shutdown();
        // Saved last, so the geometry written above is persisted.
        App.Settings.Save();
    }

    /// <summary>
    /// Last closed geometry; falls back to MainWindow.xaml design size when never saved.
    /// </summary>
    private void RestoreWindowGeometry()
    {
        if (App.Settings.WindowLeft is { } left
            && App.Settings.WindowTop is { } top
            && App.Settings.WindowWidth is { } width
            && App.Settings.WindowHeight is { } height)
        {
            // The virtual screen spans all monitors, so its left and top may be negative.
            double screenLeft = SystemParameters.VirtualScreenLeft;
            double screenTop = SystemParameters.VirtualScreenTop;
            double screenRight = screenLeft + SystemParameters.VirtualScreenWidth;
            double screenBottom = screenTop + SystemParameters.VirtualScreenHeight;
            const double minVisible = 100; // Must leave a reasonable amount overlapping the virtual desktop.
            // Example: a virtual screen from 0 to 1920 and a saved left of 1850 with width 800
            // give 1920 - 1850 = 70, which is under 100, so the saved bounds are rejected and the
            // XAML position is kept.
            bool visibleOnAScreen =
                left + width - screenLeft >= minVisible &&
                screenRight - left >= minVisible &&
                top + height - screenTop >= minVisible &&
                screenBottom - top >= minVisible;

            if (visibleOnAScreen)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = left;
                Top = top;
                Width = width;
                Height = height;
            }
        }

        // Maximized is applied even when the bounds were rejected; the restored size then comes
        // from the XAML design size.
        if (App.Settings.WindowMaximized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void SaveWindowGeometry()
    {
        // When maximized, RestoreBounds gives the normal-state rectangle, so the maximized size is
        // never stored as the window size.
        var bounds = WindowState == WindowState.Maximized ? RestoreBounds : new Rect(Left, Top, Width, Height);
        // Rejects Rect.Empty, whose position is infinite and whose size is negative infinity, as
        // well as any non-finite position or zero size.
        if (double.IsFinite(bounds.Left) && double.IsFinite(bounds.Top) && bounds.Width > 0 && bounds.Height > 0)
        {
            App.Settings.WindowLeft = bounds.Left;
            App.Settings.WindowTop = bounds.Top;
            App.Settings.WindowWidth = bounds.Width;
            App.Settings.WindowHeight = bounds.Height;
        }
        App.Settings.WindowMaximized = WindowState == WindowState.Maximized;
    }
}
