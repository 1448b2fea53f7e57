using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using GuitarVideoBuilder2.Configuration;
using GuitarVideoBuilder2.Localization;
using GuitarVideoBuilder2.Media;
using GuitarVideoBuilder2.Playback;
using GuitarVideoBuilder2.Playback.Output;
using GuitarVideoBuilder2.Playback.Video;
using Microsoft.Win32;

namespace GuitarVideoBuilder2;

public partial class MainWindow : Window
{
    // Output selection state. Menu checkboxes belong to one mutually exclusive
    // group, but every candidate stays present when the current backend fails.
    private MenuItem? _currentOutputItem;
    /// <summary>
    /// Starts true so the Checked events raised while the constructor builds the menus and checks
    /// the initial item are ignored. The constructor clears it only after
    /// SetCheckedAcrossOutputMenus.
    /// </summary>
    private bool _isSwitchingOutput = true;

    /// <summary>
    /// Ordered list used to build the open-dialog filter. The set below is built from the same
    /// entries for membership tests.
    /// </summary>
    private static readonly string[] SupportedVideoExtensionList =
    {
        ".mp4", ".mov", ".mts", ".m2ts", ".mxf", ".avi", ".insv", ".webm", ".mpg", ".mpeg", ".wmv"
    };
    /// <summary>
    /// Case-insensitive, so ".MP4" from Path.GetExtension matches ".mp4".
    /// </summary>
    private static readonly HashSet<string> SupportedVideoExtensions =
        new(SupportedVideoExtensionList, StringComparer.OrdinalIgnoreCase);

    // Number of leading keyframes sampled to estimate the interval.
    private const int KeyframeSampleCount = 3;

    // The seek sliders run from 0 to SeekSliderTicks, mapped onto the duration.
    // Held constant so the thumb's pixel mapping does not change as
    // duration changes.
    private const double SeekSliderTicks = 1000;
    private string? _videoPath;
    private bool _isLoadingVideo;
    private bool _isScrubbing;
    /// <summary>
    /// Set while code writes sliderSeek.Value, so SliderSeek_ValueChanged does not turn that write
    /// into a seek request.
    /// </summary>
    private bool _updatingSlider;
    // True only while a slider scrub temporarily paused playback; cleared as
    // soon as that scrub's seek commit resumes playback.
    private bool _resumePlayAfterScrub;

    // Monotonic counters so a stale async keyframe probe can't overwrite a
    // newer In/Out mark (or a reloaded file's mark).
    private int _inProbeSequence;
    /// <summary>
    /// Bumped on every Out request and on file load; a probe result is kept only if its captured
    /// value still equals this.
    /// </summary>
    private int _outProbeSequence;

    private TimeSpan? _inPoint;
    private TimeSpan? _outPoint;
    // True when the stored point is a detected keyframe (the probe succeeded),
    // false momentarily while still supplying the fallback raw value.
    private bool _inIsKeyframe;
    /// <summary>
    /// Only chooses the "keyframe" or raw display format in RefreshInOutTexts; the stored point is
    /// used either way.
    /// </summary>
    private bool _outIsKeyframe;

    private KfDisplayState _kfState = KfDisplayState.None;
    /// <summary>
    /// Keyframe times in seconds. The length follows _kfState: 3 for Interval3, 2 for Interval2,
    /// otherwise empty. RefreshKeyframeInfoText indexes by state, so the two must change together.
    /// </summary>
    private double[] _kfTimes = Array.Empty<double>();

    // Tab 2 (audio/video offset) pipeline state.
    // 一時ファイル名のプレフィックス。ユーザーが選択したオーディオファイルと名前が衝突しないよう識別しやすい文字列にしている。
    private const string SyncTempPrefix = "gvb2_sync_";
    /// <summary>
    /// Shared prefix of both the analysis encode args and OutputWavEncodeArgs, so the analysed and
    /// the exported audio get the same filter.
    /// </summary>
    private const string WavTrimArgs = "-af atrim=start=0";
    // codec を検出できなかった WAV 用のフォールバック (16 bit)。
    private const string Pcm16WavCodec = "pcm_s16le";
    /// <summary>
    /// Analysis copies are always 16-bit PCM, whatever codec the source WAV has.
    /// </summary>
    private const string AnalysisWavEncodeArgs = WavTrimArgs + " -acodec " + Pcm16WavCodec;
    private const string PcmCodecPrefix = "pcm_";
    // Codec of the selected WAV; null until detected.
    private string? _wavCodec;
    private const string VideoCopyArgs = "-c:v copy";
    // Timeout for the extract steps that copy streams.
    private const int ExtractTimeoutSeconds = 300;
    /// <summary>
    /// Appended to the source base name for both the extracted video and the WAV. ScanForMuxInputs
    /// rebuilds the video name from this same suffix.
    /// </summary>
    public const string ExtractedSyncSuffix = "_sync";

    // Synchronization-stage sources and alignment state (Tab 2). _extracted is null until Extract succeeds; _syncReady is false until Auto sync succeeds.
    private ExtractedSources? _extracted;
    private string? _wavPath;
    /// <summary>
    /// Offset found by Auto sync. The effective offset is always this plus _manualAdjustMs.
    /// </summary>
    private double _syncOffsetMs;
    private double _manualAdjustMs;
    private bool _syncReady;
    private bool _isSyncing;
    // True while Tab 2 plays the synchronized source preview (external WAV).
    // False disables preview playback even if _syncReady is stale.
    private bool _previewOpen;
    private bool _isScrubbingPreview;
    private bool _updatingPreviewSlider;
    private bool _resumePlayAfterPreviewScrub;
    private bool _updatingSyncAdjust;
    // True while a tab switch is reconfiguring playback.
    private bool _isSwitchingTab;
    private const string WavFileExtension = ".wav";
    /// <summary>
    /// Refresh period of the elapsed-seconds text on the Auto sync button.
    /// </summary>
    private const int SyncProgressIntervalMs = 200;
    private bool _previewStepSeekBusy;

    // Manual adjustment steps and range in ms: coarse by default, fine with Ctrl on the wheel.
    private const double SyncAdjustCoarseStepMs = 10;
    private const double SyncAdjustFineStepMs = 1;
    private const double SyncAdjustLargeStepMs = 100;
    /// <summary>
    /// The adjust slider spans -500..+500 ms. SetManualAdjustMs clamps to the slider's bounds, so
    /// buttons and the wheel cannot leave this range.
    /// </summary>
    private const double SyncAdjustRangeMs = 500;

