/*
 * Shows a recovery key and lets the user copy it, save it to a text file or print it, and each of
 * these sets Exported. Saved and printed output comes from SheetText, which wraps the key in an
 * emergency sheet when a key file is given and otherwise uses a shorter localized text. The window
 * refuses to close until the confirmation box is checked, however the close is started.
 */
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using MailVault.App.Localization;
using MailVault.App.Services;
using MailVault.Core;
using static MailVault.Core.KeyVault;

namespace MailVault.App.Dialogs;

public partial class RecoveryKeyWindow : Window
{
    public bool Exported { get; private set; }
    /// <summary>
    /// Decides which layout SheetText produces: the emergency sheet when present, the plain key
    /// text when null.
    /// </summary>
    private readonly KeyFile? _keyFile;
    private readonly string _archiveDir;

    public RecoveryKeyWindow(string key, KeyFile? keyFile, string archiveDir, bool replaced = false)
    {
        InitializeComponent();
        KeyBox.Text = key;
        _keyFile = keyFile;
        _archiveDir = archiveDir;
        // replaced only swaps the header text; the rest of the window behaves the same.
        if (replaced) HeaderText.Text = L.T("Recovery_ReplacedHeader");
    }

    private string SheetText()
    {
        // The localized templates use "\n" breaks, and Replace turns them into Environment.NewLine
        // so the saved file and the printout keep their line structure.
        if (_keyFile is not null)
            return EmergencySheet.Build(L.F("Recovery_SheetText", DateTime.Now, KeyBox.Text, _archiveDir, Environment.MachineName)
                .Replace("\n", Environment.NewLine), _keyFile);
        return L.F("Recovery_FileContent", DateTime.Now, KeyBox.Text).Replace("\n", Environment.NewLine);
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        Ui.CopySecret(KeyBox.Text);
        StatusText.Text = L.T("Recovery_Copied");
        // Copying counts as an export just like saving or printing.
        Exported = true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { FileName = L.T("Recovery_FileName"), Filter = L.T("Common_TextFileFilter") };
        if (dlg.ShowDialog(this) != true) return;
        var path = Path.GetFullPath(dlg.FileName);
        // Both paths are made absolute and the archive path gets one trailing backslash, so for
        // archive D:\Vault the file D:\Vault\key.txt asks for confirmation while D:\Vault2\key.txt
        // does not; case is ignored.
        if (path.StartsWith(Path.GetFullPath(_archiveDir).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)
            && !Ui.Confirm(L.T("Recovery_SaveNextToArchive")))
            return;
        // Writes the sheet, key included, as plain text, replacing any existing file at that path.
        File.WriteAllText(path, SheetText());
        StatusText.Text = L.F("Recovery_Saved", path);
        Exported = true;
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var pd = new System.Windows.Controls.PrintDialog();
        if (pd.ShowDialog() != true) return;
        var doc = new FlowDocument(new Paragraph(new Run(SheetText())))
        {
            // A fixed-width font and an infinite ColumnWidth keep the sheet in one column sized to
            // the printer's printable area.
            FontFamily = new FontFamily("Consolas"), FontSize = 11, PagePadding = new Thickness(56),
            ColumnWidth = double.PositiveInfinity,
            Background = Brushes.White, Foreground = Brushes.Black, // print: black on white regardless of theme
            PageWidth = pd.PrintableAreaWidth, PageHeight = pd.PrintableAreaHeight,
        };
        pd.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "MailVault – " + L.T("Common_RecoveryKey"));
        StatusText.Text = L.T("Recovery_Printed");
        Exported = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Every close, including Close_Click, is blocked with a warning until ConfirmBox is
        // checked.
        if (ConfirmBox.IsChecked != true)
        {
            MessageBox.Show(this, L.T("Recovery_PleaseConfirm"), "MailVault", MessageBoxButton.OK, MessageBoxImage.Warning);
            e.Cancel = true;
        }
        base.OnClosing(e);
    }
}
