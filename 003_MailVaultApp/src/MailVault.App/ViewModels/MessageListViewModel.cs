/*
 * Holds one list of archived message summaries, filled by a caller-supplied loader that runs off
 * the UI thread. Most commands act on a selection built from the ListView's multi-selection, or
 * from the focused row when that is empty. A single item is saved through a file dialog. Several
 * items go to a chosen folder through the exporter, under a progress dialog. Deleting removes the
 * messages from the archive first, then from the visible list, then raises the archive-changed
 * notification.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using MailVault.App.Localization;
using MailVault.App.Services;
using CommunityToolkit.Mvvm.Input;
using MailVault.Core;
using Microsoft.Win32;

namespace MailVault.App.ViewModels;

public partial class MessageListViewModel : ObservableObject
{
    /// <summary>
    /// Runs on a thread-pool thread from RefreshAsync, so it must not touch WPF objects.
    /// </summary>
    private readonly Func<List<MessageSummary>> _loader;

    [ObservableProperty] private string _title;
    [ObservableProperty] private ObservableCollection<MessageSummary> _messages = [];
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isBusy;

    /// <summary>The focused row of the list.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedMessageId))]
    private MessageSummary? _selectedMessage;

    public long? SelectedMessageId => SelectedMessage?.Id;

    /// <summary>The ListView's full multi-selection.</summary>
    public IList SelectedItems { get; set; } = new List<object>();

    public MessageListViewModel(string title, Func<List<MessageSummary>> loader)
    {
        _title = title;
        _loader = loader;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsBusy = true;
        StatusText = L.T("List_Loading");
        try
        {
            // The loader runs in the background so the window stays responsive while the query
            // executes.
            var list = await Task.Run(_loader);
            Messages = new ObservableCollection<MessageSummary>(list);
            // For example, 0 rows shows List_NoneFound, 1 shows List_OneEmail, and 37 formats
            // List_Count with 37.
            StatusText = list.Count == 0 ? L.T("List_NoneFound") : list.Count == 1 ? L.T("List_OneEmail") : L.F("List_Count", list.Count);
        }
        catch (ArgumentException ex)
        {
            // A bad search query (e.g. an unbalanced quotation) - show it as a message, not a crash.
            StatusText = ex.Message;
            // The list is emptied so old results are not shown under the query error.
            Messages = [];
        }
        catch (Exception ex)
        {
            // Unlike a query error, any other failure leaves the previously loaded rows in place.
            StatusText = ErrorText.Describe(ex);
        }
        finally
        {
            // Both catch blocks handle every exception, so the busy flag is always cleared here.
            IsBusy = false;
        }
    }

    /// <summary>
    /// If the multi-selection holds no MessageSummary but a row is focused, the result is that
    /// single row; if neither is set, the result is empty and callers return.
    /// </summary>
    private List<MessageSummary> Selection()
    {
        var sel = SelectedItems.OfType<MessageSummary>().ToList();
        if (sel.Count == 0 && SelectedMessage is { } one) sel.Add(one);
        return sel;
    }

    /// <summary>
    /// The event is static, so each subscriber hears requests from every list instance.
    /// </summary>
    public static event Action<MessageSummary>? AiRequested;

    [RelayCommand]
    private void AskAi()
    {
        // Only the focused row is sent, not the multi-selection.
        if (SelectedMessage != null) AiRequested?.Invoke(SelectedMessage);
    }

    /// <summary>Double-click: open the message in the default mail client (as .eml).</summary>
    [RelayCommand]
    private void Open()
    {
        if (SelectedMessage == null) return;
        var raw = AppState.Archive.GetRawMessage(SelectedMessage.Id);
        Ui.OpenTempFile(Exporter.SafeName(SelectedMessage.Subject, 60) + ".eml", raw);
    }

    [RelayCommand]
    private void SaveAs()
    {
        var sel = Selection();
        if (sel.Count == 0) return;
        if (sel.Count == 1)
        {
            var dlg = new SaveFileDialog { FileName = Exporter.SafeName(sel[0].Subject, 80) + ".eml", Filter = L.T("List_EmlFilter") };
            // The raw bytes are fetched only after the user confirms the dialog, and they are
            // written unchanged.
            if (dlg.ShowDialog() == true) File.WriteAllBytes(dlg.FileName, AppState.Archive.GetRawMessage(sel[0].Id));
            return;
        }
        var folder = new OpenFolderDialog { Title = L.F("List_SaveManyTitle", sel.Count) };
        if (folder.ShowDialog() != true) return;
        // The ids are taken on the UI thread before the worker lambda runs.
        var ids = sel.Select(s => s.Id).ToList();
        Ui.RunWithProgress(L.T("List_Saving"), async (p, ct) =>
        {
            var n = await Exporter.ExportAsync(AppState.Archive, ids, folder.FolderName, ExportFormat.Eml, false, p, ct, null);
            return L.F("List_Saved", n);
        }, false);
    }
    [RelayCommand]
    private void SavePdf()
    {
        var sel = Selection();
        if (sel.Count == 0) return;
        var ids = sel.Select(s => s.Id).ToList();
        if (sel.Count == 1)
        {
            var dlg = new SaveFileDialog { FileName = Exporter.SafeName(sel[0].Subject, 80) + ".pdf", Filter = L.T("List_PdfFilter") };
            if (dlg.ShowDialog() != true) return;
            var file = dlg.FileName;   // capture now: the dialog object must not be touched from the worker thread
            if (Ui.RunWithProgress(L.T("List_SavingPdf"), async (p, ct) =>
            {
                using var pdf = new PdfExport();
                await pdf.WriteAsync(ids[0], file, ct);
                return L.F("List_Saved", 1);
            }, true) != null) Ui.OpenWithShell(file);
            return;
        }
        var folder = new OpenFolderDialog { Title = L.F("List_SaveManyTitle", sel.Count) };
        if (folder.ShowDialog() != true) return;
        Ui.RunWithProgress(L.T("List_SavingPdf"), async (p, ct) =>
        {
            // One PdfExport serves the whole batch and is disposed when the lambda completes.
            using var pdf = new PdfExport();
            var n = await Exporter.ExportAsync(AppState.Archive, ids, folder.FolderName, ExportFormat.Pdf, false, p, ct, pdf);
            return L.F("List_Saved", n);
        }, false);
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        var sel = Selection();
        if (sel.Count == 0) return;
        if (!Ui.Confirm(sel.Count == 1 ? L.F("List_DeleteOne", sel[0].Subject) : L.F("List_DeleteMany", sel.Count))) return;
        // If the delete throws, the rows below are never removed, so the list does not drop
        // messages that still exist.
        await Task.Run(() => AppState.Archive.DeleteMessages(sel.Select(s => s.Id)));
        // After the await, execution resumes on the UI thread, so the bound collection can be
        // changed here.
        foreach (var m in sel) Messages.Remove(m);
        StatusText = L.F("List_Deleted", sel.Count);
        AppState.NotifyArchiveChanged();
    }

    [RelayCommand]
    private void CopyToClipboard()
    {
        var sel = Selection();
        if (sel.Count == 0) return;
        // Each row becomes local date (short general format), a tab, the sender, a tab and the
        // subject, with one line per message.
        System.Windows.Clipboard.SetText(string.Join(Environment.NewLine,
            sel.Select(s => $"{s.DateUtc.ToLocalTime():g}\t{s.From}\t{s.Subject}")));
    }
}
