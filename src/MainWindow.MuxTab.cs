/*
 * Drives the third tab, which joins a video file and a WAV into one output file through FFmpeg.
 * Entering the tab or pressing refresh rescans the folder recorded by the last extract
 * (_extracted) for the "_sync" files. It fills the two path boxes and, when several WAVs match, a
 * picker whose Tag holds their full paths. The run button is enabled only while both boxes name
 * existing files. Running probes the video codec to choose between stream copy and an x264
 * re-encode, and between a .mov and an .mkv container. It then asks for the output path, switches
 * playback to shared WASAPI and runs one FFmpeg mux that copies the audio.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using GuitarVideoBuilder2.Media;
using GuitarVideoBuilder2.Playback;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace GuitarVideoBuilder2;

/// <summary>
/// Tab 3: mux extracted video + WAV, re-encoding the video only where the codec requires it.
/// </summary>
public partial class MainWindow
{
    // ---- Tab 3 (video + audio mux) ----

    private void InitializeMuxControls()
    {
        // The picker is shown only when a scan finds more than one WAV, so it starts hidden.
        btnMuxRun.IsEnabled = false;
        cmbMuxWavCandidates.Visibility = Visibility.Collapsed;
    }

    private void RefreshMuxDynamicTexts()
    {
        // SetResourceReference bindings refresh automatically.
    }

    /// <summary>
    /// Rescans the extract folder for mux inputs when Tab 3 is shown.
    /// </summary>
    private void RefreshMuxTabUi()
    {
        ScanForMuxInputs();
        UpdateMuxStatus();
    }

    private void ScanForMuxInputs()
    {
        // Without an extract result there is no folder to scan, so the boxes keep whatever was
        // browsed and only the button state is re-evaluated.
        if (_extracted == null)
        {
            UpdateMuxRunButton();
            return;
        }

        // The extracted clip keeps the source extension, or .mkv when the extract re-encoded, so
        // the extension comes from the recorded path. Example: base "take1" with ".mp4" looks for
        // take1_sync.mp4 in the same folder.
        string videoExtension = Path.GetExtension(_extracted.VideoPath);
        var videoCandidate = Path.Combine(
            _extracted.Directory,
            _extracted.BaseName + ExtractedSyncSuffix + videoExtension);
        // If that file is gone, the video box is left as it was.
        if (File.Exists(videoCandidate))
        {
            txtMuxVideoPath.Text = videoCandidate;
        }

        // The WAV loaded on Tab 2 is excluded by file name, compared case-insensitively, so only
        // derived WAVs are offered; with no WAV loaded nothing is excluded.
        var originalWavName = _wavPath != null ? Path.GetFileName(_wavPath) : null;
        string[] wavCandidates;
        try
        {
            // "BaseName*.wav" matches the base name followed by anything, and results are ordered
            // newest first by last-write time, so a WAV just re-saved in an editor comes first.
            wavCandidates = Directory
                .GetFiles(_extracted.Directory, _extracted.BaseName + "*.wav")
                .Where(p => originalWavName == null
                            || !string.Equals(Path.GetFileName(p), originalWavName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .ToArray();
        }
        catch
        {
            // Any failure to list the folder is treated as having no candidates.
            wavCandidates = Array.Empty<string>();
        }

        cmbMuxWavCandidates.Items.Clear();
        switch (wavCandidates.Length)
        {
            case 0:
                cmbMuxWavCandidates.Visibility = Visibility.Collapsed;
                // Keep whatever WAV path is already set.
                break;

            // A single candidate is taken directly without showing the picker.
            case 1:
                txtMuxWavPath.Text = wavCandidates[0];
                cmbMuxWavCandidates.Visibility = Visibility.Collapsed;
                break;

            default:
                foreach (var path in wavCandidates)
                {
                    cmbMuxWavCandidates.Items.Add(Path.GetFileName(path));
                }

                // Tag keeps the full paths in the same order as the displayed names, so the
                // selection handler can map SelectedIndex back to a path.
                cmbMuxWavCandidates.Tag = wavCandidates;
                cmbMuxWavCandidates.SelectedIndex = 0;
                txtMuxWavPath.Text = wavCandidates[0];
                cmbMuxWavCandidates.Visibility = Visibility.Visible;
                break;
        }

        UpdateMuxRunButton();
    }

    private void UpdateMuxRunButton()
    {
        // Rechecked on each call, so a file deleted after a scan disables the button the next time
        // a path changes or the tab refreshes.
        btnMuxRun.IsEnabled =
            !string.IsNullOrEmpty(txtMuxVideoPath.Text) && File.Exists(txtMuxVideoPath.Text) &&
            !string.IsNullOrEmpty(txtMuxWavPath.Text) && File.Exists(txtMuxWavPath.Text);
    }

    private void UpdateMuxStatus()
    {
        if (_extracted == null)
        {
            // A resource reference follows later language switches; the formatted text below stays
            // in the language it was built in.
            txtMuxStatus.SetResourceReference(TextBlock.TextProperty, "Mux_NeedExtract");
            return;
        }

        txtMuxStatus.Text = string.Format(L("Fmt_MuxScanned"), _extracted.Directory);
    }

    private void BtnMuxRefresh_Click(object sender, RoutedEventArgs e)
    {
        ScanForMuxInputs();
        UpdateMuxStatus();
    }

    private void CmbMuxWavCandidates_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The range check skips the -1 index that appears while Items.Clear empties the picker
        // during a rescan.
        if (cmbMuxWavCandidates.Tag is string[] candidates
            && cmbMuxWavCandidates.SelectedIndex >= 0
            && cmbMuxWavCandidates.SelectedIndex < candidates.Length)
        {
            txtMuxWavPath.Text = candidates[cmbMuxWavCandidates.SelectedIndex];
            UpdateMuxRunButton();
        }
    }

    private void BtnMuxBrowseVideo_Click(object sender, RoutedEventArgs e)
    {
        // Builds "*.mp4;*.mov;...;*.mkv" from the supported list plus .mkv, because a re-encoded
        // extract output is an .mkv.
        string filter = string.Join(";", MuxVideoExtensionList.Select(ext => "*" + ext));
        var dlg = new OpenFileDialog
        {
            Title = L("Mux_VideoDialog_Title"),
            Filter = string.Format(L("Fmt_OpenVideoDialog_Filter"), filter),
            InitialDirectory = _extracted?.Directory ?? string.Empty
        };

        if (dlg.ShowDialog(this) == true)
        {
            txtMuxVideoPath.Text = dlg.FileName;
            UpdateMuxRunButton();
        }
    }

    private void BtnMuxBrowseWav_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = L("Mux_WavDialog_Title"),
            Filter = L("WavDialog_Filter"),
            InitialDirectory = _extracted?.Directory ?? string.Empty
        };

        if (dlg.ShowDialog(this) == true)
        {
            txtMuxWavPath.Text = dlg.FileName;
            UpdateMuxRunButton();
        }
    }

    private async void BtnMuxAudioEditor_Click(object sender, RoutedEventArgs e)
    {
        var exePath = App.Settings.AudioEditorPath;
        if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
        {
            MessageBox.Show(
                this,
                L("Msg_AudioEditorPathNotSet"),
                L("App_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Opens the WAV written by the last extract, not the path shown in the WAV box.
        var wavToOpen = _extracted?.WavPath;
        if (wavToOpen == null || !File.Exists(wavToOpen))
        {
            MessageBox.Show(
                this,
                L("Msg_NoSyncWav"),
                L("App_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The output is switched before the editor starts; the result decides whether the notice
        // panel is shown.
        bool switchedSink = await SwitchToWasapiSharedForExternalToolAsync();

        try
        {
            // The path is quoted so it reaches the editor as one argument even with spaces; a
            // failure to start lands in the catch below.
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = $"\"{wavToOpen}\"",
                UseShellExecute = true
            });

            if (switchedSink)
            {
                pnlWasapiSwitchInfo.Visibility = Visibility.Visible;
            }

            txtMuxStatus.SetResourceReference(TextBlock.TextProperty, "Mux_AudioEditorLaunched");
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                string.Format(L("Msg_AudioEditorLaunchFailed"), ex.Message),
                L("App_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void BtnMuxRun_Click(object sender, RoutedEventArgs e)
    {
        var videoIn = txtMuxVideoPath.Text;
        var wavIn = txtMuxWavPath.Text;

        // The files may have vanished since the button was enabled; this returns silently.
        if (!File.Exists(videoIn) || !File.Exists(wavIn))
        {
            return;
        }

        // ConfigureAwait(true) keeps the continuations on the UI thread, which the dialog and
        // controls below need.
        var videoCodec = await FFmpegRunner.DetectVideoCodecAsync(videoIn, CancellationToken.None).ConfigureAwait(true);
        bool needsReencode = VideoCodecNeedsReencodeForMkv(videoCodec);
        // Stream copy keeps a .mov container for .mov input, or for a rotated stream whose codec MOV can carry.
        bool useMov = !needsReencode
            && (IsMovInput(videoIn)
                || (VideoCodecCanCopyToMov(videoCodec)
                    && await FFmpegRunner.HasDisplayRotationAsync(videoIn, CancellationToken.None).ConfigureAwait(true)));
        // Rotation is probed only when the codec can be copied into MOV. Example: an .mp4 with
        // h264 and a rotation flag gives .mov, without the flag .mkv; a wmv3 input is re-encoded
        // and always gives .mkv.
        string outputVideoFormat = useMov ? MovFileExtension : MkvFileExtension;
        var filterKey = useMov ? "MuxDialog_Filter_Mov" : "MuxDialog_Filter";

        var dlg = new SaveFileDialog
        {
            Title = L("MuxDialog_Title"),
            Filter = L(filterKey),
            DefaultExt = outputVideoFormat,
            FileName = (_extracted?.BaseName ?? Path.GetFileNameWithoutExtension(videoIn))
                       + MuxOutputSuffix + outputVideoFormat,
            InitialDirectory = _extracted?.Directory ?? Path.GetDirectoryName(videoIn) ?? string.Empty
        };

        // Cancelling here leaves the audio output untouched.
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        // Switch the sink only after the user confirmed the output path.
        if (await SwitchToWasapiSharedForExternalToolAsync())
        {
            pnlWasapiSwitchInfo.Visibility = Visibility.Visible;
        }

        // The finally re-evaluates the button from the path boxes instead of simply re-enabling
        // it.
        btnMuxRun.IsEnabled = false;
        txtMuxStatus.SetResourceReference(TextBlock.TextProperty,
            needsReencode ? "Mux_RunningReencode" : "Mux_Running");

        try
        {
            // The WAV is copied as-is (-c:a copy).
            var videoEncodeArgs = needsReencode
                ? await BuildReencodeVideoArgsAsync(videoIn).ConfigureAwait(true)
                : VideoCopyArgs;
            // Re-encoding gets 1800 s, stream copy 900 s.
            int timeoutSeconds = needsReencode ? MuxReencodeTimeoutSeconds : MuxTimeoutSeconds;
            var (exitCode, stderr) = await FFmpegRunner.RunFFmpegAsync(
                BuildMuxArgs(videoIn, wavIn, dlg.FileName, videoEncodeArgs),
                timeoutSeconds).ConfigureAwait(true);

            // A non-zero exit shows FFmpeg's stderr; the return still passes through finally, so
            // the button state is restored.
            if (exitCode != 0)
            {
                MessageBox.Show(this, string.Format(L("Msg_MuxFailed"), stderr),
                    L("App_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            txtMuxStatus.Text = string.Format(L("Fmt_MuxComplete"), dlg.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, string.Format(L("Msg_MuxFailed"), ex.Message),
                L("App_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            UpdateMuxRunButton();
        }
    }

    /// <summary>
    /// Muxes the first video stream of the video file with the first audio stream of the WAV; audio is copied.
    /// </summary>
    private static string BuildMuxArgs(string videoPath, string audioPath, string outputPath, string videoArgs)
    {
        // Example for a copy: -i "a.mp4" -i "a_sync.wav" -map 0:v:0 -map 1:a:0 -c:v copy -c:a copy
        // -avoid_negative_ts make_zero -y "out.mkv"; -y lets FFmpeg overwrite without prompting.
        return $"-i \"{videoPath}\" -i \"{audioPath}\" -map 0:v:0 -map 1:a:0 {videoArgs} {AudioCopyArgs} " +
               $"-avoid_negative_ts make_zero -y \"{outputPath}\"";
    }

    private static async Task<string> BuildReencodeVideoArgsAsync(string videoPath)
    {
        // When detection returns null, 30.0 is formatted with the invariant culture as "30.0", so
        // the arguments end in "-r 30.0" and never "30,0" under comma-decimal locales.
        var frameRate = await FFmpegRunner.DetectVideoFrameRateAsync(videoPath, CancellationToken.None)
            ?? FallbackReencodeFps.ToString("F1", CultureInfo.InvariantCulture);
        return VideoReencodeMkvArgs + " -r " + frameRate;
    }

    private static bool VideoCodecNeedsReencodeForMkv(string? codec)
    {
        // The names are FFmpeg codec names; a null codec (detection failed) means stream copy.
        return codec is "wmv3" or "wmv2" or "vc1";
    }

    private static bool VideoCodecCanCopyToMov(string? codec)
    {
        return codec is "h264" or "hevc" or "mpeg4" or "prores" or "mjpeg";
    }

    private static bool IsMovInput(string videoPath)
    {
        // The comparison ignores case, so ".MOV" also counts as MOV input.
        return Path.GetExtension(videoPath).Equals(MovFileExtension, StringComparison.OrdinalIgnoreCase);
    }
}