    // Tab 3 (video + audio mux) state. Re-encode timeouts sized for long inputs.
    private const int MuxTimeoutSeconds = 900;
    /// <summary>
    /// Used for both extract and mux when the video must be re-encoded.
    /// </summary>
    private const int MuxReencodeTimeoutSeconds = 1800;
    private const string MuxOutputSuffix = "_final";
    private const string MkvFileExtension = ".mkv";
    private const string MovFileExtension = ".mov";
    private const string AudioCopyArgs = "-c:a copy";
    /// <summary>
    /// Appended with " -r &lt;fps&gt;" by BuildReencodeVideoArgsAsync.
    /// </summary>
    private const string VideoReencodeMkvArgs = "-c:v libx264 -preset veryfast -crf 20 -pix_fmt yuv420p";
    // Fallback when frame rate cannot be detected (rounded from common NTSC 29.97).
    private const double FallbackReencodeFps = 30.0;
    /// <summary>
    /// The Mux browse dialog also accepts .mkv, since extract writes .mkv when it re-encodes.
    /// </summary>
    private static readonly string[] MuxVideoExtensionList =
        SupportedVideoExtensionList.Concat(new[] { MkvFileExtension }).ToArray();
    // Culture names for menu handlers and SwitchLanguage checkmark sync.
    private const string CultureJa = "ja-JP";
    private const string CultureEn = "en-US";
    private const int TabCutIndex = 0;
    private const int TabSyncIndex = 1;
    private const int TabMuxIndex = 2;
    // Keep UI polling light; do not run heavy sync work on this timer.
    private const int UiPollIntervalMs = 50;
    // Playback host around the current output sink; recreated on every output switch.
    private PlayerHost _playerHost;
    private readonly IVideoSink _videoRenderer;
    private readonly DispatcherTimer _uiTimer;
    // Static link; not localized.
    private const string ReadMeUrl = "https://docs.example/software/guitar_video_builder_2_lite_readme.html";

    /// <summary>
    /// Paths of the extract outputs. Directory and BaseName let Tab 3 rebuild candidate names
    /// without reparsing.
    /// </summary>
    private sealed record ExtractedSources(string VideoPath, string WavPath, string Directory, string BaseName);

    private enum KfDisplayState
    {
        None,
        Analyzing,
        Interval3,
        Interval2,
        NotEnough,
        Failed
    }

    /// <summary>
    /// Order matters. The renderer must exist before CreatePlayerHost, which passes it to
    /// PlayerHost. The ASIO statics must be set before any sink is created. The output menus must
    /// be filled before ChooseInitialOutput, which resolves selections by searching the menu items.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        RestoreWindowGeometry();
        UpdateLanguageMenuChecks();
        UpdateAudioEditorPathMenuText();

        // Prefer the swap-chain renderer; fall back to the bitmap renderer when it cannot start.
        IVideoSink renderer;
        try
        {
            // A constructor exception here is caught below and never reaches the window.
            renderer = new SwapChainVideoRenderer(Dispatcher);
            AsioDiagnosticLog.Line("[MainWindow] video renderer: " + renderer.GetType().Name);
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line(
                $"[MainWindow] SwapChain renderer init failed ({ex.GetType().Name}: {ex.Message}); falling back to WriteableBitmap");
            renderer = new WriteableBitmapVideoRenderer(Dispatcher);
        }

        _videoRenderer = renderer;

        var hostElement = _videoRenderer.HostElement;
        // A null HostElement means frames arrive as bitmaps through BitmapChanged and are shown in
        // videoImage instead.
        if (hostElement != null)
        {
            videoArea.Children.Add(hostElement);
            videoImage.Visibility = Visibility.Collapsed;
        }
        else
        {
            _videoRenderer.BitmapChanged += OnVideoBitmapChanged;
        }

        // Static settings read by AsioAudioSink. They must be set before the first sink is created
        // in ChooseInitialOutput.
        AsioAudioSink.PostResetDacMarginMs = App.Settings.AsioPostResetDacMarginMs;
        AsioAudioSink.PlaybackMode = App.Settings.AsioPlaybackMode;
        AsioAudioSink.ResampleOutputSampleRate = App.Settings.AsioResampleOutputSampleRate;
        WarmPreflightPool.Enabled = App.Settings.UseWarmPreflightPool;
        WarmPreflightPool.PreWarm();

        PopulateOutputMenus();
        var (sink, item) = ChooseInitialOutput();
        CreatePlayerHost(sink);
        _currentOutputItem = item;
        SetCheckedAcrossOutputMenus(item);
        // Cleared only after the initial item is checked, so that check did not trigger
        // OnOutputItemChecked.
        _isSwitchingOutput = false;
        UpdateOutputDisplay();

        // Both seek sliders share the fixed 0..1000 scale. Positions are converted by ratio to the
        // current duration.
        sliderSeek.Maximum = SeekSliderTicks;
        sliderSeekSync.Maximum = SeekSliderTicks;
        InitializeSyncAdjustControls();
        InitializeMuxControls();
        UpdateTimeDisplay();

