/*
 * Drives the main window. Six page view models are created once and swapped into CurrentPage by
 * Navigate, while ShowFolder builds a new message list on each call. The folder tree is rebuilt
 * from AppState.Archive whenever AppState.ArchiveChanged fires, keeping expanded nodes and
 * reloading an open folder list. Renaming, deleting and exporting a folder each start from a tree
 * node.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailVault.App.Services;
using MailVault.Core;

namespace MailVault.App.ViewModels;

/// <summary>The main window's ViewModel: navigation, folder tree, status bar.</summary>
public partial class MainViewModel : ObservableObject
{
    // ---- Pages (one instance each, they keep their state while open) ----
    public StartViewModel Start { get; }
    public ArchiveViewModel ArchivePage { get; }
    public ExportViewModel ExportPage { get; }
    public SearchViewModel SearchPage { get; }
    public SettingsViewModel SettingsPage { get; }
    public AiViewModel AiPage { get; }

    /// <summary>
    /// Holds the page object the view shows; CurrentPageKind records which kind it is.
    /// </summary>
    [ObservableProperty] private object? _currentPage;
    [ObservableProperty] private Page _currentPageKind = Page.Start;

    // ---- Archive folder tree ----
    [ObservableProperty] private ObservableCollection<FolderNodeViewModel> _folders = new();
    [ObservableProperty] private string _rootTitle = Localization.L.T("Main_MyArchive");

    public MainViewModel()
    {
        // Pages that receive this instance are built before the event subscriptions and the first
        // RefreshFolders.
        Start = new StartViewModel(this);
        ArchivePage = new ArchiveViewModel();
        ExportPage = new ExportViewModel(this);
        SearchPage = new SearchViewModel(this);
        SettingsPage = new SettingsViewModel();
        AiPage = new AiViewModel(this);


        // "Ask AI about this email" from the reader opens the dedicated AI page
        MessageListViewModel.AiRequested += m => { Navigate(Page.Ai); AiPage.PrepareForMessage(m); };

        // RefreshFolders runs once here and again on every later archive change.
        AppState.ArchiveChanged += RefreshFolders;
        RefreshFolders();
        // Navigating last runs Start.Refresh for the first screen.
        Navigate(Page.Start);
    }

    /// <summary>Opens a page. On the start screen - this is also how we return to the start screen.</summary>
    [RelayCommand]
    public void Navigate(Page page)
    {
        CurrentPageKind = page;
        // Kinds with no entry here, such as Folder, leave the page object unchanged while
        // CurrentPageKind still takes the new value; ShowFolder sets folder pages itself.
        CurrentPage = page switch
        {
            Page.Start => Start,
            Page.Archive => ArchivePage,
            Page.Export => ExportPage,
            Page.Search => SearchPage,
            Page.Settings => SettingsPage,
            Page.Ai => AiPage,
            _ => CurrentPage
        };
        // Each page is refreshed every time it is opened, because its instance is reused.
        if (page == Page.Start) Start.Refresh();
        if (page == Page.Export) ExportPage.RefreshFolders(); // folders may have changed
        if (page == Page.Settings) SettingsPage.Refresh();    // the trial may already have started
        if (page == Page.Ai) AiPage.Refresh();
    }

    /// <summary>Shows the email list of a folder (from the tree or from search).</summary>
    public void ShowFolder(FolderNodeViewModel node)
    {
        if (node == null) return;
        // Each call builds a new list for the node. The loader reads the folder and its
        // subfolders, up to 100000 messages.
        var list = new MessageListViewModel(
            AppState.Archive.GetFolderPath(node.Id),
            () => AppState.Archive.GetMessages(node.Id, recursive: true, limit: 100000));
        CurrentPageKind = Page.Folder;
        CurrentPage = list;
        // The load is started without awaiting, so the page appears before its messages arrive.
        _ = list.RefreshAsync();
    }

    /// <summary>Runs a search from the header search box.</summary>
    public void ShowSearch(string query)
    {
        // The query is set before navigating so that the search started below uses it.
        SearchPage.Query = query;
        Navigate(Page.Search);
        _ = SearchPage.SearchCommand.ExecuteAsync(null);
    }

    private void RefreshFolders()
    {
        // Ids of expanded nodes are collected before the tree is replaced and are passed to each
        // new node.
        var expanded = Folders.SelectMany(f => f.Flatten()).Where(f => f.IsExpanded).Select(f => f.Id).ToHashSet();
        var tree = AppState.Archive.GetFolderTree();
        Folders = new ObservableCollection<FolderNodeViewModel>(tree.Select(t => new FolderNodeViewModel(t, expanded)));
        var total = tree.Sum(t => t.TotalCount);
        // For example, a total of 0 gives the plain title, and 42 gives the title formatted with
        // 42.
        RootTitle = total > 0 ? Localization.L.F("Main_MyArchiveCount", total) : Localization.L.T("Main_MyArchive");

        // An open folder list is reloaded so that it matches the changed archive.
        if (CurrentPage is MessageListViewModel list && CurrentPageKind == Page.Folder)
            _ = list.RefreshAsync();
    }

    public void RenameFolder(FolderNodeViewModel node)
    {
        var n = Dialogs.InputDialog.Ask(System.Windows.Application.Current.MainWindow, Localization.L.T("Main_RenameTitle"), Localization.L.T("Main_NewName"), node.Name, Localization.L.T("Main_Rename"));
        // A null answer, or an answer that equals the current name after trimming, ends without a
        // change.
        if (n == null || n.Trim() == node.Name) return;
        // The archive is only notified after a successful rename; an exception goes to the error
        // dialog instead.
        try { AppState.Archive.RenameFolder(node.Id, n); AppState.NotifyArchiveChanged(); }
        catch (Exception ex) { Ui.Error(ErrorText.Describe(ex)); }
    }

    public async Task DeleteFolderAsync(FolderNodeViewModel node)
    {
        if (!Ui.Confirm(Localization.L.F("Main_DeleteFolderConfirm", node.Name, node.TotalCount))) return;
        // Deletion runs off the UI thread.
        await Task.Run(() => AppState.Archive.DeleteFolder(node.Id));
        // Any open folder page is left, not only the deleted folder.
        if (CurrentPageKind == Page.Folder) Navigate(Page.Start);
        AppState.NotifyArchiveChanged();
    }

    public void ExportFolder(FolderNodeViewModel node)
    {
        // Choices are reloaded first so that the node's folder can be found; an id that is missing
        // leaves SelectedFolder null.
        ExportPage.RefreshFolders();
        ExportPage.SelectedFolder = ExportPage.FolderChoices.FirstOrDefault(f => f.Id == node.Id);
        Navigate(Page.Export);
    }
}
