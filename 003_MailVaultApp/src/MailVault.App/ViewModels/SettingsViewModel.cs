/*
 * The settings screen's view model: it mirrors AppState.Settings and AppState.Archive into
 * bindable properties and exposes commands that change them. Child view models for automation,
 * web, AI, updates and OAuth are created once, and Refresh reloads them together with archive
 * status and statistics. Setters and commands write changes to AppState.Settings and save them
 * immediately. Protection commands follow one pattern: a password dialog, a call on the archive
 * (often inside Ui.RunWithProgress), a recovery-key window when a new key is issued, then Refresh.
 */
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailVault.App.Dialogs;
using MailVault.App.Services;
using MailVault.App.Localization;
using MailVault.Core;
using Microsoft.Win32;

namespace MailVault.App.ViewModels;

/// <summary>Settings: all later management of the archive.</summary>
public partial class SettingsViewModel : ObservableObject
{
    /// <summary>Automation settings.</summary>
    public AutomationSettingsViewModel Automation { get; } = new();

    /// <summary>Settings for the local web client.</summary>
    public WebSettingsViewModel Web { get; } = new();

    /// <summary>Settings for the AI connection.</summary>
    public AiSettingsViewModel Ai { get; } = new();

    /// <summary>Updates.</summary>
    public UpdateViewModel Updates { get; } = new();

    /// <summary>Signing in to mailboxes via OAuth.</summary>
    public OAuthSettingsViewModel OAuth { get; } = new();

    /// <summary>
    /// Read straight from AppSettings on each access, so nothing here stores or refreshes it.
    /// </summary>
    public bool IsPortable => AppSettings.IsPortable;

    // ----- Appearance -----

    /// <summary>0 = like Windows · 1 = light · 2 = dark — in the order of the selection box.</summary>
    public int ThemeIndex
    {
        // A stored value other than "light" or "dark", including "system", an empty string or an
        // unknown value, shows as 0; for example "dark" gives 2.
        get => AppState.Settings.Theme switch
        {
            "light" => 1,
            "dark" => 2,
            _ => 0,
        };
        set
        {
            // An index outside 1 and 2, such as -1 or 5, is stored as "system".
            var theme = value switch
            {
                1 => "light",
                2 => "dark",
                _ => "system",
            };
            // When the binding writes back the current value, this returns before saving,
            // reapplying the theme or raising the change again.
            if (theme == AppState.Settings.Theme) return;
            AppState.Settings.Theme = theme;
            AppState.Settings.Save();
            // Unlike the language, the theme is applied at once.
            ThemeManager.SetMode(theme);
            OnPropertyChanged(nameof(ThemeIndex));
        }
    }

    /// <summary>Language of the program interface; saved, and takes effect after a restart.</summary>
    public int LanguageIndex
    {
        // IndexOf returns -1 for a code not in the list, and Max turns that into 0 ("system"); for
        // example "fr" gives 3.
        get => Math.Max(0, Array.IndexOf(LanguageCodes, AppState.Settings.Language));
        set
        {
            // Clamp keeps the index inside the array, so 7 selects "es" and -2 selects "system".
            var language = LanguageCodes[Math.Clamp(value, 0, LanguageCodes.Length - 1)];
            if (language == AppState.Settings.Language) return;
            AppState.Settings.Language = language;
            AppState.Settings.Save();
            OnPropertyChanged(nameof(LanguageIndex));
        }
    }

    /// <summary>
    /// Positions here are the selection box indices, so the order must match the box.
    /// </summary>
    private static readonly string[] LanguageCodes = ["system", "de", "en", "fr", "es"];

    [RelayCommand]
    private void RestartApp() => App.Current.Restart();

    /// <summary>
    /// The toolkit generates public properties from these fields, and Refresh fills them from the
    /// archive and the settings.
    /// </summary>
    [ObservableProperty] private string _dataDirectory = "";
    [ObservableProperty] private bool _isProtected;
    [ObservableProperty] private bool _recoveryKeyMissing;
    [ObservableProperty] private bool _blockExternalContent;
    [ObservableProperty] private string _statsText = "";
    /// <summary>Selected tab.</summary>
    [ObservableProperty] private int _selectedTab;

    /// <summary>
    /// Block external content. The switch is saved immediately.
    /// </summary>
    partial void OnBlockExternalContentChanged(bool value)
    {
        // Refresh assigns BlockExternalContent from the settings, which triggers this handler; the
        // guard skips a save when nothing changed.
        if (AppState.Settings.BlockExternalContent == value) return;
        AppState.Settings.BlockExternalContent = value;
        AppState.Settings.Save();
    }

