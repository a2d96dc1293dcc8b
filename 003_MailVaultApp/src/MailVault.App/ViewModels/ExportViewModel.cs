/*
 * Backs the export tab. It builds an indented folder list with a whole-archive entry first, takes
 * a target directory and a format, gathers message ids, and hands them to Exporter behind a
 * progress dialog. The target directory is loaded from AppState.Settings at construction and saved
 * back on each export. FolderChoices stays empty until RefreshFolders runs.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailVault.App.Localization;
using MailVault.App.Services;
using MailVault.Core;
using Microsoft.Win32;

namespace MailVault.App.ViewModels;

/// <summary>
/// Export tab — export of a folder to EML/MBOX/PDF.
/// </summary>
public partial class ExportViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    [ObservableProperty]
    private ObservableCollection<FolderChoice> _folderChoices = new();

    [ObservableProperty]
    private FolderChoice? _selectedFolder;

    [ObservableProperty]
    private bool _formatEml = true;

    [ObservableProperty]
    private bool _formatMbox;

    [ObservableProperty]
    private bool _formatPdf;

    [ObservableProperty]
    private bool _keepStructure = true;

    [ObservableProperty]
    private string _targetPath = "";

    public ExportViewModel(MainViewModel main)
    {
        _main = main;
        // With no saved export directory, the default is a localized subfolder of the user's
        // Documents folder.
        TargetPath = AppState.Settings.LastExportDirectory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), L.T("Export_DefaultFolder"));
    }

    /// <summary>Refreshes the folder tree; on refresh it keeps the previous selection.</summary>
    public void RefreshFolders()
    {
        long? selected = SelectedFolder?.Id;
        var list = FolderList();
        FolderChoices = new ObservableCollection<FolderChoice>(list);
        // The whole-archive entry always sits at index 0, so list[0] exists. A previously selected
        // null Id matches that entry again, because null == null is true for long?.
        SelectedFolder = list.FirstOrDefault(f => f.Id == selected) ?? list[0];
    }

    /// <summary>The whole archive, then every folder indented under its parent (also the search page's list).</summary>
    internal static List<FolderChoice> FolderList()
    {
        var list = new List<FolderChoice> { new(null, L.T("Ai_WholeArchive"), "") };
        void Add(ArchiveFolder f, int depth)
        {
            // Each depth level adds four spaces, so a grandchild at depth 2 gets eight. Recursion
            // is depth-first, so children follow directly under their parent.
            list.Add(new FolderChoice(f.Id, new string(' ', depth * 4) + $"{f.Name} ({f.TotalCount:N0})", AppState.Archive.GetFolderPath(f.Id)));
            foreach (var child in f.Children)
                Add(child, depth + 1);
        }

        foreach (var root in AppState.Archive.GetFolderTree())
            Add(root, 0);
        return list;
    }

    [RelayCommand]
    private void Browse()
    {
        var dlg = new OpenFolderDialog
        {
            Title = L.T("Export_PickTarget"),
        };
        if (dlg.ShowDialog() == true)
            TargetPath = dlg.FolderName;
    }

    [RelayCommand]
    private void Export()
    {
        if (string.IsNullOrWhiteSpace(TargetPath))
        {
            Ui.Error(L.T("Export_NoTarget"));
            return;
        }

        var folder = SelectedFolder;
        // When the whole archive is selected (null Id), the ids of every root folder are
        // concatenated into one list.
        var ids = folder?.Id is long id
            ? AppState.Archive.GetMessageIds(id, true)
            : AppState.Archive.GetFolderTree().SelectMany(r => AppState.Archive.GetMessageIds(r.Id, true)).ToList();
        if (ids.Count == 0)
        {
            Ui.Info(L.T("Export_FolderEmpty"));
            return;
        }

        // Only one format is exported. MBOX wins over PDF, and EML is the fallback when neither
        // box is checked.
        var format = FormatMbox ? ExportFormat.Mbox : FormatPdf ? ExportFormat.Pdf : ExportFormat.Eml;
        var target = TargetPath.Trim();
        // Without structure, MBOX becomes one file inside the target. Its name comes from the
        // folder path, e.g. "Inbox/Work" turns into "Inbox_Work" before SafeName and ".mbox" are
        // applied.
        if (format == ExportFormat.Mbox && !KeepStructure)
            target = Path.Combine(target, Exporter.SafeName(string.IsNullOrEmpty(folder?.Path) ? L.T("Start_Archive") : folder!.Path.Replace('/', '_')) + ".mbox");

        // The chosen directory is remembered, not the derived .mbox file path.
        AppState.Settings.LastExportDirectory = TargetPath.Trim();
        AppState.Settings.Save();

        var done = Ui.RunWithProgress(L.T("Nav_Export"), async (p, ct) =>
        {
            // A PdfExport exists only for the PDF format and is disposed when the lambda finishes.
            using var pdf = format == ExportFormat.Pdf ? new PdfExport() : null;
            var written = await Exporter.ExportAsync(AppState.Archive, ids, target, format, KeepStructure, p, ct, pdf);
            return L.F("Export_Done", written, target);
        }, false);

        // The prompt appears only when RunWithProgress returns a result. For a single .mbox file,
        // the containing directory is opened instead.
        if (done is not null && Ui.Confirm(L.F("Export_OpenTarget", done)))
            Ui.OpenWithShell(Directory.Exists(target) ? target : Path.GetDirectoryName(target)!);
    }
}

/// <summary>A selection item (Export tab and AI chat).</summary>
public record FolderChoice(long? Id, string Display, string Path);

/// <summary>An option with a value and a display text.</summary>
public sealed record Option<T>(T Value, string Display);
