/*
 * Code-behind for the message grid that passes selection, double-clicks and key presses to the
 * MessageListViewModel found in DataContext. When DataContext is not such a view model, the
 * commands are skipped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MailVault.App.ViewModels;
using MailVault.Core;

namespace MailVault.App.Views;

public partial class MessageListView : UserControl
{
    public MessageListView() => InitializeComponent();

    private MessageListViewModel? Vm => DataContext as MessageListViewModel;

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var vm = Vm;
        if (vm is not null)
            vm.SelectedItems = MessagesGrid.SelectedItems;
    }

    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click on a message row, not on the header or an empty area.
        if (e.OriginalSource is FrameworkElement { DataContext: MessageSummary })
            Vm?.OpenCommand.Execute(null);
    }

    private void Grid_KeyDown(object sender, KeyEventArgs e)
    {
        // Delete and Enter are marked handled even when no view model is present, so the grid's
        // own Enter handling, which moves to the next row, does not run.
        if (e.Key == Key.Delete)
        {
            Vm?.DeleteCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            Vm?.OpenCommand.Execute(null);
            e.Handled = true;
        }
    }
}