    /// <summary>Reloads the display.</summary>
    public void Refresh()
    {
        Automation.Refresh();
        Web.Refresh();
        Ai.Refresh();
        Updates.Refresh();
        OAuth.Refresh();
        DataDirectory = AppState.Archive.DataDirectory;
        IsProtected = AppState.Archive.IsProtected;
        // The warning applies only to a protected archive whose recovery key was never marked as
        // exported.
        RecoveryKeyMissing = IsProtected && !AppState.Archive.RecoveryKeyExported;
        BlockExternalContent = AppState.Settings.BlockExternalContent;

        // Statistics are read again on every refresh, so the text reflects imports and compaction.
        var stats = AppState.Archive.GetStats();
        StatsText = L.F("Settings_Stats", stats.MessageCount, Ui.FormatSize(stats.TotalMessageBytes), Ui.FormatSize(stats.DatabaseFileBytes));
    }

    [RelayCommand] private void OpenDataDirectory() => Ui.OpenWithShell(DataDirectory);

    [RelayCommand]
    private void ChangeDataDirectory()
    {
        // No automatic move — only switch here.
        var dialog = new OpenFolderDialog { Title = L.T("Settings_PickArchive") };
        // Cancelling leaves the saved location unchanged.
        if (dialog.ShowDialog() != true) return;
        // Only the setting is written; AppState.Archive is not reopened here.
        AppState.Settings.DataDirectory = dialog.FolderName;
        AppState.Settings.Save();
        Ui.Info(L.T("Settings_LocationChanged"));
    }

    /// <summary>Import another archive into the current one, or switch to another archive.</summary>
    [RelayCommand]
    private void ImportArchive()
    {
        var dialog = new ImportArchiveWindow(AppState.Archive.DataDirectory) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;

        // A switch only saves the chosen folder as the data directory and offers a restart,
        // without merging anything.
        if (dialog.SwitchToArchive)
        {
            // Switch archives instead of importing.
            AppState.Settings.DataDirectory = dialog.SourceDirectory;
            AppState.Settings.Save();
            if (Ui.Confirm(L.T("ImportArchive_RestartNow"))) App.Current.Restart();
            else Ui.Info(L.T("Settings_LocationChanged"));
            return;
        }

        // The source folder and credentials are copied into locals before the dialog is left
        // behind, so the progress lambda captures plain values.
        var source = dialog.SourceDirectory;
        var credentials = dialog.Credentials;
        Ui.RunWithProgress(L.T("ImportArchive_RunTitle"),
            async (p, ct) => (await ArchiveImport.MergeAsync(AppState.Archive, source, credentials, p, ct)).ToString());
        // Other views are notified that the archive changed, and this screen's statistics are
        // reloaded.
        AppState.NotifyArchiveChanged();
        Refresh();
    }

    [RelayCommand]
    private async Task EnableProtectionAsync()
    {
        var dialog = new PasswordDialog(L.T("Settings_ProtectTitle"), askCurrent: false, askNew: true) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;

        // This stays null unless EnableProtection returned a key, and in that case no recovery
        // window is shown.
        string? recovery = null;
        var pw = dialog.NewPassword;
        Ui.RunWithProgress(L.T("Settings_Encrypting"), async (p, ct) =>
        {
            p.Report(new ProgressInfo(L.T("Settings_EncryptingStatus")));
            // The encryption runs on a thread-pool thread; the token passed to Task.Run only
            // prevents the work from starting.
            recovery = await Task.Run(() => AppState.Archive.EnableProtection(pw), ct);
            return L.T("Settings_Encrypted");
        });

        if (recovery is not null)
        {
            var recoveryWindow = new RecoveryKeyWindow(recovery, AppState.Archive.CurrentKeyFile, DataDirectory, replaced: false) { Owner = Application.Current.MainWindow };
            recoveryWindow.ShowDialog();
            // If the window does not report an export, RecoveryKeyMissing is still true after
            // Refresh.
            if (recoveryWindow.Exported) AppState.Archive.MarkRecoveryKeyExported();
        }

        Refresh();
        await Task.CompletedTask;
    }

