using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MailVault.App.Localization;
using MailVault.Core;
using static MailVault.Core.KeyVault;
using Microsoft.Win32;

namespace MailVault.App.Dialogs;

/// <summary>
/// Picks an existing MailVault archive folder to import, with the credentials required to open it.
/// </summary>
public partial class ImportArchiveWindow : Window
{
    private static readonly System.Text.RegularExpressions.Regex KeyPattern =
        new(@"\b[A-HJ-NP-Z2-9]{5}(?:-[A-HJ-NP-Z2-9]{5}){5}\b");

    private readonly string _currentDir;
    private ArchiveFolderKind _kind;
    private bool _recoveryMode;
    private KeyFile? _sheetKeyFile;

    /// <summary>
    /// True when the user chose to switch to the folder instead of merging it. The caller switches
    /// to the folder rather than importing the messages.
    /// </summary>
    public bool SwitchToArchive => SwitchRadio.IsChecked == true;

    public string SourceDirectory { get; private set; } = "";
    public ArchiveCredentials Credentials { get; private set; } = new((string?)null);

    public ImportArchiveWindow(string currentDataDirectory)
    {
        InitializeComponent();
        _currentDir = currentDataDirectory;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = L.T("ImportArchive_PickFolder") };
        if (dlg.ShowDialog(this) != true) return;

        SourceDirectory = dlg.FolderName;
        PathBox.Text = SourceDirectory;
        ErrorText.Text = "";
        _sheetKeyFile = null;
        SheetStatus.Text = "";

        try { _kind = ArchiveImport.Inspect(SourceDirectory); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _kind = ArchiveFolderKind.NotAnArchive; }

        // Under a different name, a folder containing the current archive is still the current
        // archive, and must not be importable into itself.
        var same = _kind != ArchiveFolderKind.NotAnArchive && ArchiveImport.IsSameDirectory(SourceDirectory, _currentDir);
        FolderStatus.Text = same
            ? L.T("ImportArchive_IsCurrent")
            : _kind switch
            {
                ArchiveFolderKind.Plain => L.T("ImportArchive_FoundPlain"),
                ArchiveFolderKind.Protected => L.T("ImportArchive_FoundProtected"),
                ArchiveFolderKind.KeyFileMissing => L.T("ImportArchive_FoundKeyMissing"),
                _ => L.T("ImportArchive_NotFound"),
            };
        FolderStatus.SetResourceReference(Control.ForegroundProperty,
            same || _kind == ArchiveFolderKind.NotAnArchive ? "DangerBrush" : "MutedTextBrush");
        OkButton.IsEnabled = _kind != ArchiveFolderKind.NotAnArchive && !same;

        // A source whose key file is missing can only be opened with its recovery key.
        _recoveryMode = _kind == ArchiveFolderKind.KeyFileMissing;
        UpdateAccessPanel();
    }

    private void Mode_Changed(object sender, RoutedEventArgs e) => UpdateAccessPanel();

    private void UpdateAccessPanel()
    {
        if (AccessPanel is null) return;
        // Only a merge opens the source, and only a protected source needs credentials for it.
        var visible = MergeRadio.IsChecked == true &&
            _kind is ArchiveFolderKind.Protected or ArchiveFolderKind.KeyFileMissing;
        AccessPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        PasswordPanel.Visibility = _recoveryMode ? Visibility.Collapsed : Visibility.Visible;
        RecoveryPanel.Visibility = _recoveryMode ? Visibility.Visible : Visibility.Collapsed;
        // A missing key file can only be rebuilt from the key sheet.
        SheetPanel.Visibility = _kind == ArchiveFolderKind.KeyFileMissing ? Visibility.Visible : Visibility.Collapsed;
        OkButton.Content = L.T(SwitchToArchive ? "ImportArchive_SwitchOk" : "ImportArchive_Ok");
    }

    private void UseRecovery_Click(object sender, RoutedEventArgs e)
    {
        _recoveryMode = true;
        UpdateAccessPanel();
        RecoveryBox.Focus();
    }

    private void PickSheet_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = L.T("Login_SheetFilter") };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var text = File.ReadAllText(dlg.FileName);
            _sheetKeyFile = EmergencySheet.ReadKeyFile(text);
            // When the sheet carries the recovery key too, fill that box with it
            var m = KeyPattern.Match(text);
            if (m.Success && RecoveryBox.Text.Length == 0) RecoveryBox.Text = m.Value;
            SheetStatus.Text = L.F("Login_SheetLoaded", Path.GetFileName(dlg.FileName));
            ErrorText.Text = "";
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            _sheetKeyFile = null;
            SheetStatus.Text = "";
            ErrorText.Text = L.T("Login_SheetInvalid");
        }
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        if (SwitchToArchive)
        {
            // Switching needs no credentials here.
            DialogResult = true;
            return;
        }
        var recovery = RecoveryBox.Text.Trim();
        var credentials = _recoveryMode
            ? new ArchiveCredentials(null, recovery, _sheetKeyFile)
            : new ArchiveCredentials(PasswordBox.Password);
        if (_kind == ArchiveFolderKind.KeyFileMissing && _sheetKeyFile is null)
        {
            ErrorText.Text = L.T("Login_SheetRequired");
            return;
        }

        IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var dir = SourceDirectory;
            await Task.Run(() => ArchiveImport.CheckCredentials(dir, credentials));
            Credentials = credentials;
            DialogResult = true;
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidDataException or IOException)
        {
            ErrorText.Text = ex.Message;
        }
        finally
        {
            Mouse.OverrideCursor = null;
            IsEnabled = true;
        }
    }
}
