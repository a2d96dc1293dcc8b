/*
 * Code-behind for the archive view: double-clicking the profile list runs the view model's edit
 * command with a null argument, only when a profile is selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MailVault.App.ViewModels;
using MailVault.Core;

namespace MailVault.App.Views;

public partial class ArchiveView : UserControl
{
    public ArchiveView() => InitializeComponent();

    void Profiles_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is ArchiveViewModel vm && vm.SelectedProfile is not null)
            vm.EditProfileCommand.Execute((ArchiveProfile?)null);
    }
}
