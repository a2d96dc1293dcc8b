/*
 * Gathers the search page's inputs into a SearchCriteria and shows the hits as a
 * MessageListViewModel. Each filter is picked from an Option list, and the first entry of each
 * list is chosen at construction. The folder list comes from ExportViewModel.FolderList and is
 * rebuilt on every ArchiveChanged, keeping the chosen folder where it can. SearchAsync takes a
 * snapshot of the criteria. The result list's loader then applies SearchSyntax to the query and
 * calls AppState.Archive.Search unless the criteria are empty.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailVault.App.Localization;
using MailVault.App.Services;
using MailVault.Core;

namespace MailVault.App.ViewModels;

/// <summary>The search page: the search words (with SearchSyntax's key:value words) and the fields of
/// <see cref="SearchCriteria"/>; the hits are shown as a message list.</summary>
public partial class SearchViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    [ObservableProperty] private string _query = "";
    /// <summary>The extended fields are open.</summary>
    [ObservableProperty] private bool _showAdvanced;

    /// <summary>
    /// Every text field except attachment contents is searched by default.
    /// </summary>
    [ObservableProperty] private bool _inSubject = true;
    [ObservableProperty] private bool _inFromToCcBcc = true;
    [ObservableProperty] private bool _inBody = true;
    [ObservableProperty] private bool _inAttachmentNames = true;
    [ObservableProperty] private bool _inAttachmentContents;

    [ObservableProperty] private string _from = "";
    [ObservableProperty] private string _to = "";
    [ObservableProperty] private string _subject = "";

    public IReadOnlyList<Option<DateRangeType>> DateRanges { get; } =
        Enum.GetValues<DateRangeType>().Select(r => new Option<DateRangeType>(r, L.T("Search_Range_" + r))).ToList();
    [ObservableProperty] private Option<DateRangeType> _dateRange;
    [ObservableProperty] private DateTime? _dateFrom;
    [ObservableProperty] private DateTime? _dateTo;
    /// <summary>For "older than" / "not older than" days.</summary>
    [ObservableProperty] private string _days = "30";

    public IReadOnlyList<Option<bool?>> AttachmentChoices { get; } =
        [new(null, L.T("Search_AttachAny")), new(true, L.T("Search_AttachWith")), new(false, L.T("Search_AttachWithout"))];
    [ObservableProperty] private Option<bool?> _attachments;

    /// <summary>Message priority as the indexer stores it: 1 high, 3 normal, 5 low.</summary>
    public IReadOnlyList<Option<int?>> Priorities { get; } =
        [new(null, L.T("Search_PriorityAny")), new(1, L.T("Search_PriorityHigh")), new(3, L.T("Search_PriorityNormal")), new(5, L.T("Search_PriorityLow"))];
    [ObservableProperty] private Option<int?> _priority;

    /// <summary>Size limits in KB.</summary>
    [ObservableProperty] private string _sizeMinKb = "";
    [ObservableProperty] private string _sizeMaxKb = "";

    [ObservableProperty] private ObservableCollection<FolderChoice> _folders = new();
    [ObservableProperty] private FolderChoice? _folder;
    [ObservableProperty] private bool _folderRecurse = true;

    [ObservableProperty] private bool _sortByRelevance;

    /// <summary>The hits of the last search.</summary>
    [ObservableProperty] private MessageListViewModel? _results;

    /// <summary>The key:value words of the search field, for the help.</summary>
    public IReadOnlyList<SearchSyntax.Help> SyntaxHelp => SearchSyntax.Examples;

    public SearchViewModel(MainViewModel main)
    {
        _main = main;
        // Set through the backing fields, so no change notification fires during construction. The
        // first entry of each list means "any" or the first range.
        _dateRange = DateRanges[0];
        _attachments = AttachmentChoices[0];
        _priority = Priorities[0];
        AppState.ArchiveChanged += RefreshFolders;
        RefreshFolders();
    }

    /// <summary>The folder list; keeps the chosen folder.</summary>
    public void RefreshFolders()
    {
        // The chosen folder is remembered by Id and looked up in the new list. If no match is
        // found, the first entry is chosen, so FolderList must return at least one entry or the
        // indexing throws.
        long? selected = Folder?.Id;
        var list = ExportViewModel.FolderList();
        Folders = new ObservableCollection<FolderChoice>(list);
        Folder = list.FirstOrDefault(f => f.Id == selected) ?? list[0];
    }

    /// <summary>
    /// Text fields are parsed here. For example, Days "30" becomes 30, and SizeMinKb "100" becomes
    /// 102400 bytes. Blank or non-numeric input gives null, meaning no limit. With no folder
    /// chosen, FolderId is null.
    /// </summary>
    private SearchCriteria Criteria() => new()
    {
        Query = Query,
        InSubject = InSubject,
        InFromToCcBcc = InFromToCcBcc,
        InBody = InBody,
        InAttachmentNames = InAttachmentNames,
        InAttachmentContents = InAttachmentContents,
        From = From,
        To = To,
        Subject = Subject,
        DateRange = DateRange.Value,
        DateFrom = DateFrom,
        DateTo = DateTo,
        Days = int.TryParse(Days, out var days) ? days : null,
        HasAttachments = Attachments.Value,
        Priority = Priority.Value,
        SizeMinBytes = long.TryParse(SizeMinKb, out var min) ? min * 1024 : null,
        SizeMaxBytes = long.TryParse(SizeMaxKb, out var max) ? max * 1024 : null,
        FolderId = Folder?.Id,
        FolderRecurse = FolderRecurse,
        SortByRelevance = SortByRelevance,
    };

    [RelayCommand]
    private async Task SearchAsync()
    {
        // The criteria are captured once, so later edits on the page do not change what this
        // result list reloads.
        var criteria = Criteria();
        // SearchSyntax's errors (a bad date, an unknown value) show in the list's status line
        var results = new MessageListViewModel(L.T("Search_Results"), () =>
        {
            SearchSyntax.Apply(criteria);
            // IsEmpty is checked after SearchSyntax has applied the query. Empty criteria give an
            // empty list instead of searching the whole archive.
            return criteria.IsEmpty ? [] : AppState.Archive.Search(criteria);
        });
        // Assigned before the load is awaited so the view switches to the new list at once.
        Results = results;
        await results.RefreshAsync();
    }
}
