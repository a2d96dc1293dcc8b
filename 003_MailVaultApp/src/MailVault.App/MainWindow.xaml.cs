/*
 * Code-behind for the main window that keeps the navigation toggle buttons and the view model's
 * current page in step in both directions, sends Ctrl+F and F3 to the search box, and passes
 * folder tree context-menu actions to the view model. When the view model reports a
 * CurrentPageKind change, SyncNav sets each button's IsChecked under the _syncingNav flag so that
 * Nav_Checked does not navigate a second time. User clicks go the other way, through Nav_Checked
 * into Navigate. Every folder action works on the tree's selected item, which the right-click
 * handler selects first.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MailVault.App.Dialogs;
using MailVault.App.ViewModels;
using MailVault.App.Views;
using Page = MailVault.App.ViewModels.Page;

namespace MailVault.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    // While SyncNav sets IsChecked, the Checked event does not switch the page again
    private bool _syncingNav;

    public MainWindow()
    {
        InitializeComponent();
        // Subscribing before the first SyncNav call makes the buttons match whatever page the view
        // model starts on.
        DataContext = _vm = new MainViewModel();
        _vm.PropertyChanged += OnVmPropertyChanged;
        SyncNav();
        PreviewKeyDown += OnPreviewKeyDown;
    }

    // From any page, go to the search box. If not on the search page, switch there first
    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        Key key = e.Key;
        // The modifier test is an exact match, so Ctrl+Shift+F does not count, and F3 works only
        // with no modifier held.
        bool shortcut = (key == Key.F && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
                     || (key == Key.F3 && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None);
        if (!shortcut) return;
        e.Handled = true;

        if (_vm.CurrentPageKind != Page.Search)
            _vm.Navigate(Page.Search);

        // Move the cursor once the page switch (root replacement) has finished
        Dispatcher.BeginInvoke(() =>
        {
            // The box is looked up by name inside the first SearchView in the visual tree; if that
            // view is not there yet, nothing gets focus.
            var box = FindDescendant<SearchView>(this)?.FindName("QueryBox") as System.Windows.Controls.TextBox;
            if (box != null) { box.Focus(); box.SelectAll(); }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Depth-first search in child order that returns the first match. The root itself is never
    /// tested, and the result is null when nothing matches.
    /// </summary>
    private static T? FindDescendant<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T hit) return hit;
            var found = FindDescendant<T>(child);
            if (found != null) return found;
        }
        return null;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.CurrentPageKind))
            SyncNav();
    }

    private void SyncNav()
    {
        _syncingNav = true;
        NavStart.IsChecked    = _vm.CurrentPageKind == Page.Start;
        NavArchive.IsChecked  = _vm.CurrentPageKind == Page.Archive;
        NavSearch.IsChecked   = _vm.CurrentPageKind == Page.Search;
        NavExport.IsChecked   = _vm.CurrentPageKind == Page.Export;
        NavSettings.IsChecked = _vm.CurrentPageKind == Page.Settings;
        NavAi.IsChecked       = _vm.CurrentPageKind == Page.Ai;
        _syncingNav = false;
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // The null check covers Checked events raised before the constructor assigns _vm, such as
        // during InitializeComponent.
        if (_syncingNav || _vm == null) return;
        // Any sender not listed here, NavStart included, maps to Page.Start.
        Page page = sender == NavArchive  ? Page.Archive
                  : sender == NavSearch   ? Page.Search
                  : sender == NavExport   ? Page.Export
                  : sender == NavSettings ? Page.Settings
                  : sender == NavAi       ? Page.Ai
                  : Page.Start;
        _vm.Navigate(page);
    }

    private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is FolderNodeViewModel node)
            _vm.ShowFolder(node);
    }

    // TreeView items are not selected by a right mouse click, so select them here
    private void FolderTree_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var hit = e.OriginalSource as System.Windows.DependencyObject;
        // Walks up from the clicked element to its enclosing TreeViewItem; a click outside any
        // item reaches null and leaves the selection unchanged.
        while (hit != null && hit is not TreeViewItem)
            hit = System.Windows.Media.VisualTreeHelper.GetParent(hit);
        if (hit is TreeViewItem item)
        {
            item.IsSelected = true;
            item.Focus();
        }
    }

    private FolderNodeViewModel? SelectedNode => FolderTree.SelectedItem as FolderNodeViewModel;

    private void FolderSearch_Click(object sender, RoutedEventArgs e)
    {
        var node = SelectedNode;
        if (node == null) return;
        // The folder is matched by Id in the search page's own list; if no entry matches, Folder
        // is set to null.
        _vm.SearchPage.Folder = _vm.SearchPage.Folders.FirstOrDefault(f => f.Id == node.Id);
        _vm.SearchPage.ShowAdvanced = true;
        _vm.Navigate(Page.Search);
    }

    private void FolderExport_Click(object sender, RoutedEventArgs e)
    {
        var node = SelectedNode;
        if (node != null) _vm.ExportFolder(node);
    }

    private void FolderRename_Click(object sender, RoutedEventArgs e)
    {
        var node = SelectedNode;
        if (node != null) _vm.RenameFolder(node);
    }

    private async void FolderDelete_Click(object sender, RoutedEventArgs e)
    {
        var node = SelectedNode;
        if (node != null) await _vm.DeleteFolderAsync(node);
    }
}
