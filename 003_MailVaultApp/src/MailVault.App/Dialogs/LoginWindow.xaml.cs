/*
 * Asks for the master password to open the archive at the given folder, or switches to a recovery
 * form where a recovery key and a new password are entered. When the key file is missing, a loaded
 * key sheet must also be supplied. On OK, the chosen path runs on a background task. On success
 * the opened archive is stored in Archive and the dialog closes with DialogResult true. Any
 * failure leaves the dialog open with the exception message shown.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using MailVault.App.Localization;
using MailVault.Core;
using static MailVault.Core.KeyVault;
using Microsoft.Win32;

namespace MailVault.App.Dialogs;

/// <summary>Prompts for the master password, or restores access with the recovery key.</summary>
public partial class LoginWindow : Window
{
    /// <summary>
    /// Matches six hyphen-joined groups of five characters from an alphabet without I, O, 0 and 1,
    /// bounded by word breaks so a longer token is not partly matched.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex KeyPattern =
        new(@"\b[A-HJ-NP-Z2-9]{5}(?:-[A-HJ-NP-Z2-9]{5}){5}\b");

    private readonly string _dir;
    private readonly bool _keyFileMissing;
    private bool _recoveryMode;
    /// <summary>
    /// Stays null until a sheet parses, and is reset to null when a later pick fails, so a bad
    /// second file discards the earlier sheet.
    /// </summary>
    private KeyFile? _sheetKeyFile;

    /// <summary>
    /// Holds a value only after DialogResult is true; callers must not read it on cancel.
    /// </summary>
    public MailArchive Archive { get; private set; } = null!;

    /// <param name="keyFileMissing">True when the archive files exist but the key file is gone.</param>
    public LoginWindow(string dataDirectory, bool keyFileMissing = false)
    {
        InitializeComponent();
        _dir = dataDirectory;
        _keyFileMissing = keyFileMissing;

        if (keyFileMissing)
        {
            HeaderText.Text = L.T("Login_KeyFileMissingHeader");
            RecoveryIntro.Text = L.F("Login_KeyFileMissingIntro", dataDirectory);
            // Without a key file, the key sheet is the only way back in.
            SheetPanel.Visibility = Visibility.Visible;
            // This runs before Loaded fires, so the Loaded handler sees recovery mode and focuses
            // the recovery box.
            ShowRecovery();
        }

        Loaded += (_, _) =>
        {
            if (_recoveryMode) RecoveryBox.Focus(); else PasswordBox.Focus();
        };
    }

    /// <summary>Switch to the recovery-key form.</summary>
    private void ShowRecovery()
    {
        _recoveryMode = true;
        PasswordPanel.Visibility = Visibility.Collapsed;
        RecoveryPanel.Visibility = Visibility.Visible;
        OkButton.Content = L.T("Login_Restore");
    }

    private void Forgot_Click(object sender, RoutedEventArgs e)
    {
        ShowRecovery();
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

            // The sheet usually carries the recovery key too; fill that box with it
            var m = KeyPattern.Match(text);
            // A key the user already typed is never overwritten by the sheet.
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

        string? recovery = null;
        string password;
        if (_recoveryMode)
        {
            recovery = RecoveryBox.Text;
            password = NewPassword1.Password;
            // The sheet check comes first and applies only when the key file is missing; otherwise
            // the recovery key alone is used.
            if (_keyFileMissing && _sheetKeyFile is null) { ErrorText.Text = L.T("Login_SheetRequired"); return; }
            // Validate returns an error message, or null when the new password and its
            // confirmation are acceptable.
            var err = PasswordDialog.Validate(password, NewPassword2.Password);
            if (err is not null) { ErrorText.Text = err; return; }
        }
        else
        {
            password = PasswordBox.Password;
        }

        // Key derivation takes a moment: show progress and keep the dialog responsive
        IsEnabled = false;
        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        // Copying the field into a local lets the background lambda use the sheet as it was when
        // OK was clicked.
        var sheet = _sheetKeyFile;

        try
        {
            // Three cases: no recovery key uses the password, a loaded sheet rebuilds the key
            // file, and otherwise only the recovery key is used.
            Archive = await Task.Run(() => recovery is null
                ? MailArchive.Open(_dir, password)
                : sheet is not null
                    ? MailArchive.RestoreKeyFile(_dir, sheet, recovery, password)
                    : MailArchive.OpenWithRecoveryKey(_dir, recovery, password));
            DialogResult = true;
        }
        catch (CryptographicException ex)
        {
            ErrorText.Text = ex.Message; // Wrong password / wrong recovery key
        }
        catch (InvalidDataException ex)
        {
            ErrorText.Text = ex.Message; // Key file missing or corrupt
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
        finally
        {
            // This runs on success too, so the cursor is never left stuck on wait.
            Mouse.OverrideCursor = null;
            IsEnabled = true;
        }
    }
}
