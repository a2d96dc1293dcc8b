/*
 * Feeds the start page by reading archive statistics, settings and profiles from AppState into
 * bindable properties, and turns button presses into navigation, searches, profile runs and
 * archive checks. Refresh rebuilds every displayed value and ends with RefreshCheck, which derives
 * the check panel from the result stored in settings. The constructor hooks both to
 * ArchiveCheckService events, so the panel follows checks started elsewhere as well as those
 * started by CheckNowAsync. Running a profile or a check calls Refresh afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailVault.App.Localization;
using MailVault.App.Services;
using MailVault.Core;

namespace MailVault.App.ViewModels;

/// <summary>The start overview: check briefly, archive, or open the search.</summary>
public partial class StartViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    [ObservableProperty] private string _quickSearch = "";
    [ObservableProperty] private string _messageCount = "";
    [ObservableProperty] private string _archiveSize = "";
    [ObservableProperty] private string _sizeDetail = "";
    [ObservableProperty] private string _checkTitle = "";
    [ObservableProperty] private string _checkDetail = "";
    [ObservableProperty] private bool _checkOk;
    [ObservableProperty] private bool _checkFailed;
    [ObservableProperty] private bool _checkRunning;
    /// <summary>The full error texts when <see cref="CheckFailed"/> is set.</summary>
    [ObservableProperty] private string _checkProblems = "";
    [ObservableProperty] private string _dataDirectory = "";
    [ObservableProperty] private string _dateRange = "";
    [ObservableProperty] private string _lastArchived = "";

    /// <summary>The key card: the encryption state
    /// (<see cref="ArchiveStats.IsProtected"/>).</summary>
    [ObservableProperty] private string _protectionText = "";

    /// <summary>The notice line: protected, but the
    /// recovery key not yet exported.</summary>
    [ObservableProperty] private bool _showRecoveryWarning;

    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<ArchiveProfile> _recentProfiles = new();

    public StartViewModel(MainViewModel main)
    {
        _main = main;
        // Completed redraws everything, since a check may change the stored result, while
        // RunningChanged only redraws the check panel.
        ArchiveCheckService.Completed += Refresh;
        ArchiveCheckService.RunningChanged += RefreshCheck;
    }

    public void Refresh()
    {
        var stats = AppState.Archive.GetStats();
        MessageCount = stats.MessageCount.ToString("N0");
        ArchiveSize = Ui.FormatSize(stats.DatabaseFileBytes);
        // Picks one of three texts: an empty-archive note when there are no messages, the original
        // size with the saved fraction when SavedFraction has a value, otherwise the original size
        // alone.
        SizeDetail = stats.MessageCount == 0
            ? L.T("Start_SizeEmpty")
            : stats.SavedFraction is double frac
                ? L.F("Start_SizeSaved", Ui.FormatSize(stats.TotalMessageBytes), frac)
                : L.F("Start_SizeOriginal", Ui.FormatSize(stats.TotalMessageBytes));
        DataDirectory = AppState.Archive.DataDirectory;
        // A range is shown only when both the oldest and newest dates exist; otherwise a dash is
        // shown.
        DateRange = stats.OldestMessageUtc is { } oldest && stats.NewestMessageUtc is { } newest
            ? $"{oldest.ToLocalTime():d} – {newest.ToLocalTime():d}" : "–";
        LastArchived = stats.LastArchivedUtc is { } last ? last.ToLocalTime().ToString("g") : L.T("Start_Never");

        ProtectionText = stats.IsProtected ? L.T("Start_Protected") : L.T("Start_NotProtected");
        ShowRecoveryWarning = stats.IsProtected && !AppState.Archive.RecoveryKeyExported;

        // Profiles never run sort as DateTime.MinValue and so come last; at most five are kept.
        RecentProfiles = new(AppState.Profiles.All
            .OrderByDescending(p => p.LastRunUtc ?? DateTime.MinValue)
            .Take(5));

        RefreshCheck();
    }

    /// <summary>Builds the check panel from the <i>remembered</i> result. No checking
    /// is done here. For another data directory this result says
    /// nothing, so show the initial state.</summary>
    private void RefreshCheck()
    {
        var check = AppState.Settings.ArchiveCheck;
        // A stored result counts only if a check ever ran and it was made on the current data
        // directory, compared case-insensitively.
        var valid = check.LastUtc is not null
            && string.Equals(check.DataDirectory, AppState.Archive.DataDirectory, StringComparison.OrdinalIgnoreCase);
        CheckRunning = ArchiveCheckService.IsRunning;
        // While a check runs, neither the ok nor the failed state is shown, even for a valid
        // stored result.
        CheckOk = valid && check.LastOk == true && !CheckRunning;
        CheckFailed = valid && check.LastOk == false && !CheckRunning;

        CheckTitle = CheckRunning ? L.T("Start_CheckRunning")
            : CheckOk ? L.T("Start_CheckOk")
            : CheckFailed ? L.T("Start_CheckFailed") : L.T("Start_CheckNever");
        // While running, CheckDetail is left alone so the progress text written by CheckNowAsync
        // stays visible.
        if (!CheckRunning)
            CheckDetail = !valid
                ? (check.Automatic ? L.T("Start_CheckSoon") : L.T("Start_CheckOff"))
                : L.F("Start_CheckWhen", check.LastUtc!.Value.ToLocalTime(), check.LastMessages);
        CheckProblems = CheckFailed ? string.Join(Environment.NewLine, check.LastProblems) : "";
    }

    [RelayCommand]
    private async Task CheckNowAsync()
    {
        // Prevents starting a second check while one is running.
        if (ArchiveCheckService.IsRunning) return;
        var progress = new Progress<ProgressInfo>(p =>
        {
            // The pattern skips a null or zero Total, which avoids dividing by zero; 250 of 1000
            // processed passes 0.25.
            if (p.Total is > 0)
                CheckDetail = L.F("Start_CheckProgress", p.Processed / (double)p.Total.Value);
        });
        CheckDetail = L.T("Start_CheckStarting");
        try { await ArchiveCheckService.RunAsync(progress); }
        catch (Exception ex) { Ui.Error(ErrorText.Describe(ex)); }
        // Runs after success or a reported error, so the page shows the newly stored check result
        // and current statistics.
        Refresh();
    }

    [RelayCommand]
    private void OpenDataDirectory() => Ui.OpenWithShell(AppState.Archive.DataDirectory);

    [RelayCommand]
    private void Search() => _main.ShowSearch(QuickSearch);

    [RelayCommand] private void GoArchive() => _main.Navigate(Page.Archive);
    [RelayCommand] private void GoExport() => _main.Navigate(Page.Export);
    [RelayCommand] private void GoSearch() => _main.Navigate(Page.Search);
    [RelayCommand] private void GoSettings() => _main.Navigate(Page.Settings);

    [RelayCommand]
    private void RunProfile(ArchiveProfile? p)
    {
        // A null profile from the binding is ignored without refreshing.
        if (p is null) return;
        ArchiveViewModel.Run(p);
        Refresh();
    }
}
