/*
 * Handles language switching and the menu items for the external audio editor path, the user data
 * folder, the help page and the About box. A language change sets the localization culture, saves
 * it in App.Settings, then refreshes the menu checks and each tab's texts. Those texts were built
 * with string.Format and do not follow resource references. L is the localized string lookup used
 * by all the window's partial files.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using GuitarVideoBuilder2.Configuration;
using GuitarVideoBuilder2.Localization;
using GuitarVideoBuilder2.Playback;
using Microsoft.Win32;

namespace GuitarVideoBuilder2;

public partial class MainWindow
{
    private static string L(string key) => LocalizationService.L(key);

    private void MenuLangJa_Click(object sender, RoutedEventArgs e) => SwitchLanguage(CultureJa);

    private void MenuLangEn_Click(object sender, RoutedEventArgs e) => SwitchLanguage(CultureEn);

    private void SwitchLanguage(string cultureName)
    {
        // The culture is set first, so that every refresh call below reads strings through L in
        // the new language.
        LocalizationService.Instance.SetCulture(CultureInfo.GetCultureInfo(cultureName));
        App.Settings.Language = cultureName;
        // The setting is saved immediately instead of on window close.
        App.Settings.Save();

        UpdateLanguageMenuChecks();
        UpdateAudioEditorPathMenuText();
        RefreshTab1DynamicTexts();
        RefreshSyncDynamicTexts();
        RefreshMuxDynamicTexts();
        RefreshOutputDynamicTexts();
    }

    private void UpdateLanguageMenuChecks()
    {
        var currentCulture = LocalizationService.Instance.CurrentCulture;
        // Matching is by culture name; any other current culture leaves both items unchecked.
        menuLangJa.IsChecked = currentCulture.Name == CultureJa;
        menuLangEn.IsChecked = currentCulture.Name == CultureEn;
    }

    private void MenuAudioEditorPath_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = L("Dlg_AudioEditorPath_Title"),
            Filter = L("Dlg_AudioEditorPath_Filter"),
            FileName = App.Settings.AudioEditorPath ?? string.Empty
        };

        // Cancelling keeps the current editor path.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The path is stored without a check here; the editor button checks that the file exists
        // before launching.
        App.Settings.AudioEditorPath = dialog.FileName;
        App.Settings.Save();
        UpdateAudioEditorPathMenuText();
    }

    private void UpdateAudioEditorPathMenuText()
    {
        var path = App.Settings.AudioEditorPath;
        // Only the file name appears in the menu header; an unset path shows the localized
        // placeholder.
        string fileName = string.IsNullOrEmpty(path) ? L("Menu_AudioEditorPath_NotSet") : Path.GetFileName(path);
        menuAudioEditorPath.Header = string.Format(L("Fmt_MenuAudioEditorPath"), fileName);
    }


    private void MenuUserDataFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so the shell has an existing folder to open.
            Directory.CreateDirectory(AppSettings.AppDataDirectory);
            Process.Start(new ProcessStartInfo
            {
                FileName = AppSettings.AppDataDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, string.Format(L("Msg_UserDataFolderOpenFailed"), ex.Message), L("App_Title"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void MenuHelpReadMe_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Static link to the guide; not localized.
            Process.Start(new ProcessStartInfo { FileName = ReadMeUrl, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, string.Format(L("Msg_ReadMeOpenFailed"), ex.Message), L("App_Title"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    private void MenuHelpAbout_Click(object sender, RoutedEventArgs e)
    {
        // With Owner set, the modal About box stays above the main window.
        new AboutWindow { Owner = this }.ShowDialog();
    }
}
