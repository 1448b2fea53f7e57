using System.Diagnostics;
using System.IO;
using GuitarVideoBuilder2.Media;
using GuitarVideoBuilder2.Playback;
using GuitarVideoBuilder2.Playback.Output;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace GuitarVideoBuilder2;

/// <summary>
/// Tab 2 (audio/video offset): preview Tab-1 In/Out segments with Tab-1 transport UI and manual offset on the external WAV.
/// </summary>
public partial class MainWindow
{
    // ---- Tab switch ----

    private bool CanEnterPostSyncTabs => _syncReady && _wavPath != null;

    /// <summary>
    /// Runs before the selection changes, so a click on the Mux tab can be refused without any tab
    /// switch.
    /// </summary>
    private void TabMain_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Block clicks on tabs that need a sync result before the selection changes.
        if (e.OriginalSource is not DependencyObject origin)
        {
            return;
        }

        TabItem? clickedTab = null;
        // Walks up from the clicked element to its TabItem. Clicks inside tab content find none
        // and are ignored.
        for (var current = origin; current != null && !ReferenceEquals(current, tabMain);
             current = VisualTreeHelper.GetParent(current))
        {
            if (current is TabItem item)
            {
                clickedTab = item;
                break;
            }
        }

        if (clickedTab == null)
        {
            return;
        }

        int index = tabMain.Items.IndexOf(clickedTab);
        if (index == tabMain.SelectedIndex)
        {
            return;
        }

