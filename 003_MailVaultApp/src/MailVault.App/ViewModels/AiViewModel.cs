/*
 * Keeps the chat as an ordered list of entries and re-renders it, with the pending status line,
 * into ChatHtml after every change. Each question goes to an assistant that is created lazily with
 * the settings object and folder scope current at that moment. The assistant is dropped when the
 * scope changes or the chat is cleared, and Refresh drops it when the settings object was
 * replaced. The scope list is rebuilt on archive changes, keeping the chosen folder by id, and the
 * contact network is built off the UI thread for the same scope.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailVault.App.Dialogs;
using MailVault.App.Localization;
using MailVault.App.Services;
using MailVault.Core;
using MailVault.Core.Ai;

namespace MailVault.App.ViewModels;

/// <summary>
/// The AI page: questions to AiAssistant over the archive tools (the whole archive or one folder),
/// the answers as HTML (AiHtml) with links to the cited messages, and the contact network.
/// </summary>
public partial class AiViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// User entries are flagged true and answers false, and only NewChat clears the list.
    /// </summary>
    private readonly List<AiHtml.ChatEntry> _entries = [];
    /// <summary>
    /// Null is cached too, so a cited id that is missing from the archive is looked up only once.
    /// </summary>
    private readonly Dictionary<long, string?> _titles = [];
    private AiAssistant? _assistant;
    /// <summary>
    /// This is compared by reference, not by value, with the current settings object.
    /// </summary>
    private AiSettings? _assistantSettings;
    /// <summary>
    /// While a question runs this holds "thinking" and then each progress string, and it is null
    /// when idle.
    /// </summary>
    private string? _pending;
    /// <summary>
    /// This exists only during AskAsync, so Cancel does nothing at other times.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AskCommand))] private string _question = "";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AskCommand))] private bool _isBusy;
    [ObservableProperty] private string _chatHtml = "";
    [ObservableProperty] private string _networkHtml = "";
    [ObservableProperty] private ObservableCollection<ScopeChoice> _scopes = new();
    [ObservableProperty] private ScopeChoice? _selectedScope;

    /// <summary>The built-in prompts, by category.</summary>
    public IReadOnlyList<AiPromptCategory> PromptCategories { get; } = AiPromptLibrary.Categories;

    public AiViewModel(MainViewModel main)
    {
        _main = main;
        AppState.ArchiveChanged += RefreshScopes;
    }

    /// <summary>On opening the page: settings may have changed, folders too.</summary>
    public void Refresh()
    {
        // Save replaces the Ai object, so a new reference means the next question builds a new
        // assistant while the transcript stays.
        if (!ReferenceEquals(_assistantSettings, AppState.Settings.Ai)) _assistant = null;
        if (Scopes.Count == 0) RefreshScopes();
        Render();
        // The network is drawn only on the first visit, while the HTML is still empty.
        if (NetworkHtml.Length == 0) _ = DrawNetworkAsync();
    }

    private void RefreshScopes()
    {
        var selected = SelectedScope?.FolderId;
        // The first entry is always the whole archive with a null id, and folders follow
        // depth-first, for example a root's child indented four spaces.
        var list = new List<ScopeChoice> { new(null, L.T("Ai_WholeArchive")) };
        void Add(ArchiveFolder f, int depth)
        {
            list.Add(new ScopeChoice(f.Id, new string(' ', depth * 4) + f.Name));
            foreach (var child in f.Children) Add(child, depth + 1);
        }
        foreach (var root in AppState.Archive.GetFolderTree()) Add(root, 0);
        Scopes = new ObservableCollection<ScopeChoice>(list);
        // Reselecting the same folder id keeps the conversation, and a folder that is gone falls
        // back to the whole archive.
        SelectedScope = list.FirstOrDefault(s => s.FolderId == selected) ?? list[0];
    }

    /// <summary>Another scope is another conversation: the tools only see that folder.</summary>
    partial void OnSelectedScopeChanged(ScopeChoice? oldValue, ScopeChoice? newValue)
    {
        if (oldValue?.FolderId == newValue?.FolderId) return;
        NewChat();
        // The first selection has a null old value, so the network is left for Refresh to draw.
        if (oldValue != null) _ = DrawNetworkAsync();
    }

    private IReadOnlyCollection<long>? ScopeFolders =>
        SelectedScope?.FolderId is long id ? [id] : null;

    private bool CanAsk() => !IsBusy && Question.Trim().Length > 0;

    [RelayCommand(CanExecute = nameof(CanAsk))]
    private async Task AskAsync()
    {
        var question = Question.Trim();
        // The question appears before the answer arrives, and the box is emptied.
        _entries.Add(new AiHtml.ChatEntry(true, question));
        Question = "";
        IsBusy = true;
        _pending = L.T("Ai_Thinking");
        Render();
        _cts = new CancellationTokenSource();
        try
        {
            // without an API key the assistant says so (as its answer)
            if (_assistant == null)
            {
                _assistantSettings = AppState.Settings.Ai;
                // The tools capture the scope at creation, which is why a scope change must clear
                // the assistant.
                _assistant = new AiAssistant(_assistantSettings, new AiArchiveTools(AppState.Archive, ScopeFolders));
            }
            // Progress posts each report to the context it was created on, and each report updates
            // the pending line and re-renders.
            var answer = await _assistant.AskAsync(question, new Progress<string>(s => { _pending = s; Render(); }), _cts.Token);
            // Tokens are summed, so 1200 in and 300 out show as 1500.
            _entries.Add(new AiHtml.ChatEntry(false, answer.Text,
                L.F("Ai_Meta", answer.ToolCalls, answer.EmailsRead, answer.InputTokens + answer.OutputTokens)));
        }
        catch (OperationCanceledException)
        {
            _entries.Add(new AiHtml.ChatEntry(false, L.T("Ai_Cancelled")));
        }
        catch (Exception ex)
        {
            _entries.Add(new AiHtml.ChatEntry(false, ErrorText.Describe(ex)));
        }
        finally
        {
            // These reset on every outcome, which re-enables Ask once the question box has text.
            _pending = null;
            IsBusy = false;
            _cts.Dispose();
            _cts = null;
            Render();
        }
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private void NewChat()
    {
        _assistant = null;
        _entries.Clear();
        Render();
    }

    /// <summary>A prompt from the library goes into the question box.</summary>
    [RelayCommand]
    private void UsePrompt(AiPrompt? prompt)
    {
        if (prompt != null) Question = prompt.Prompt;
    }

    /// <summary>"Ask AI about this email": a new conversation over the whole archive about that message.</summary>
    public void PrepareForMessage(MessageSummary m)
    {
        if (Scopes.Count == 0) RefreshScopes();
        // The explicit NewChat still clears the chat when the scope was already the whole archive
        // and no change event fires.
        SelectedScope = Scopes[0];
        NewChat();
        Question = L.F("Ai_AboutMessage", m.Id, string.IsNullOrWhiteSpace(m.Subject) ? L.T("Common_NoSubject") : m.Subject);
    }

    /// <summary>A cited message, opened from the answer.</summary>
    public void OpenMessage(long id)
    {
        // Ids that are not in the archive are ignored.
        if (AppState.Archive.GetSummary(id) is null) return;
        new MessageWindow(id) { Owner = Application.Current.MainWindow }.Show();
    }

    /// <summary>A contact clicked in the network: the search page with their messages.</summary>
    public void ShowContact(string address) => _main.ShowSearch(address);

    [RelayCommand]
    private async Task DrawNetworkAsync()
    {
        var archive = AppState.Archive;
        // The archive and scope are read here on the UI thread, before the background work starts.
        var scope = ScopeFolders;
        var network = await Task.Run(() =>
        {
            var folders = scope == null ? null : archive.GetFolderIdsWithDescendants(scope);
            return ContactNetwork.Build(archive.GetHeaderRows(folders), null, 150, 2, true, null, null, 60);
        });
        NetworkHtml = AiHtml.Network(network);
    }

    private void Render() => ChatHtml = AiHtml.Chat(_entries, _pending, CitationTitle);

    private string? CitationTitle(long id)
    {
        // Titles take the form "local short date · sender · subject", with the no-subject text
        // used for blank subjects.
        if (!_titles.TryGetValue(id, out var title))
            _titles[id] = title = AppState.Archive.GetSummary(id) is { } s
                ? $"{s.DateUtc.ToLocalTime():d} · {s.FromName} · {(string.IsNullOrWhiteSpace(s.Subject) ? L.T("Common_NoSubject") : s.Subject)}"
                : null;
        return title;
    }
}
