/*
 * Code-behind for the start screen that only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using MailVault.App.ViewModels;

namespace MailVault.App.Views;

public partial class StartView : UserControl
{
    public StartView()
    {
        InitializeComponent();
    }
}