        // Indices from TabMuxIndex upward need a sync result and a loaded WAV.
        if (index >= TabMuxIndex && !CanEnterPostSyncTabs)
        {
            e.Handled = true;
            MessageBox.Show(
                this,
                L("Msg_TabNeedsSync"),
                L("Sync_InfoTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private async void TabMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Bubbled notifications from child selectors (e.g. the Mux WAV combo box) must not run tab-switch playback logic.
        if (!ReferenceEquals(e.OriginalSource, tabMain))
        {
            return;
        }

        // The Mux tab needs an established sync result first; revert the
        // selection otherwise. Mouse clicks are already rejected by
        // TabMain_PreviewMouseLeftButtonDown.
        if (tabMain.SelectedIndex >= TabMuxIndex && !CanEnterPostSyncTabs)
        {
            // Return to the previously selected tab.
            var revertIndex = e.RemovedItems.Count > 0
                ? Math.Max(tabMain.Items.IndexOf(e.RemovedItems[0]), TabCutIndex)
                : TabCutIndex;
            // Reset the selection after this notification has completed.
            Dispatcher.BeginInvoke(new Action(() => { tabMain.SelectedIndex = revertIndex; }));
            return;
        }

        UpdateOutputMenuEnabled();

        // A switch awaits the player; a switch made meanwhile is left to the running one, which
        // catches up with it below, so two reconfigurations never interleave.
        if (_isSwitchingTab)
        {
            return;
        }

        _isSwitchingTab = true;
        try
        {
            int index;
            do
            {
                index = tabMain.SelectedIndex;
                await SwitchTabPlaybackAsync(index);
            }
            while (index != tabMain.SelectedIndex);
        }
        catch (Exception ex)
        {
            ReportPlaybackError(ex);
        }
        finally
        {
            _isSwitchingTab = false;
        }
    }

    private async Task SwitchTabPlaybackAsync(int index)
    {
        // 1) Stop and release the current media so no sound carries over to the new tab.
        await _playerHost.CloseAsync();

        // 2) Clear the stale frame.
        _videoRenderer.ClearDisplay();

        // 3) The preview stays off unless it is reopened below.
        _previewOpen = false;

        if (index == TabSyncIndex)
        {
            // Move video surface to the Sync tab viewport
            MoveVideoSurfaceTo(videoAreaSync);

            // Reset the preview UI; without a sync result the video opens at the Tab 1 In point.
            ResetPreviewSeekUi();
            RefreshSyncSourceInfo();
            // With a sync result the preview opens with the WAV. Otherwise only the video opens,
            // at the In point.
            if (_syncReady && _videoPath != null && _wavPath != null)
            {
                await OpenPreviewPlaybackAsync();
            }
            else if (_videoPath != null)
            {
                await _playerHost.OpenAsync(_videoPath, _inPoint ?? TimeSpan.Zero);
            }

            UpdateSyncButtons(_playerHost.Player.State);
            PreviewUpdateTimeDisplay();
        }
        else
        {
            // Move video surface back to Tab 1
            MoveVideoSurfaceTo(videoArea);

            // Reopen the same file on Tab 1 from the start. If no file is loaded yet, nothing to display.
            if (index == TabCutIndex && _videoPath != null)
            {
                await _playerHost.OpenAsync(_videoPath);
            }

            ResetSeekUi();
            UpdateTimeDisplay();
        }

        // The Mux tab also passes the else branch, which moved the surface and opened nothing
        // because its index is not Cut.
        if (index == TabMuxIndex)
        {
            // Make sure the video surface is back on Tab 1.
            MoveVideoSurfaceTo(videoArea);
            // Only metadata/browse refresh; no extract redo, no player open.
            RefreshMuxTabUi();
        }
    }

    /// <summary>
    /// Re-parents the shared video surface between Tab 1 and Tab 2.
    /// </summary>
    private void MoveVideoSurfaceTo(Grid target)
    {
        // The bitmap renderer has no host element; videoImage is moved instead.
        UIElement surface = _videoRenderer.HostElement ?? (UIElement)videoImage;
        bool removed = false;
        // Returns early if the surface is already in the target, so no remove and re-add happens.
        if (surface is FrameworkElement fe && fe.Parent is Panel source)
        {
            if (source == target)
            {
                return;
            }

            // A WPF element can have only one logical parent, so it must be removed before it is
            // added elsewhere.
            source.Children.Remove(surface);
            removed = true;
        }

        bool added = false;
        if (!target.Children.Contains(surface))
        {
            target.Children.Add(surface);
            added = true;
        }

        AsioDiagnosticLog.Line($"[Tab2] MoveVideoSurfaceTo target={target.Name} surface={surface.GetType().Name} removed={removed} added={added}");
    }

    // ---- WAV file load (manual designation) ----

    private void BtnLoadWav_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = L("WavDialog_Filter"),
            Title = L("WavDialog_Title")
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        LoadWavFile(dialog.FileName);
    }

    /// <summary>
    /// async void; the codec await lets a newer WAV selection overtake this one, which the check
    /// below handles.
    /// </summary>
    private async void LoadWavFile(string filePath)
    {
        // Any previous sync, preview and extract refer to the old WAV and are cleared.
        _wavPath = filePath;
        _wavCodec = null;

        _syncReady = false;
        _previewOpen = false;
        _syncOffsetMs = 0;
        _extracted = null;
        SetManualAdjustMs(0);
        RefreshSyncSourceInfo();
        UpdateSyncButtons(_playerHost.Player.State);

        // Codec detection failure is non-fatal; write-back falls back to pcm_s16le.
        var codec = await FFmpegRunner.DetectAudioCodecAsync(filePath, CancellationToken.None).ConfigureAwait(true);
        if (_wavPath != filePath)
        {
            return; // A newer WAV was selected while this detection was in flight.
        }

        _wavCodec = codec;

        // If video In/Out already exist when the WAV is set, run Sync directly.
        if (_videoPath != null
            && _inPoint is { } inValue
            && _outPoint is { } outValue
            && inValue < outValue)
        {
            BtnSync_Click(this, new RoutedEventArgs());
        }
    }

    // Clears the sync result and preview when the video or In/Out changes.
    private void InvalidateSyncState()
    {
        _syncReady = false;
        _previewOpen = false;
        _syncOffsetMs = 0;
        _extracted = null;
        SetManualAdjustMs(0);
        RefreshSyncSourceInfo();
        UpdateSyncButtons(_playerHost.Player.State);
    }

    /// <summary>
    /// Reached through a posted callback after media end; the preview may have closed meanwhile,
    /// hence the check.
    /// </summary>
    private async void HandlePreviewMediaEnded()
    {
        // Auto-rewind to preview start so the same segment can be replayed
        // immediately. Do not leave the player at end-of-media.
        ResetPreviewSeekUi();
        PreviewUpdateTimeDisplay();

        if (!_previewOpen)
        {
            return;
        }

        try
        {
            await SeekToPreviewPosAsync(TimeSpan.Zero);
        }
        catch (Exception ex)
        {
            ReportPlaybackError(ex);
        }
    }

    // ---- Auto sync (FFmpeg extract + correlation) ----

    private async void BtnSync_Click(object sender, RoutedEventArgs e)
    {
        if (_isSyncing)
        {
            return;
        }

        if (_videoPath == null || _wavPath == null)
        {
            return;
        }

        // Needs In strictly before Out; an equal or reversed pair is rejected with a message.
        if (_inPoint is not { } inPoint || _outPoint is not { } outPoint || inPoint >= outPoint)
        {
            MessageBox.Show(
                this,
                L("Sync_NeedInOutMsg"),
                L("Sync_InfoTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Set before the first await; BtnSync_Click, WAV drops and the buttons all read it.
        _isSyncing = true;
        btnLoadWav.IsEnabled = false;
        UpdateSyncButtons(_playerHost.Player.State);

        // Show analysis elapsed time on the button (Content) every 200 ms while busy.
        var analysisStopwatch = Stopwatch.StartNew();
        var progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SyncProgressIntervalMs) };
        progressTimer.Tick += (_, _) =>
            btnSync.Content = string.Format(L("Fmt_AutoSyncAnalyzing"), analysisStopwatch.Elapsed.TotalSeconds);
        btnSync.Content = string.Format(L("Fmt_AutoSyncAnalyzing"), 0.0);
        progressTimer.Start();

        txtSyncStatus.Text = L("Sync_StatusExtracting");

        // Fixed temp names are reused across runs. Only one sync can run at a time because of
        // _isSyncing.
        var tempDir = Path.GetTempPath();
        var videoAudioPath = Path.Combine(tempDir, SyncTempPrefix + "video.wav");
        var wavTempPath = Path.Combine(tempDir, SyncTempPrefix + "wav.wav");

        try
        {
            // 1) Extract only the specified segment (-ss/-t unit: seconds) as mono PCM.
            string inArg = FFmpegRunner.FormatSeconds(inPoint.TotalSeconds);
            string durArg = FFmpegRunner.FormatSeconds((outPoint - inPoint).TotalSeconds);

            var (videoExitCode, videoStderr) = await FFmpegRunner.RunFFmpegAsync(
                $"-ss {inArg} -i \"{_videoPath}\" -t {durArg} -vn {AnalysisWavEncodeArgs} " +
                $"-ar {AudioSyncAnalyzer.SampleRate} -ac 1 \"{videoAudioPath}\"").ConfigureAwait(true);

            if (videoExitCode != 0)
            {
                ShowSyncError(L("Sync_ExtractErrorMsg"), videoStderr);
                return;
            }

            txtSyncStatus.Text = L("Sync_StatusConverting");

            // The whole WAV is converted to the same 44.1 kHz mono PCM format, so both signals
            // share one sample clock for correlation.
            var (wavExitCode, wavStderr) = await FFmpegRunner.RunFFmpegAsync(
                $"-i \"{_wavPath}\" {AnalysisWavEncodeArgs} " +
                $"-ar {AudioSyncAnalyzer.SampleRate} -ac 1 \"{wavTempPath}\"").ConfigureAwait(true);

            if (wavExitCode != 0)
            {
                ShowSyncError(L("Sync_ConvertErrorMsg"), wavStderr);
                return;
            }

            // 2) Compute the offset via cross-correlation (pure managed processing; does not block UI).
            txtSyncStatus.Text = L("Sync_StatusCorrelating");

            // Correlation runs on a pool thread. ConfigureAwait(true) brings the UI updates below
            // back to the dispatcher.
            var result = await Task.Run(
                () => AudioSyncAnalyzer.ComputeOffset(videoAudioPath, wavTempPath)).ConfigureAwait(true);

            _syncOffsetMs = result.OffsetMs;
            _syncReady = true;
            // A new detected offset restarts the manual adjustment at zero.
            SetManualAdjustMs(0);

            // On another tab the preview opens later, when Tab 2 is entered
            // (SwitchTabPlaybackAsync).
            if (tabMain.SelectedIndex == TabSyncIndex)
            {
                // If the user is already on Tab 2, open the preview now.
                txtSyncStatus.Text = L("Sync_StatusPreviewLoading");
                await OpenPreviewPlaybackAsync();
            }

            txtSyncStatus.Text = string.Format(
                L("Fmt_SyncComplete"),
                FormatSignedTime(TimeSpan.FromMilliseconds(_syncOffsetMs)),
                result.Correlation);
        }
        catch (Exception ex)
        {
            txtSyncStatus.Text = string.Format(L("Fmt_SyncError"), ex.Message);
        }
        finally
        {
            // Runs on success, error and early return, so the button text, the busy flag and the
            // temp files are always reset.
            progressTimer.Stop();
            btnSync.SetResourceReference(ContentControl.ContentProperty, "Btn_AutoSync");
            _isSyncing = false;
            btnLoadWav.IsEnabled = true;
            try { File.Delete(videoAudioPath); } catch { }
            try { File.Delete(wavTempPath); } catch { }
            UpdateSyncButtons(_playerHost.Player.State);
        }
    }

    private void ShowSyncError(string message, string stderr)
    {
        txtSyncStatus.Text = message;
        MessageBox.Show(this, message + "\n\n" + stderr, L("Sync_ErrorTitle"),
            MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Preview geometry from the synchronized offset: a non-negative offset starts the WAV that far in,
    /// a negative one starts the video that far past the In point.
    /// </summary>
    private (TimeSpan VideoPosition, TimeSpan AudioPosition, TimeSpan PresentationOffset) ComputePreviewGeometry(
        double combinedOffsetMs)
    {
        // Example with In 5 s: offset +1200 ms gives audio 1.2 s, video 5 s, presentation offset
        // 3.8 s. Offset -300 ms gives audio 0, video 5.3 s, presentation offset 5.3 s.
        TimeSpan inPoint = _inPoint ?? TimeSpan.Zero;
        TimeSpan videoPosition;
        TimeSpan audioPosition;
        if (combinedOffsetMs >= 0)
        {
            audioPosition = TimeSpan.FromMilliseconds(combinedOffsetMs);
            videoPosition = inPoint;
        }
        else
        {
            audioPosition = TimeSpan.Zero;
            videoPosition = inPoint + TimeSpan.FromMilliseconds(-combinedOffsetMs);
        }

        var presentationOffset = videoPosition - audioPosition;
        return (videoPosition, audioPosition, presentationOffset);
    }

    /// <summary>
    /// Preview-space duration: Tab-1 In/Out segment only (0..duration). Does not use full WAV or video container length.
    /// </summary>
    private TimeSpan PreviewDuration()
    {
        // Missing or reversed In/Out give zero. Callers treat zero as "no preview" and skip seeks
        // and the slider mapping.
        if (_inPoint is not { } inValue || _outPoint is not { } outValue || outValue <= inValue)
        {
            return TimeSpan.Zero;
        }

        return outValue - inValue;
    }

    private TimeSpan CurrentPreviewPos()
    {
        // Position relative to the preview's audio start.
        var (_, audioPosition, _) = ComputePreviewGeometry(_syncOffsetMs + _manualAdjustMs);
        // Player position counts on the WAV timeline. Subtracting the audio start gives preview
        // time, floored at zero before the audio start.
        var raw = _playerHost.Player.Position - audioPosition;
        return raw < TimeSpan.Zero ? TimeSpan.Zero : raw;
    }

    /// <summary>
    /// Opens the synchronized preview of the video and the external WAV at the start of the segment.
    /// </summary>
    private async Task OpenPreviewPlaybackAsync()
    {
        if (_videoPath == null || _wavPath == null)
        {
            return;
        }

        var (videoPosition, audioPosition, presentationOffset) =
            ComputePreviewGeometry(_syncOffsetMs + _manualAdjustMs);

        // Opened at the video start, then both streams are seeked together so audio and video
        // start at matching points.
        await _playerHost.OpenPreviewAsync(_videoPath, _wavPath, videoPosition);
        await _playerHost.SeekPreviewAsync(videoPosition, audioPosition);
        _playerHost.SetVideoPresentationOffset(presentationOffset);

        // Preview begins at the start of the segment.
        _previewOpen = true;
        UpdateActivePreviewButtons(_playerHost.Player.State);
        PreviewUpdateTimeDisplay();
    }

    /// <summary>
    /// Seeks within preview coordinates while preserving cross-media sync.
    /// </summary>
    private async Task SeekToPreviewPosAsync(TimeSpan previewPos)
    {
        var (videoPosition, audioPosition, presentationOffset) =
            ComputePreviewGeometry(_syncOffsetMs + _manualAdjustMs);
        // The same preview time is added to both starts, so the offset between them is preserved.
        await _playerHost.SeekPreviewAsync(videoPosition + previewPos, audioPosition + previewPos);
        _playerHost.SetVideoPresentationOffset(presentationOffset);
    }

    // ===== Preview transport (Tab 2, laid out like Tab 1) =====

    /// <summary>
    /// Seek slider of the preview: value maps onto 0..PreviewDuration().
    /// </summary>
    private Slider ActivePreviewSlider => sliderSeekSync;

    private TextBlock ActivePreviewTimeText => txtSyncTime;

    private void UpdateActivePreviewButtons(PlaybackState state) => UpdateSyncButtons(state);

    private void UpdatePreviewTransportButtons(
        Button play, Button pause, Button stop, Slider seek, PlaybackState state)
    {
        bool previewEnabled = _previewOpen && !_isSyncing;
        play.IsEnabled = previewEnabled && state != PlaybackState.Playing;
        pause.IsEnabled = previewEnabled && state == PlaybackState.Playing;
        // "is Playing or Paused" is one pattern, evaluated before &&, so Stop needs the preview
        // enabled and one of those two states.
        stop.IsEnabled = previewEnabled
            && state is PlaybackState.Playing or PlaybackState.Paused;
        play.SetResourceReference(
            ContentControl.ContentProperty,
            state == PlaybackState.Playing ? "Btn_Playing" : "Btn_Play");
        seek.IsEnabled = previewEnabled;
    }

    private async void BtnPreviewPlay_Click(object sender, RoutedEventArgs e)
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

    private async void BtnPreviewPause_Click(object sender, RoutedEventArgs e)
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

    private async void BtnPreviewStop_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _playerHost.StopAsync();
            await SeekToPreviewPosAsync(TimeSpan.Zero);
            ResetPreviewSeekUi();
            PreviewUpdateTimeDisplay();
        }
        catch (Exception ex)
        {
            ReportPlaybackError(ex);
        }
    }

    private void HandlePreviewKey(KeyEventArgs e)
    {
        if (!_previewOpen)
        {
            return;
        }

        // PreviewKeyDown runs before the TextBox receives the key; do not hijack Space/arrows while typing.
        if (Keyboard.FocusedElement is TextBoxBase)
        {
            return;
        }

        if (e.Key == Key.Space)
        {
            e.Handled = true;
            if (_playerHost.Player.State == PlaybackState.Playing)
            {
                BtnPreviewPause_Click(this, new RoutedEventArgs());
            }
            else
            {
                BtnPreviewPlay_Click(this, new RoutedEventArgs());
            }
        }
        else if (e.Key == Key.Left || e.Key == Key.Right)
        {
            e.Handled = true;
            PreviewStepBy(e.Key == Key.Left ? -App.Settings.StepMs : App.Settings.StepMs);
        }
    }

    private async void PreviewStepBy(int stepMs)
    {
        // Ignore steps while the previous step's seek is still running.
        if (_previewStepSeekBusy)
        {
            return;
        }

        var duration = PreviewDuration();
        if (duration <= TimeSpan.Zero)
        {
            return;
        }

        // Clamped to 0..segment length, like Tab 1's StepBy.
        var target = CurrentPreviewPos() + TimeSpan.FromMilliseconds(stepMs);
        if (target < TimeSpan.Zero)
        {
            target = TimeSpan.Zero;
        }

        if (target > duration)
        {
            target = duration;
        }

        _previewStepSeekBusy = true;
        try
        {
            await SeekToPreviewPosAsync(target);
            PreviewUpdateSeekUi(target, duration);
        }
        catch (Exception ex)
        {
            ReportPlaybackError(ex);
        }
        finally
        {
            _previewStepSeekBusy = false;
        }
    }

    private async void SliderSeekPreview_DragStarted(object sender, DragStartedEventArgs e)
    {
        _isScrubbingPreview = true;
        _resumePlayAfterPreviewScrub = _playerHost.Player.State == PlaybackState.Playing;
        if (_resumePlayAfterPreviewScrub)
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

    private async void SliderSeekPreview_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        _isScrubbingPreview = false;

        if (PreviewDuration() <= TimeSpan.Zero)
        {
            return;
        }

        // Converted in preview space, 0..PreviewDuration, not the media length.
        var target = SliderRatioToPreviewPos(((Slider)sender).Value);
        try
        {
            await SeekToPreviewPosAsync(target);
            if (_resumePlayAfterPreviewScrub)
            {
                _resumePlayAfterPreviewScrub = false;
                await _playerHost.PlayAsync();
            }
        }
        catch (Exception ex)
        {
            ReportPlaybackError(ex);
        }
    }

    private void SliderSeekPreview_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingPreviewSlider)
        {
            return;
        }

        // Dragging seeks via DragCompleted.
        if (!_previewOpen)
        {
            return;
        }

        var target = SliderRatioToPreviewPos(e.NewValue);
        PreviewUpdateTimeDisplayAt(target);

        // Track click (not mid-drag ticks): seek immediately.
        if (!_isScrubbingPreview)
        {
            // Not awaited, so rapid track clicks can issue overlapping seeks; exceptions from this
            // task are not observed.
            _ = SeekToPreviewPosAsync(target);
        }
    }

