/*
 * Code-behind for the search screen that only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace MailVault.App.Views;

public partial class SearchView : UserControl
{
    public SearchView()
    {
        InitializeComponent();
    }
}