    [RelayCommand]
    private void ChangePassword()
    {
        var dialog = new PasswordDialog(L.T("Settings_ChangePasswordTitle"), askCurrent: true, askNew: true) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // A CryptographicException from this call is reported as a wrong current password.
            AppState.Archive.ChangePassword(dialog.CurrentPassword, dialog.NewPassword);
            Ui.Info(L.T("Settings_PasswordChanged"));
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            Ui.Error(L.T("Settings_OldPasswordWrong"));
        }
    }

    [RelayCommand]
    private void DisableProtection()
    {
        var dialog = new PasswordDialog(L.T("Settings_RemoveProtectionTitle"), askCurrent: true, askNew: false) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;

        var pw = dialog.CurrentPassword;
        // The password is checked before the confirmation and the long decryption, so a wrong
        // entry fails at once.
        if (!AppState.Archive.CheckPassword(pw)) { Ui.Error(L.T("Login_WrongPassword")); return; }
        if (!Ui.Confirm(L.T("Settings_RemoveProtectionConfirm"))) return;

        Ui.RunWithProgress(L.T("Settings_Decrypting"), async (p, ct) =>
        {
            await Task.Run(() => AppState.Archive.DisableProtection(pw), ct);
            return L.T("Settings_Decrypted");
        });
        Refresh();
    }

    [RelayCommand]
    private void NewRecoveryKey()
    {
        var dialog = new PasswordDialog(L.T("Settings_NewRecoveryKeyTitle"), askCurrent: true, askNew: false) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;

        string recovery;
        // A wrong password surfaces as a CryptographicException, and no window is shown.
        try { recovery = AppState.Archive.CreateNewRecoveryKey(dialog.CurrentPassword); }
        catch (System.Security.Cryptography.CryptographicException) { Ui.Error(L.T("Login_WrongPassword")); return; }

        // replaced: true here, against false when protection is first enabled, tells the window
        // that an earlier key was replaced.
        var window = new RecoveryKeyWindow(recovery, AppState.Archive.CurrentKeyFile, DataDirectory, replaced: true) { Owner = Application.Current.MainWindow };
        window.ShowDialog();
        if (window.Exported) AppState.Archive.MarkRecoveryKeyExported();
        Refresh();
    }

    [RelayCommand]
    private void CheckRecoveryKey()
    {
        var entered = InputDialog.Ask(Application.Current.MainWindow!, L.T("Settings_CheckRecoveryKey"),
            L.T("Settings_CheckRecoveryKeyPrompt"), "", L.T("Settings_CheckRecoveryKeyButton"));
        // A cancelled dialog or blank input ends the command without a message.
        if (string.IsNullOrWhiteSpace(entered)) return;
        if (AppState.Archive.CheckRecoveryKey(entered)) Ui.Info(L.T("Settings_RecoveryKeyValid"));
        else Ui.Error(L.T("Settings_RecoveryKeyInvalid"));
    }

    /// <summary>Back up the archive's key file to a chosen location.</summary>
    [RelayCommand]
    private void BackupKeyFile()
    {
        var keyFile = AppState.Archive.CurrentKeyFile;
        // Without a current key file the command returns silently, before any dialog opens.
        if (keyFile is null) return;
        var dialog = new SaveFileDialog
        {
            FileName = "MailVault-archive.keys.json",
            Filter = L.T("Settings_KeyFileFilter"),
        };
        if (dialog.ShowDialog() != true) return;
        // The serialized key file overwrites whatever file was chosen in the dialog.
        File.WriteAllText(dialog.FileName, KeyVault.Serialize(keyFile));
        Ui.Info(L.F("Settings_KeyFileSaved", dialog.FileName));
    }

    [RelayCommand]
    private void RebuildIndex()
    {
        if (!Ui.Confirm(L.T("Settings_RebuildConfirm"))) return;
        Ui.RunWithProgress(L.T("Settings_RebuildIndex"), (p, ct) =>
        {
            // The rebuild runs synchronously inside the callback, and its message is wrapped in a
            // completed task.
            AppState.Archive.RebuildIndex(p, ct);
            return Task.FromResult(L.T("Settings_Rebuilt"));
        });
    }

    [RelayCommand]
    private void Compact()
    {
        Ui.RunWithProgress(L.T("Settings_Compact"), (p, ct) =>
        {
            // The database file size is measured before and after compaction, and both values go
            // into the result message.
            var before = AppState.Archive.GetStats().DatabaseFileBytes;
            AppState.Archive.Compact(p, ct);
            var after = AppState.Archive.GetStats().DatabaseFileBytes;
            return Task.FromResult(L.F("Settings_CompactResult", Ui.FormatSize(before), Ui.FormatSize(after)));
        });
        // Refreshing updates the statistics text with the new database size.
        Refresh();
    }

    [RelayCommand]
    private void Verify()
    {
        Ui.RunWithProgress(L.T("Settings_Verify"), async (p, ct) =>
        {
            // A status is reported first; a null result from RunAsync marks a check already in
            // progress and becomes an exception carrying that message.
            p.Report(new ProgressInfo(L.T("Settings_Checking")));
            // Shared check logic (ArchiveCheckService).
            var result = await ArchiveCheckService.RunAsync(p, ct, insertLog: false)
                ?? throw new InvalidOperationException(L.T("Start_CheckRunning"));
            // On failure, the problems are listed one per line in the result text.
            return result.Ok
                ? L.F("Settings_ArchiveOkDetail", result.MessagesChecked, result.PartsChecked)
                : L.F("Settings_ArchiveProblems", string.Join(Environment.NewLine, result.Problems));
        });
    }
}
