/*
 * Lets the user type or browse for an archive folder, starting from the given default. On OK the
 * path is trimmed, made absolute and created if needed. Only if all of that succeeds is it stored
 * in SelectedDirectory and the dialog closed with a true result.
 */
using System.IO;
using System.Windows;
using MailVault.App.Localization;
using MailVault.Core;
using Microsoft.Win32;

namespace MailVault.App.Dialogs;

/// <summary>Offered when the archive folder is unavailable at startup.</summary>
public partial class FirstRunWindow : Window
{
    public string SelectedDirectory { get; private set; } = "";

    public FirstRunWindow(string defaultDirectory)
    {
        InitializeComponent();
        PathBox.Text = defaultDirectory;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = L.T("FirstRun_PickFolder")
        };
        if (dialog.ShowDialog(this) == true)
        {
            PathBox.Text = dialog.FolderName;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var path = PathBox.Text.Trim();
        try
        {
            path = Path.GetFullPath(path);
            Directory.CreateDirectory(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L.F("FirstRun_FolderUnusable", ErrorText.Describe(ex)),
                "MailVault", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Returning here leaves DialogResult unset, so the dialog stays open and the user can
            // correct the path.
            return;
        }
        SelectedDirectory = path;
        DialogResult = true;
    }
}
