/*
 * Code-behind for the settings screen. It copies three secrets between PasswordBoxes and the
 * nested sections of the settings view model, using a flag so refills are not written back. It
 * also forwards double-clicks on the user list to an edit command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MailVault.App.ViewModels;

namespace MailVault.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        // Refill when a new view model arrives, so the boxes never keep a previous model's
        // secrets.
        DataContextChanged += (_, _) => FillPasswords();
        // PasswordBox content is not bindable; push the model's stored passwords in whenever the
        // view is shown or a reload is requested, without echoing back into the model.
        IsVisibleChanged += (_, _) => { if (IsVisible) FillPasswords(); };
    }

    private SettingsViewModel? Vm => DataContext as SettingsViewModel;

    /// <summary>
    /// True only while FillPasswords writes the boxes; each Changed handler checks it before
    /// copying a value back into the model.
    /// </summary>
    private bool _filling;

    private void FillPasswords()
    {
        if (Vm is not { } vm) return;
        _filling = true;
        SmtpPasswordBox.Password = vm.Automation.SmtpPassword;
        ApiKeyBox.Password = vm.Ai.ApiKey;
        GoogleSecretBox.Password = vm.OAuth.GoogleClientSecret;
        _filling = false;
        // Removing the handler before adding it stops repeated calls from stacking duplicate
        // subscriptions on the same model.
        vm.Automation.PasswordReloadRequested -= FillPasswords;
        vm.Automation.PasswordReloadRequested += FillPasswords;
    }

    private void SmtpPassword_Changed(object sender, RoutedEventArgs e)
    {
        if (!_filling && Vm is { } vm) vm.Automation.SmtpPassword = SmtpPasswordBox.Password;
    }

    private void ApiKey_Changed(object sender, RoutedEventArgs e)
    {
        if (!_filling && Vm is { } vm) vm.Ai.ApiKey = ApiKeyBox.Password;
    }

    private void GoogleSecret_Changed(object sender, RoutedEventArgs e)
    {
        if (!_filling && Vm is { } vm) vm.OAuth.GoogleClientSecret = GoogleSecretBox.Password;
    }

    /// <summary>
    /// The clicked row is not passed to the command; it runs with a null parameter.
    /// </summary>
    private void Users_DoubleClick(object sender, MouseButtonEventArgs e)
        => Vm?.Web.EditUserCommand.Execute(null);
}
