/*
 * Code-behind for the export view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace MailVault.App.Views;

public partial class ExportView : UserControl
{
    public ExportView() => InitializeComponent();
}