    /// <summary>
    /// Slider value -> preview-space position (0..PreviewDuration()).
    /// </summary>
    private TimeSpan SliderRatioToPreviewPos(double sliderValue) =>
        TimeSpan.FromTicks((long)(PreviewDuration().Ticks * (sliderValue / SeekSliderTicks)));

    // ===== Tab 2: manual sync adjustment =====

    private void InitializeSyncAdjustControls()
    {
        sliderSyncAdjust.Minimum = -SyncAdjustRangeMs;
        sliderSyncAdjust.Maximum = SyncAdjustRangeMs;
        sliderSyncAdjust.TickFrequency = SyncAdjustCoarseStepMs;

        // Keyboard Left/Right uses coarse steps; PageUp/PageDown use large steps.
        sliderSyncAdjust.SmallChange = SyncAdjustCoarseStepMs;
        sliderSyncAdjust.LargeChange = SyncAdjustLargeStepMs;
        txtSyncAdjust.Text = FormatSignedMs(0);

        // Tooltips show the button step.
        btnSyncAdjustMinus.ToolTip = FormatSignedMs(-SyncAdjustCoarseStepMs);
        btnSyncAdjustPlus.ToolTip = FormatSignedMs(SyncAdjustCoarseStepMs);
    }

    private void SetManualAdjustMs(double ms)
    {
        // Clamped to the slider bounds, ±SyncAdjustRangeMs, whatever the caller passes.
        ms = Math.Clamp(ms, sliderSyncAdjust.Minimum, sliderSyncAdjust.Maximum);
        _manualAdjustMs = ms;
        _updatingSyncAdjust = true;
        try
        {
            sliderSyncAdjust.Value = ms;
        }
        finally
        {
            _updatingSyncAdjust = false;
        }

        txtSyncAdjust.Text = FormatSignedMs(ms);
        UpdateSyncOffsetText();
        // Only the presentation offset is updated; the audio position is not re-seeked here.
        ApplyManualAdjustToPreview();
    }

