using System.Windows;
using MailVault.App.Localization;

namespace MailVault.App.Dialogs;

/// <summary>
/// A small modal dialog that asks for a single line of text.
/// </summary>
public partial class InputDialog : Window
{
    public string Value => ValueBox.Text;

    public InputDialog(string title, string prompt, string initial = "", string? confirmText = null)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        OkButton.Content = confirmText ?? L.T("Common_Apply");
        ValueBox.Text = initial;
        Loaded += (_, _) =>
        {
            ValueBox.Focus();
            ValueBox.SelectAll();
        };
    }

    /// <summary>Convenience wrapper that sets the owner and returns the value, or null on cancel.</summary>
    public static string? Ask(Window? owner, string title, string prompt, string initial = "", string? confirmText = null)
    {
        var dlg = new InputDialog(title, prompt, initial, confirmText) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg.Value : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