        // Runs on the UI thread; a tick only reads positions and updates sliders and text.
        _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(UiPollIntervalMs) };
        _uiTimer.Tick += UiTimer_Tick;
        _uiTimer.Start();
    }

    /// <summary>
    /// Fills the Output menus with entries enumerated live from this machine:
    /// ASIO drivers, plus the default device and each active render endpoint
    /// for both WASAPI modes. Nothing is hardcoded, so removable devices
    /// (Bluetooth headphones, USB interfaces) appear whenever they are present.
    /// </summary>
    private void PopulateOutputMenus()
    {
        PopulateAsioMenu();
        PopulateWasapiMenus();
    }

    private void PopulateAsioMenu()
    {
        menuOutputAsio.Items.Clear();
        var drivers = AsioAudioSink.GetDriverNames();
        // With no drivers, one disabled placeholder is shown, so the submenu is never empty and
        // offers no selectable ASIO entry.
        if (drivers.Length == 0)
        {
            menuOutputAsio.Items.Add(new MenuItem
            {
                Header = L("Menu_Output_NoAsio"),
                IsEnabled = false
            });
            return;
        }

        var ordered = new List<string>(drivers);
        // Sorted for display only; selection identity comes from the OutputSelection in Tag.
        ordered.Sort(StringComparer.CurrentCulture);
        foreach (var driver in ordered)
        {
            AddOutputMenuItem(menuOutputAsio, new OutputSelection(OutputKind.Asio, driver, driver));
        }
    }

    private void PopulateWasapiMenus()
    {
        menuOutputWasapiShared.Items.Clear();
        menuOutputWasapiExclusive.Items.Clear();

        var defaultLabel = L("Menu_Output_WasapiDefault");
        // The default entry has a null Id. FindDefaultSharedItem finds it by that identity, and it
        // is added before enumeration so it exists even if enumeration throws.
        AddOutputMenuItem(menuOutputWasapiShared, new OutputSelection(OutputKind.WasapiShared, null, defaultLabel));
        menuOutputWasapiShared.Items.Add(new Separator());
        AddOutputMenuItem(menuOutputWasapiExclusive, new OutputSelection(OutputKind.WasapiExclusive, null, defaultLabel));
        menuOutputWasapiExclusive.Items.Add(new Separator());

        // On an enumeration failure each WASAPI menu keeps just its default entry and divider.
        try
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            // Ordered by the endpoint's parent device name rather than the
            // generic endpoint label, so duplicate entries stay distinguishable.
            var devices = new List<(string Id, string FriendlyName, string ParentName)>();
            foreach (var device in enumerator.EnumerateAudioEndPoints(
                         NAudio.CoreAudioApi.DataFlow.Render,
                         NAudio.CoreAudioApi.DeviceState.Active))
            {
                using (device)
                {
                    string parentName;
                    // A device whose parent name cannot be read still gets listed, sorting under
                    // the empty name.
                    try
                    {
                        parentName = device.DeviceFriendlyName ?? string.Empty;
                    }
                    catch
                    {
                        parentName = string.Empty;
                    }

                    devices.Add((device.ID, device.FriendlyName, parentName));
                }
            }

            // Example: two endpoints both named "Speakers" on interfaces "A" and "B" sort as
            // A/Speakers then B/Speakers, grouped by parent first.
            devices.Sort((a, b) =>
            {
                var parentOrder = StringComparer.CurrentCulture.Compare(a.ParentName, b.ParentName);
                return parentOrder != 0
                    ? parentOrder
                    : StringComparer.CurrentCulture.Compare(a.FriendlyName, b.FriendlyName);
            });
            foreach (var device in devices)
            {
                var id = device.Id;
                var name = device.FriendlyName;
                // Every device is added to both modes with the same Id, so a selection can move
                // between shared and exclusive by Kind alone.
                AddOutputMenuItem(menuOutputWasapiShared, new OutputSelection(OutputKind.WasapiShared, id, name));
                AddOutputMenuItem(menuOutputWasapiExclusive, new OutputSelection(OutputKind.WasapiExclusive, id, name));
            }
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[WASAPI enum] failed: {ex.Message}");
        }
    }

    private void AddOutputMenuItem(MenuItem parent, OutputSelection selection)
    {
        var item = new MenuItem
        {
            Header = selection.DisplayName,
            Tag = selection,
            IsCheckable = true
        };
        // Both handlers are guarded by _isSwitchingOutput, so programmatic IsChecked writes do not
        // switch the output.
        item.Checked += OnOutputItemChecked;
        item.Unchecked += OnOutputItemUnchecked;
        parent.Items.Add(item);
    }

    private static IEnumerable<MenuItem> EnumerateOutputMenuItems(MenuItem parent)
    {
        // Only the selectable entries; the WASAPI lists also hold a divider,
        // which is not a MenuItem.
        foreach (var child in parent.Items)
        {
            if (child is MenuItem item)
            {
                yield return item;
            }
        }
    }

    private IEnumerable<MenuItem> AllOutputMenuItems()
    {
        foreach (var item in EnumerateOutputMenuItems(menuOutputAsio))
        {
            yield return item;
        }

        foreach (var item in EnumerateOutputMenuItems(menuOutputWasapiExclusive))
        {
            yield return item;
        }

        foreach (var item in EnumerateOutputMenuItems(menuOutputWasapiShared))
        {
            yield return item;
        }
    }

    private MenuItem? FindMenuItemForSelection(OutputSelection needle)
    {
        foreach (var item in AllOutputMenuItems())
        {
            // Matched with SameIdentity rather than by reference, because the menus are rebuilt on
            // a language switch and the items become new objects.
            if (item.Tag is OutputSelection candidate && candidate.SameIdentity(needle))
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// The shared WASAPI system-default entry — the permanent fallback that
    /// always exists even when no device id is reachable.
    /// </summary>
    private MenuItem FindDefaultSharedItem()
    {
        // Throws only if the default shared item is absent. PopulateWasapiMenus adds it
        // unconditionally, so after population it always exists.
        return FindMenuItemForSelection(new OutputSelection(
            OutputKind.WasapiShared, null, L("Menu_Output_WasapiDefault")))
            ?? throw new InvalidOperationException("WASAPI shared menu missing default item.");
    }

    private bool IsDefaultOutputSelected()
    {
        // Compared by reference to the current menu object; valid because _currentOutputItem is
        // always re-pointed to the rebuilt item after repopulation.
        return ReferenceEquals(_currentOutputItem, FindDefaultSharedItem());
    }

    private void SetCheckedAcrossOutputMenus(MenuItem? itemToCheck)
    {
        foreach (var item in AllOutputMenuItems())
        {
            // Checks exactly one item, or none when null, across all three menus.
            item.IsChecked = ReferenceEquals(item, itemToCheck);
        }
    }

    /// <summary>
    /// Resolves the output selection that the application should start on.
    /// Settings decide the first attempt, but a failure — including a
    /// WASAPI exclusive lock held by another application — falls back to the
    /// shared system-default entry.
    /// </summary>
    private (IAudioSink Sink, MenuItem Item) ChooseInitialOutput()
    {
        // A saved selection is tried first. Any failure, whether missing from the menus or a
        // throwing CreateSink, falls through to the shared default below.
        var saved = BuildSelectionFromSettings();
        if (saved != null)
        {
            var savedResult = TryInstantiate(saved);
            if (savedResult is { } fromSettings)
            {
                AsioDiagnosticLog.Line($"[selection] from settings: {saved.Kind} ({saved.DisplayName})");
                return fromSettings;
            }

            AsioDiagnosticLog.Line(
                $"[selection] settings entry {saved.Kind}/{saved.Id ?? "(default)"} unavailable — falling back");
        }

        AsioDiagnosticLog.Line("[selection] defaulting to WASAPI shared / default device");
        // The WASAPI shared system-default entry always exists, so this is the
        // last-resort fallback.
        var fallbackItem = FindDefaultSharedItem();
        // Not wrapped in try: if the default sink cannot be created, the constructor throws.
        var fallback = (OutputSelection)fallbackItem.Tag;
        return (fallback.CreateSink(), fallbackItem);
    }

    private OutputSelection? BuildSelectionFromSettings()
    {
        var saved = App.Settings.Output;
        if (saved == null)
        {
            return null;
        }

        // Settings are read from disk, so Kind may hold a value outside the enum.
        if (!Enum.IsDefined(saved.Kind))
        {
            return null;
        }

        if (saved.Kind == OutputKind.Asio)
        {
            // ASIO needs a driver name; Id doubles as the display name.
            return string.IsNullOrEmpty(saved.Id)
                ? null
                : new OutputSelection(OutputKind.Asio, saved.Id, saved.Id);
        }

        // For WASAPI only Kind and Id take part in identity; the display name here only feeds log
        // text.
        var displayName = saved.Id ?? L("Menu_Output_WasapiDefault");
        return new OutputSelection(saved.Kind, saved.Id, displayName);
    }

    private (IAudioSink Sink, MenuItem Item)? TryInstantiate(OutputSelection needle)
    {
        var menuItem = FindMenuItemForSelection(needle);
        if (menuItem == null)
        {
            // Saved device id no longer exists in the current enumeration.
            if (needle.Kind is OutputKind.WasapiShared or OutputKind.WasapiExclusive)
            {
                var fallback = new OutputSelection(needle.Kind, null, L("Menu_Output_WasapiDefault"));
                menuItem = FindMenuItemForSelection(fallback);
            }

            if (menuItem == null)
            {
                return null;
            }
        }

        if (menuItem.Tag is not OutputSelection chosen)
        {
            return null;
        }

        try
        {
            return (chosen.CreateSink(), menuItem);
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line(
                $"[selection] {chosen.Kind}/{chosen.Id ?? "(default)"} failed to instantiate: {ex.Message}");
            return null;
        }
    }

    private void SaveOutputSelection()
    {
        if (_currentOutputItem?.Tag is not OutputSelection selection)
        {
            return;
        }

        App.Settings.Output = new SavedOutputSelection(selection.Kind, selection.Id);
        App.Settings.Save();
    }

    private void UpdateOutputDisplay()
    {
        if (_currentOutputItem?.Tag is not OutputSelection selection)
        {
            statusOutput.Content = string.Empty;
            return;
        }

        // ASIO shows just the driver name; WASAPI modes are prefixed with the mode label.
        string modeLabel = selection.Kind switch
        {
            OutputKind.Asio => selection.DisplayName,
            OutputKind.WasapiShared => $"{L("Menu_Output_WasapiShared")} — {selection.DisplayName}",
            OutputKind.WasapiExclusive => $"{L("Menu_Output_WasapiExclusive")} — {selection.DisplayName}",
            _ => string.Empty
        };

        // An exclusive sink may report that it is running shared; the status bar then shows that.
        if (selection.Kind == OutputKind.WasapiExclusive
            && _playerHost.Player.Sink is WasapiExclusiveAudioSink { FellBackToShared: true })
        {
            modeLabel += L("OutputStatus_SharedFallback");
        }

        statusOutput.Content = modeLabel;
    }

    private void UpdateOutputMenuEnabled()
    {
        // Output switching is only valid while the Cut tab is shown.
        menuOutput.IsEnabled = tabMain.SelectedIndex == TabCutIndex;
    }

    private async void OnOutputItemChecked(object sender, RoutedEventArgs e)
    {
        // Programmatic SetCheckedAcrossOutputMenus updates are ignored.
        if (_isSwitchingOutput)
        {
            return;
        }

        // Only output menu items are wired to this handler, so the cast holds.
        var newItem = (MenuItem)sender;

        // Ignore a re-check of the item that is already current.
        if (ReferenceEquals(_currentOutputItem, newItem))
        {
            return;
        }

        // The previous item is remembered so a failed CreateSink can restore both the selection
        // and the checkmarks.
        var oldItem = _currentOutputItem;
        _isSwitchingOutput = true;
        try
        {
            if (oldItem != null)
            {
                // Unchecking the old item with the flag set skips the re-check in
                // OnOutputItemUnchecked.
                oldItem.IsChecked = false;
            }

            _currentOutputItem = newItem;
        }
        finally
        {
            _isSwitchingOutput = false;
        }

        if (newItem.Tag is not OutputSelection selection)
        {
            return;
        }

        IAudioSink newSink;
        try
        {
            // The sink is created before the old host is disposed, so a failure here leaves the
            // current playback untouched.
            newSink = selection.CreateSink();
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[output switch] CreateSink failed: {ex}");

            // Roll back to the previous item under the flag, so the restoring IsChecked writes
            // raise no new switch.
            _isSwitchingOutput = true;
            try
            {
                _currentOutputItem = oldItem;
                SetCheckedAcrossOutputMenus(oldItem);
            }
            finally
            {
                _isSwitchingOutput = false;
            }

            MessageBox.Show(
                this,
                L("Error_OutputActivationFailed"),
                L("Error_OutputTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // The new selection is saved before the host swap. If the swap fails,
        // HandleOutputFailureAndFallbackAsync overwrites it with the fallback.
        SaveOutputSelection();
        UpdateOutputDisplay();
        // Hides the notice about the automatic switch for external tools once the user picks an
        // output by hand.
        pnlWasapiSwitchInfo.Visibility = Visibility.Collapsed;
        await SwitchOutputAsync(newSink, newItem);
    }

    /// <summary>
    /// WPF clears a checkable item when it is clicked again. Re-checking the current item keeps one
    /// item checked at all times.
    /// </summary>
    private void OnOutputItemUnchecked(object sender, RoutedEventArgs e)
    {
        // A still-checked item being auto-cleared re-checks itself: at least
        // one output selection stays checked at all times.
        if (_isSwitchingOutput)
        {
            return;
        }

        var item = (MenuItem)sender;
        if (ReferenceEquals(_currentOutputItem, item))
        {
            _isSwitchingOutput = true;
            try
            {
                item.IsChecked = true;
            }
            finally
            {
                _isSwitchingOutput = false;
            }
        }
    }

    private async Task SwitchOutputAsync(IAudioSink newSink, MenuItem menuItem)
    {
        // Read before the host is disposed; both feed ReopenCurrentVideoAsync on the new host.
        bool wasPlaying = _playerHost.Player.State == PlaybackState.Playing;
        // Remember the caller-visible position to restore after reopening.
        TimeSpan position = _playerHost.TransportPosition;

        // Menu and tabs are locked while no usable host exists, so no handler reaches a disposed
        // one.
        menuOutput.IsEnabled = false;
        tabMain.IsEnabled = false;
        try
        {
            // The old host is disposed before the new one is created, so the two never hold the
            // device at the same time.
            DisposePlayerHost();
            CreatePlayerHost(newSink);

            if (_videoPath != null)
            {
                await ReopenCurrentVideoAsync(position, wasPlaying);
            }
        }
        catch (Exception ex)
        {
            await HandleOutputFailureAndFallbackAsync(menuItem, ex, position, wasPlaying, persistSelection: true);
        }
        finally
        {
            tabMain.IsEnabled = true;
            // Re-enables the output menu only if the Cut tab is still selected.
            UpdateOutputMenuEnabled();
        }
    }

    private async Task ReopenCurrentVideoAsync(TimeSpan position, bool wasPlaying)
    {
        if (_videoPath == null)
        {
            return;
        }

        await _playerHost.OpenAsync(_videoPath);
        // At zero the freshly opened file is already at the start, so no seek is needed.
        if (position > TimeSpan.Zero)
        {
            await _playerHost.CommitSeekAsync(position);
        }

        if (wasPlaying)
        {
            await _playerHost.PlayAsync();
        }

        // A non-positive duration leaves the slider where it is, avoiding a divide by zero in
        // UpdateSeekUiFromPosition.
        var duration = _playerHost.Player.Duration;
        if (duration > TimeSpan.Zero)
        {
            UpdateSeekUiFromPosition(_playerHost.TransportPosition, duration);
        }

        UpdateTimeDisplay();
    }

    /// <summary>
    /// A selected sink failed during output activation or open.
    /// The user is told, and the app falls back to the WASAPI shared
    /// system-default route unless that route itself failed.
    /// </summary>
    /// <returns>True when a playable fallback now exists.</returns>
    private async Task<bool> HandleOutputFailureAndFallbackAsync(
        MenuItem failedItem,
        Exception ex,
        TimeSpan position,
        bool wasPlaying,
        bool persistSelection)
    {
        AsioDiagnosticLog.Line($"[sink failure] '{failedItem.Header}': {ex.GetType().Name}: {ex.Message}");
        AsioDiagnosticLog.Line($"[sink failure] stack: {ex}");

        var fallbackItem = FindDefaultSharedItem();
        // If the default itself failed there is nothing further to fall back to; only the message
        // is shown.
        bool isDefault = ReferenceEquals(failedItem, fallbackItem);

        string failedLabel = failedItem.Header?.ToString() ?? "(unknown)";
        string message = isDefault
            ? L("Error_OpenFailed")
            : string.Format(L("Error_SinkFailedFallback"), failedLabel);
        MessageBox.Show(this, message, L("Error_OutputTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);

        if (isDefault)
        {
            return false;
        }

        // Move the selection to the default under the flag, so the programmatic checks raise no
        // second switch.
        _isSwitchingOutput = true;
        try
        {
            SetCheckedAcrossOutputMenus(fallbackItem);
            _currentOutputItem = fallbackItem;
        }
        finally
        {
            _isSwitchingOutput = false;
        }

        menuOutput.IsEnabled = false;
        tabMain.IsEnabled = false;
        try
        {
            // Recreate the host with the fallback sink.
            DisposePlayerHost();
            // Created after the failed host is disposed. If this throws, the catch below reports
            // it and returns false.
            var fallbackSink = ((OutputSelection)fallbackItem.Tag).CreateSink();
            CreatePlayerHost(fallbackSink);

            // Callers pass false when the failure came from opening a file rather than from a user
            // output choice, so the saved choice is kept.
            if (persistSelection)
            {
                SaveOutputSelection();
            }

            UpdateOutputDisplay();
            await ReopenCurrentVideoAsync(position, wasPlaying);
            return true;
        }
        catch (Exception fallbackEx)
        {
            AsioDiagnosticLog.Line($"[sink failure] fallback reopen also failed: {fallbackEx.Message}");

            MessageBox.Show(this, L("Error_OpenFailed"), L("Error_OutputTitle"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        finally
        {
            tabMain.IsEnabled = true;
            UpdateOutputMenuEnabled();
        }
    }

    /// <summary>
    /// Rebuilds every output list for the new language and then restores the
    /// existing selection by its (Kind, Id) identity, so a language switch
    /// does not clear the checkmark or swap the current output.
    /// </summary>
    private void RefreshOutputDynamicTexts()
    {
        // WASAPI is rebuilt first, because its default entry carries localized text.
        RepopulateWasapiMenusPreservingSelection();
        RepopulateAsioMenuPreservingSelection();
        UpdateOutputDisplay();
    }

    private void RepopulateWasapiMenusPreservingSelection()
    {
        var saved = _currentOutputItem?.Tag as OutputSelection;

        _isSwitchingOutput = true;
        try
        {
            PopulateWasapiMenus();

            // A WASAPI selection moves to its rebuilt item.
            if (saved != null && saved.Kind != OutputKind.Asio)
            {
                var item = FindMenuItemForSelection(saved);
                if (item != null)
                {
                    SetCheckedAcrossOutputMenus(item);
                    _currentOutputItem = item;
                    return;
                }
            }
            // ASIO: refresh the check marks of the rebuilt menus without
            // changing the selection.
            else if (_currentOutputItem != null)
            {
                SetCheckedAcrossOutputMenus(_currentOutputItem);
            }
        }
        finally
        {
            _isSwitchingOutput = false;
        }
    }

    private void RepopulateAsioMenuPreservingSelection()
    {
        var saved = _currentOutputItem?.Tag as OutputSelection;

        _isSwitchingOutput = true;
        try
        {
            PopulateAsioMenu();

            // Driver names have no language-dependent text, but the rebuilt
            // items are new objects that must carry the current check state.
            if (saved != null && saved.Kind == OutputKind.Asio)
            {
                var item = FindMenuItemForSelection(saved);
                if (item != null)
                {
                    SetCheckedAcrossOutputMenus(item);
                    _currentOutputItem = item;
                    return;
                }
            }
            // WASAPI selection: refresh the rebuilt menu's check state
            // without changing the selection.
            else if (_currentOutputItem != null)
            {
                SetCheckedAcrossOutputMenus(_currentOutputItem);
            }
        }
        finally
        {
            _isSwitchingOutput = false;
        }
    }

    // ===== File drop / open =====

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // Only a single dropped file is accepted. Multi-file drops show the no-drop cursor.
            var files = (string[])e.Data.GetData(DataFormats.FileDrop)!;
            if (files.Length == 1)
            {
                var ext = Path.GetExtension(files[0]);
                // Tab 1: treat as video input. WAV is accepted unless a sync is running.
                if ((tabMain.SelectedIndex == TabCutIndex && SupportedVideoExtensions.Contains(ext))
                    || (!_isSyncing && string.Equals(ext, WavFileExtension, StringComparison.OrdinalIgnoreCase)))
                {
                    e.Effects = DragDropEffects.Copy;
                    e.Handled = true;
                    return;
                }
            }
        }

        e.Effects = DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        var files = (string[])e.Data.GetData(DataFormats.FileDrop)!;
        if (files.Length != 1)
        {
            return;
        }

        var ext = Path.GetExtension(files[0]);
        if (string.Equals(ext, WavFileExtension, StringComparison.OrdinalIgnoreCase))
        {
            // Replacing the WAV during a sync would change _wavPath under the running analysis.
            if (_isSyncing)
            {
                return;
            }

            if (tabMain.SelectedIndex != TabSyncIndex)
            {
                MessageBox.Show(
                    this,
                    L("Msg_WavDropOnTab2"),
                    L("Sync_InfoTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            Activate();
            LoadWavFile(files[0]);
            return;
        }

        if (SupportedVideoExtensions.Contains(ext))
        {
            if (tabMain.SelectedIndex != TabCutIndex)
            {
                return;
            }

            Activate();
            // Not awaited; LoadVideoFileAsync catches its own exceptions and resets the UI.
            LoadVideoFileAsync(files[0]);
        }
    }

    private void BtnOpen_Click(object sender, RoutedEventArgs e)
    {
        string filter = string.Join(";", SupportedVideoExtensionList.Select(ext => "*" + ext));
        var dialog = new OpenFileDialog
        {
            Filter = string.Format(L("Fmt_OpenVideoDialog_Filter"), filter),
            Title = L("OpenVideoDialog_Title")
        };

        if (dialog.ShowDialog() == true)
        {
            LoadVideoFileAsync(dialog.FileName);
        }
    }

    private async Task LoadVideoFileAsync(string filePath)
    {
        // A second open during a load is dropped, not queued.
        if (_isLoadingVideo)
        {
            return;
        }

        _isLoadingVideo = true;
        btnOpen.IsEnabled = false;
        try
        {
            _videoPath = filePath;
            txtFilePath.Text = filePath;

            _inPoint = null;
            _outPoint = null;
            _inIsKeyframe = false;
            _outIsKeyframe = false;
            // Invalidate any in-flight keyframe probes from the previous file.
            _inProbeSequence++;
            _outProbeSequence++;
            _kfState = KfDisplayState.None;
            _kfTimes = Array.Empty<double>();
            txtCutStatus.Text = "";
            RefreshInOutTexts();
            RefreshKeyframeInfoText();

            ResetSeekUi();
            // A new file invalidates any sync result and extract for the old one.
            InvalidateSyncState();

            await _playerHost.OpenAsync(filePath);
            await CompleteVideoLoadAsync(filePath);
        }
        catch (Exception ex)
        {
            // A failed open is treated as an output failure. Only when the default output is in
            // use does the app give up directly.
            if (IsDefaultOutputSelected())
            {
                // The default output already failed; there is nothing to fall back to — return to the "No File" idle state.
                ResetToNoFileState();
                txtCutStatus.Text = string.Format(L("Fmt_LoadError"), ex.Message);
            }
            else if (await HandleOutputFailureAndFallbackAsync(
                         _currentOutputItem!, ex, TimeSpan.Zero, wasPlaying: false, persistSelection: false))
            {
                // Rebuilt fallback host is open; render this file.
                await CompleteVideoLoadAsync(filePath);
            }
            else
            {
                ResetToNoFileState();
            }
        }
        finally
        {
            _isLoadingVideo = false;
            btnOpen.IsEnabled = true;
        }
    }

    // Video open path only (`LoadVideoFileAsync`); not WAV sync preview.
    private void ResetToNoFileState()
    {
        _videoPath = null;
        txtFilePath.SetResourceReference(TextBlock.TextProperty, "Lbl_NoFile");
    }

    private Task CompleteVideoLoadAsync(string filePath)
    {
        UpdateTimeDisplay();
        // Kicked off concurrently; the UI shows "analyzing..." immediately and the result fills in once ready.
        _ = DetectKeyframeIntervalAsync(filePath);
        return Task.CompletedTask;
    }

    private void UpdatePlaybackButtons(PlaybackState state)
    {
        // Transport controls stay disabled until the media is open.
        bool idle = state is PlaybackState.Ready or PlaybackState.Stopped or PlaybackState.Paused
            or PlaybackState.Playing or PlaybackState.Ended;

        btnPlay.IsEnabled = idle && state != PlaybackState.Playing;
        btnPause.IsEnabled = state == PlaybackState.Playing;
        btnStop.IsEnabled = state is PlaybackState.Playing or PlaybackState.Paused;

        // Play button reflects current state: Not playing=Play, Playing=Playing.
        btnPlay.SetResourceReference(
            ContentControl.ContentProperty,
            state == PlaybackState.Playing ? "Btn_Playing" : "Btn_Play");

        sliderSeek.IsEnabled = idle;
        btnSetIn.IsEnabled = idle;
        btnSetOut.IsEnabled = idle;
    }

    // ===== Playback control buttons / keyboard shortcuts =====

    private async void BtnPlay_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _playerHost.PlayAsync();
        }
        catch (Exception ex)
        {
            ReportPlaybackError(ex);
        }
    }

    private async void BtnPause_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _playerHost.PauseAsync();
        }
        catch (Exception ex)
        {
            ReportPlaybackError(ex);
        }
    }

    private async void BtnStop_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _playerHost.StopAsync();
            ResetSeekUi();
            UpdateTimeDisplay();
        }
        catch (Exception ex)
        {
            ReportPlaybackError(ex);
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (tabMain.SelectedIndex == TabSyncIndex)
        {
            HandlePreviewKey(e);
            return;
        }

        if (tabMain.SelectedIndex != TabCutIndex)
        {
            return;
        }

        if (_videoPath == null)
        {
            return;
        }

        if (e.Key == Key.Space)
        {
            e.Handled = true;
            if (_playerHost.Player.State == PlaybackState.Playing)
            {
                BtnPause_Click(this, new RoutedEventArgs());
            }
            else
            {
                BtnPlay_Click(this, new RoutedEventArgs());
            }
        }
        else if (e.Key == Key.Left)
        {
            e.Handled = true;
            // Step size comes from settings in ms; Left steps back by the same amount.
            StepBy(-App.Settings.StepMs);
        }
        else if (e.Key == Key.Right)
        {
            e.Handled = true;
            StepBy(App.Settings.StepMs);
        }
    }

    private void StepBy(int stepMs)
    {
        var duration = _playerHost.Player.Duration;
        if (duration <= TimeSpan.Zero)
        {
            return;
        }

        // Clamped to 0..duration, so a step past either end lands on that end.
        var target = _playerHost.TransportPosition + TimeSpan.FromMilliseconds(stepMs);
        if (target < TimeSpan.Zero)
        {
            target = TimeSpan.Zero;
        }
        if (target > duration)
        {
            target = duration;
        }

        // Each key press requests a seek; the player host handles the request.
        _playerHost.RequestSeek(target);
        UpdateSeekUiFromPosition(target, duration);
    }

    // ===== Slider seek =====

    private async void SliderSeek_DragStarted(object sender, DragStartedEventArgs e)
    {
        _isScrubbing = true;
        // Only a drag that started during playback resumes it on release; a paused player stays
        // paused.
        _resumePlayAfterScrub = _playerHost.Player.State == PlaybackState.Playing;
        if (_resumePlayAfterScrub)
        {
            try
            {
                await _playerHost.PauseAsync();
            }
            catch (Exception ex)
            {
                ReportPlaybackError(ex);
            }
        }
    }

    private async void SliderSeek_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        _isScrubbing = false;

        var duration = _playerHost.Player.Duration;
        if (duration <= TimeSpan.Zero)
        {
            return;
        }

        // Drag released: commit the final position.
        var target = TimeSpan.FromTicks((long)(duration.Ticks * (sliderSeek.Value / SeekSliderTicks)));
        try
        {
            await _playerHost.CommitSeekAsync(target);
            if (_resumePlayAfterScrub)
            {
                _resumePlayAfterScrub = false;
                await _playerHost.PlayAsync();
            }
        }
        catch (Exception ex)
        {
            ReportPlaybackError(ex);
        }
    }

    private void SliderSeek_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Programmatic slider writes are skipped; only user changes request seeks.
        if (_updatingSlider)
        {
            return;
        }

        // Both thumb drags and track clicks request a seek to the new position.
        var duration = _playerHost.Player.Duration;
        if (duration <= TimeSpan.Zero)
        {
            return;
        }

        var position = TimeSpan.FromTicks((long)(duration.Ticks * (e.NewValue / SeekSliderTicks)));
        _playerHost.RequestSeek(position);

        UpdateTimeDisplay();
    }

    // ===== In/Out =====

    private async void BtnSetIn_Click(object sender, RoutedEventArgs e)
    {
        await SetCutPointAsync(isIn: true);
    }

    private async void BtnSetOut_Click(object sender, RoutedEventArgs e)
    {
        await SetCutPointAsync(isIn: false);
    }

    private async Task SetCutPointAsync(bool isIn)
    {
        if (_videoPath == null)
        {
            return;
        }

        // The raw position is captured before the await, so the mark refers to where the user
        // pressed.
        var requestedPosition = _playerHost.TransportPosition;
        // Pre-increment, so this call's number is newer than any probe already running.
        int sequence = isIn ? ++_inProbeSequence : ++_outProbeSequence;
        var button = isIn ? btnSetIn : btnSetOut;

        // Display the raw value right away; it swaps to the keyframe value once the probe returns.
        StoreCutPoint(isIn, requestedPosition, isKeyframe: false);
        RefreshInOutTexts();
        button.IsEnabled = false;
        try
        {
            TimeSpan keyframePosition = isIn
                ? await KeyframeProbe.FindKeyframeBeforeAsync(_videoPath, requestedPosition)
                : await KeyframeProbe.FindKeyframeAfterAsync(_videoPath, requestedPosition);
            // Checked after the await; a newer mark or a file reload since the call wins.
            if (IsCutProbeStale(isIn, sequence))
            {
                return; // A newer In/Out set (or file reload) superseded this result.
            }

            StoreCutPoint(isIn, keyframePosition, isKeyframe: true);
        }
        catch
        {
            // Keep the raw fallback; just make sure we're not clobbering a newer mark with a stale response.
            if (IsCutProbeStale(isIn, sequence))
            {
                return;
            }
        }
        finally
        {
            button.IsEnabled = true;
        }

        RefreshInOutTexts();
    }

    private void StoreCutPoint(bool isIn, TimeSpan value, bool isKeyframe)
    {
        if (isIn)
        {
            _inPoint = value;
            _inIsKeyframe = isKeyframe;
        }
        else
        {
            _outPoint = value;
            _outIsKeyframe = isKeyframe;
        }

        // Every stored point, raw or keyframe, clears the sync result.
        InvalidateSyncState();
    }

    private bool IsCutProbeStale(bool isIn, int sequence)
    {
        return sequence != (isIn ? _inProbeSequence : _outProbeSequence);
    }

    // ===== Keyframe interval =====

    private async Task DetectKeyframeIntervalAsync(string filePath)
    {
        _kfState = KfDisplayState.Analyzing;
        RefreshKeyframeInfoText();

        try
        {
            var times = await KeyframeProbe.GetFirstKeyframeTimesAsync(filePath, KeyframeSampleCount);
            // Drops the result if another file was opened during the probe.
            if (_videoPath != filePath)
            {
                return;
            }

            // Only the first KeyframeSampleCount times are requested, so 3 is the most expected.
            if (times.Count >= 3)
            {
                _kfState = KfDisplayState.Interval3;
                _kfTimes = times.ToArray();
            }
            else if (times.Count == 2)
            {
                _kfState = KfDisplayState.Interval2;
                _kfTimes = times.ToArray();
            }
            else
            {
                _kfState = KfDisplayState.NotEnough;
                _kfTimes = Array.Empty<double>();
            }
        }
        catch
        {
            // A newer file may have been opened while this one was probing.
            // Don't clobber the new file's state display with this old result.
            if (_videoPath != filePath)
            {
                return;
            }

            _kfState = KfDisplayState.Failed;
            _kfTimes = Array.Empty<double>();
        }

        RefreshKeyframeInfoText();
    }

    // ===== UI timer / display =====

    private void UiTimer_Tick(object? sender, EventArgs e)
    {
        if (tabMain.SelectedIndex == TabSyncIndex)
        {
            // On Tab 2 only an open preview updates its slider; Tab 1's slider is left alone.
            if (!_previewOpen || _isScrubbingPreview)
            {
                return;
            }

            var previewDuration = PreviewDuration();
            if (previewDuration <= TimeSpan.Zero)
            {
                return;
            }

            var previewPos = CurrentPreviewPos();
            PreviewUpdateSeekUi(previewPos, previewDuration);

            // The preview ends at the Out point, not at the end of the media, so the timer stops
            // it there.
            if (_playerHost.Player.State == PlaybackState.Playing && previewPos >= previewDuration)
            {
                BtnPreviewStop_Click(this, new RoutedEventArgs());
            }

            return;
        }

        if (_videoPath == null || _isScrubbing)
        {
            return;
        }

        var duration = _playerHost.Player.Duration;
        if (duration <= TimeSpan.Zero)
        {
            return;
        }

        UpdateSeekUiFromPosition(_playerHost.TransportPosition, duration);
    }

    private void UpdateSeekUiFromPosition(TimeSpan position, TimeSpan duration)
    {
        _updatingSlider = true;
        try
        {
            // Example: 2.5 s of 10 s gives 250. Clamped, because the position may briefly pass the
            // duration.
            sliderSeek.Value = Math.Clamp(position.Ticks / (double)duration.Ticks * SeekSliderTicks, 0, SeekSliderTicks);
        }
        finally
        {
            _updatingSlider = false;
        }

        UpdateTimeDisplay();
    }

    private void ResetSeekUi()
    {
        _updatingSlider = true;
        try
        {
            sliderSeek.Value = 0;
        }
        finally
        {
            _updatingSlider = false;
        }
    }

    private void UpdateTimeDisplay()
    {
        // Position and duration side by side, "x / y".
        var position = _playerHost.TransportPosition;
        var duration = _playerHost.Player.Duration;
        txtTime.Text = FormatTime(position) + " / " + FormatTime(duration);
    }

    private void RefreshInOutTexts()
    {
        txtIn.Text = _inPoint is { } inValue
            ? string.Format(L(_inIsKeyframe ? "Fmt_InKeyframe" : "Fmt_In"), FormatTime(inValue))
            : L("Lbl_InNone");

        txtOut.Text = _outPoint is { } outValue
            ? string.Format(L(_outIsKeyframe ? "Fmt_OutKeyframe" : "Fmt_Out"), FormatTime(outValue))
            : L("Lbl_OutNone");
    }

    private void RefreshKeyframeInfoText()
    {
        txtKeyframeInfo.Text = _kfState switch
        {
            KfDisplayState.Analyzing => L("Kf_Analyzing"),
            KfDisplayState.Interval3 => string.Format(
                L("Fmt_KfInterval3"),
                (_kfTimes[1] - _kfTimes[0] + _kfTimes[2] - _kfTimes[1]) / 2.0,
                _kfTimes[0], _kfTimes[1], _kfTimes[2]),
            KfDisplayState.Interval2 => string.Format(
                L("Fmt_KfInterval2"),
                _kfTimes[1] - _kfTimes[0]),
            KfDisplayState.NotEnough => L("Kf_NotEnough"),
            KfDisplayState.Failed => L("Kf_Failed"),
            _ => "",
        };
    }

    private void RefreshTab1DynamicTexts()
    {
        RefreshInOutTexts();
        RefreshKeyframeInfoText();

        if (_videoPath == null)
        {
            txtFilePath.SetResourceReference(TextBlock.TextProperty, "Lbl_NoFile");
        }
    }

    private void ReportPlaybackError(Exception ex)
    {
        string message = string.Format(L("Fmt_PlaybackError"), ex.Message);
        if (tabMain.SelectedIndex == TabSyncIndex)
        {
            txtSyncStatus.Text = message;
            return;
        }

        txtCutStatus.Text = message;
    }

    private static string FormatTime(TimeSpan ts)
    {
        // Hours come from TotalHours, so lengths of 24 h or more keep counting up, e.g.
        // 25:00:00.000.
        return $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}.{ts.Milliseconds:D3}";
    }

    private static string OutputWavEncodeArgs(string? wavCodec, string extraFilters = "")
    {
        // A detected pcm_* codec is kept, e.g. pcm_s24le stays 24-bit. Null or any non-PCM codec
        // becomes pcm_s16le.
        string codec = wavCodec?.StartsWith(PcmCodecPrefix, StringComparison.Ordinal) == true
            ? wavCodec
            : Pcm16WavCodec;
        return WavTrimArgs + extraFilters + " -acodec " + codec;
    }
}