    private void SliderSyncAdjust_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingSyncAdjust)
        {
            return;
        }

        SetManualAdjustMs(e.NewValue);
    }

    private void SliderSyncAdjust_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Handle even when disabled so the wheel never leaks to the parent controls.
        e.Handled = true;
        if (!sliderSyncAdjust.IsEnabled)
        {
            return;
        }

        // Wheel: coarse by default, Ctrl for fine.
        double step = Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
            ? SyncAdjustFineStepMs
            : SyncAdjustCoarseStepMs;
        // Only the wheel direction counts. One notch of any size moves 10 ms, or 1 ms with Ctrl.
        SetManualAdjustMs(_manualAdjustMs + Math.Sign(e.Delta) * step);
    }

    private void BtnSyncAdjustMinus_Click(object sender, RoutedEventArgs e)
    {
        SetManualAdjustMs(_manualAdjustMs - SyncAdjustCoarseStepMs);
    }

    private void BtnSyncAdjustPlus_Click(object sender, RoutedEventArgs e)
    {
        SetManualAdjustMs(_manualAdjustMs + SyncAdjustCoarseStepMs);
    }

    private void BtnSyncAdjustReset_Click(object sender, RoutedEventArgs e)
    {
        SetManualAdjustMs(0);
    }

    private void ApplyManualAdjustToPreview()
    {
        if (!_previewOpen)
        {
            return;
        }

        // Apply the combined detected + manual offset to the running preview.
        var (_, _, presentationOffset) = ComputePreviewGeometry(_syncOffsetMs + _manualAdjustMs);
        _playerHost.SetVideoPresentationOffset(presentationOffset);
    }

    // ===== Tab 2: extract the synced clip and WAV for Tab 3 =====

    private async void BtnExtract_Click(object sender, RoutedEventArgs e)
    {
        await ExtractForMuxAsync();
    }

    private async Task ExtractForMuxAsync()
    {
        if (_videoPath == null || _wavPath == null || _inPoint is not { } inPoint || _outPoint is not { } outPoint)
        {
            return;
        }

        string videoPath = _videoPath;
        string? dir = Path.GetDirectoryName(videoPath);
        // A path without a directory part has nowhere to write the outputs, so extract does
        // nothing.
        if (string.IsNullOrEmpty(dir))
        {
            return;
        }

        string baseName = Path.GetFileNameWithoutExtension(videoPath);
        // Disabled before the first await, so a second click cannot start another extract.
        btnExtract.IsEnabled = false;
        var videoCodec = await FFmpegRunner.DetectVideoCodecAsync(videoPath, CancellationToken.None);
        // These codecs are re-encoded and written as .mkv. Everything else is stream-copied into
        // the source's own extension.
        bool needsReencode = VideoCodecNeedsReencodeForMkv(videoCodec);
        string videoExtension = needsReencode ? MkvFileExtension : Path.GetExtension(videoPath);
        // Fixed names next to the source; an earlier extract of the same file is overwritten (-y).
        string videoOutPath = Path.Combine(dir, baseName + ExtractedSyncSuffix + videoExtension);
        string wavOutPath = Path.Combine(dir, baseName + ExtractedSyncSuffix + WavFileExtension);

        txtSyncStatus.Text = L(needsReencode ? "Sync_ExtractRunningReencode" : "Sync_ExtractRunning");
        try
        {
            string videoArgs = needsReencode ? await BuildReencodeVideoArgsAsync(videoPath) : VideoCopyArgs;
            var (videoExitCode, videoStderr) = await FFmpegRunner.RunFFmpegAsync(
                BuildExtractVideoArgs(videoPath, inPoint, outPoint, videoOutPath, videoArgs),
                needsReencode ? MuxReencodeTimeoutSeconds : ExtractTimeoutSeconds);
            if (videoExitCode != 0)
            {
                ShowSyncError(L("Sync_ExtractForMuxErrorMsg"), videoStderr);
                return;
            }

            // Uses the current detected + manual offset, the same value the preview shows.
            var (wavExitCode, wavStderr) = await FFmpegRunner.RunFFmpegAsync(
                BuildSyncWavArgs(_wavPath, inPoint, outPoint, _syncOffsetMs + _manualAdjustMs, wavOutPath, _wavCodec),
                ExtractTimeoutSeconds);
            if (wavExitCode != 0)
            {
                ShowSyncError(L("Sync_ExtractForMuxErrorMsg"), wavStderr);
                return;
            }

            // Set only after both steps succeed; a failure leaves _extracted null, which keeps Tab
            // 3 in its "need extract" state.
            _extracted = new ExtractedSources(videoOutPath, wavOutPath, dir, baseName);
            txtSyncStatus.Text = string.Format(L("Fmt_ExtractComplete"), dir);
            // Switching tabs triggers TabMain_SelectionChanged, which rescans the mux inputs.
            tabMain.SelectedIndex = TabMuxIndex;
        }
        catch (Exception ex)
        {
            ShowSyncError(L("Sync_ExtractForMuxErrorMsg"), ex.Message);
        }
        finally
        {
            UpdateSyncButtons(_playerHost.Player.State);
        }
    }

    private static string BuildExtractVideoArgs(
        string videoPath, TimeSpan inPoint, TimeSpan outPoint, string outputPath, string videoArgs)
    {
        var duration = outPoint - inPoint;
        // -ss and -t before -i apply to the input. -an drops the camera audio, so the clip carries
        // video only.
        return $"-ss {FFmpegRunner.FormatSeconds(inPoint.TotalSeconds)} " +
               $"-t {FFmpegRunner.FormatSeconds(duration.TotalSeconds)} " +
               $"-i \"{videoPath}\" {videoArgs} -an -avoid_negative_ts make_zero -y \"{outputPath}\"";
    }

    private static string BuildSyncWavArgs(
        string wavPath, TimeSpan inPoint, TimeSpan outPoint, double syncOffsetMs, string outputPath, string? wavCodec)
    {
        string Cut(double? wavStartSeconds, TimeSpan duration, string delayFilter = "")
        {
            string seekArg = wavStartSeconds is { } start ? "-ss " + FFmpegRunner.FormatSeconds(start) + " " : "";
            return seekArg +
                   $"-i \"{wavPath}\" -t {FFmpegRunner.FormatSeconds(duration.TotalSeconds)} {OutputWavEncodeArgs(wavCodec, delayFilter)} \"{outputPath}\"";
        }

        var segment = outPoint - inPoint;
        // Example: segment 10 s. Offset +1500 ms gives "-ss 1.5 -t 10". Offset -2000 ms gives no
        // seek, 2 s of leading silence and "-t 10".
        if (syncOffsetMs >= 0)
        {
            // The segment starts this far into the WAV.
            return Cut(syncOffsetMs / 1000.0, segment);
        }

        // The WAV starts after In: it is taken from its start behind silence as long as the gap,
        // so it lines up with the clip, which starts at In.
        return Cut(null, segment, ",adelay=" + FFmpegRunner.FormatSeconds(-syncOffsetMs) + ":all=1");
    }

    // ===== Tab 2: buttons and texts =====

    private void UpdateSyncButtons(PlaybackState state)
    {
        // Needs a WAV and both marks, but not their order; BtnSync_Click checks In < Out.
        btnSync.IsEnabled = _wavPath != null && !_isSyncing && _inPoint.HasValue && _outPoint.HasValue;
        UpdatePreviewTransportButtons(btnSyncPlay, btnSyncPause, btnSyncStop, sliderSeekSync, state);

        // Adjustment and extract require a finished Auto sync and are locked while another sync
        // runs.
        bool adjustEnabled = _syncReady && !_isSyncing;
        sliderSyncAdjust.IsEnabled = adjustEnabled;
        btnSyncAdjustMinus.IsEnabled = adjustEnabled;
        btnSyncAdjustPlus.IsEnabled = adjustEnabled;
        btnSyncAdjustReset.IsEnabled = adjustEnabled;
        btnExtract.IsEnabled = adjustEnabled && _videoPath != null && _wavPath != null;
    }

    private string? ComposeVideoInfoText()
    {
        if (_videoPath == null || _inPoint is not { } inValue || _outPoint is not { } outValue)
        {
            return null;
        }

        return string.Format(L("Fmt_SyncVideoInfo"), Path.GetFileName(_videoPath), FormatTime(inValue), FormatTime(outValue));
    }

    private string? ComposeWavInfoText(bool includeOffset)
    {
        if (_wavPath == null)
        {
            return null;
        }

        string text = string.Format(L("Fmt_SyncWavInfo"), Path.GetFileName(_wavPath));
        if (includeOffset && _syncReady)
        {
            var offset = TimeSpan.FromMilliseconds(_syncOffsetMs + _manualAdjustMs);
            text = text + "  " + string.Format(L("Fmt_SyncOffset"), FormatSignedTime(offset));
        }

        return text;
    }

    private void RefreshSyncSourceInfo()
    {
        var videoInfo = ComposeVideoInfoText();
        if (videoInfo != null)
        {
            txtSyncVideoInfo.Text = videoInfo;
        }
        else
        {
            txtSyncVideoInfo.SetResourceReference(TextBlock.TextProperty, "Sync_NoInOut");
        }

        var wavInfo = ComposeWavInfoText(includeOffset: false);
        if (wavInfo != null)
        {
            txtSyncWavInfo.Text = wavInfo;
            return;
        }

        txtSyncWavInfo.SetResourceReference(TextBlock.TextProperty, "Sync_NoWav");
    }

    private void UpdateSyncOffsetText()
    {
        if (_syncReady)
        {
            var offset = TimeSpan.FromMilliseconds(_syncOffsetMs + _manualAdjustMs);
            txtSyncOffset.Text = string.Format(L("Fmt_SyncOffset"), FormatSignedTime(offset));
            return;
        }

        txtSyncOffset.SetResourceReference(TextBlock.TextProperty, "Lbl_SyncOffsetNone");
    }

    private void ResetPreviewSeekUi()
    {
        _updatingPreviewSlider = true;
        try
        {
            sliderSeekSync.Value = 0;
        }
        finally
        {
            _updatingPreviewSlider = false;
        }
    }

    private void PreviewUpdateSeekUi(TimeSpan previewPos, TimeSpan previewDuration)
    {
        _updatingPreviewSlider = true;
        try
        {
            ActivePreviewSlider.Value = previewDuration > TimeSpan.Zero
                ? Math.Clamp(previewPos.Ticks / (double)previewDuration.Ticks * SeekSliderTicks, 0, SeekSliderTicks)
                : 0;
        }
        finally
        {
            _updatingPreviewSlider = false;
        }

        PreviewUpdateTimeDisplayAt(previewPos);
    }

    private void PreviewUpdateTimeDisplay()
    {
        PreviewUpdateTimeDisplayAt(CurrentPreviewPos());
    }

    private void PreviewUpdateTimeDisplayAt(TimeSpan previewPos)
    {
        ActivePreviewTimeText.Text = FormatTime(previewPos) + " / " + FormatTime(PreviewDuration());
    }

    private void RefreshSyncDynamicTexts()
    {
        RefreshSyncSourceInfo();
        UpdateSyncOffsetText();
        txtSyncAdjust.Text = FormatSignedMs(_manualAdjustMs);
        PreviewUpdateTimeDisplay();
    }

    private static string FormatSignedMs(double ms)
    {
        return $"{ms:+0;-0;0}ms";
    }

    private static string FormatSignedTime(TimeSpan ts)
    {
        return ts < TimeSpan.Zero ? "-" + FormatTime(-ts) : FormatTime(ts);
    }
}
