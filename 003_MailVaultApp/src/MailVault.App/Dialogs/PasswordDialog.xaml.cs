/*
 * A window that asks for the current password, a new one with its confirmation, or both, as chosen
 * by two constructor flags. The flags hide panels, pick the OK caption and set the first focus,
 * and Ok_Click uses them again to choose which checks run. The static Validate holds the length
 * and match rule, and the strength bar follows typing in the first new-password box. DialogResult
 * becomes true only once all checks pass and any weak-password warning is accepted.
 */
using System.Windows;

namespace MailVault.App.Dialogs;

/// <summary>Dialog for setting / changing / confirming a password.</summary>
public partial class PasswordDialog : Window
{
    public const int MinLength = 8;

    private readonly bool _askCurrent;
    private readonly bool _askNew;

    public string CurrentPassword => Current.Password;
    public string NewPassword => New1.Password;

    public PasswordDialog(string header, bool askCurrent, bool askNew)
    {
        InitializeComponent();
        HeaderText.Text = header;
        _askCurrent = askCurrent;
        _askNew = askNew;
        CurrentPanel.Visibility = askCurrent ? Visibility.Visible : Visibility.Collapsed;
        NewPanel.Visibility = askNew ? Visibility.Visible : Visibility.Collapsed;
        // Both flags give "change" and only askNew gives "set"; every other combination, including
        // askCurrent alone, gives "confirm".
        OkButton.Content = askCurrent && askNew ? Localization.L.T("Password_Change")
            : askNew ? Localization.L.T("Password_Set")
            : Localization.L.T("Password_Confirm");
        // When askCurrent is false the first new-password box gets focus, even if askNew is also
        // false.
        Loaded += (_, _) => (askCurrent ? Current : New1).Focus();
    }

    /// <summary>Password match and minimum length; the error message is localized by the app.</summary>
    public static string? Validate(string pw, string confirm)
    {
        // Length is checked first, so "abc" against "abd" reports only the too-short message.
        if (pw.Length < MinLength)
            return Localization.L.F("Password_TooShort", MinLength);
        if (pw != confirm)
            return Localization.L.T("Password_Mismatch");
        return null;
    }

    private void New1_Changed(object sender, RoutedEventArgs e)
    {
        var pw = New1.Password;
        // An empty box resets the bar to 0 and shows the hint instead of a rating.
        if (pw.Length == 0)
        {
            StrengthBar.Value = 0;
            StrengthText.Text = Localization.L.T("Password_Hint");
            return;
        }
        var level = Core.PasswordStrength.Rate(pw);
        StrengthBar.Value = (int)level;
        // The bar takes the level's number, and the text key is "Password_Strength" plus the
        // level's name.
        StrengthText.Text = Localization.L.T("Password_Strength" + level);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (_askCurrent && Current.Password.Length == 0)
        {
            ErrorText.Text = Localization.L.T("Password_EnterCurrent");
            return;
        }
        if (_askNew)
        {
            var err = Validate(New1.Password, New2.Password);
            if (err != null)
            {
                ErrorText.Text = err;
                return;
            }
        }
        // Weak password: a warning with the option to go back and choose a stronger one.
        if (_askNew && Core.PasswordStrength.Rate(New1.Password) <= Core.PasswordStrength.Level.Weak &&
            MessageBox.Show(this, Localization.L.T("Password_WeakConfirm"), "MailVault",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        DialogResult = true;
    }
}
