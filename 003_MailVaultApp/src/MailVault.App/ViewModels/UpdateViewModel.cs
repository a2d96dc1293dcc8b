/*
 * Backs the update settings page: it shows the installed version and feed host, lets the user pick
 * the stable or beta channel and the auto-check and auto-install toggles, and runs manual checks
 * and installs. Refresh loads state from the install manifest and the app settings while _loading
 * is set, so the change handlers skip saving. A check result, from CheckAsync or a pending one
 * held by UpdateService, goes through ApplyCheck into _check. InstallAsync uses that stored check,
 * downloads with progress, then hands the staged result to UpdateService to apply and restart.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailVault.App.Localization;
using MailVault.App.Services;
using MailVault.Core;
using MailVault.Core.Updates;

namespace MailVault.App.ViewModels;

/// <summary>Settings → Updates: channel (stable/beta) + check/install.</summary>
public partial class UpdateViewModel : ObservableObject
{
    [ObservableProperty] private string _currentVersion = "";
    [ObservableProperty] private bool _isInstalled;
    [ObservableProperty] private int _channelIndex;
    [ObservableProperty] private bool _autoCheck;
    [ObservableProperty] private bool _autoInstall;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _statusIsError;
    [ObservableProperty] private bool _isBusy;

    // Result of the last check, shown only when “available”:
    [ObservableProperty] private bool _updateAvailable;
    [ObservableProperty] private string _updateTitle = "";
    [ObservableProperty] private ObservableCollection<string> _changes = [];
    /// <summary>
    /// Last check passed to ApplyCheck, kept even when it reported a problem; InstallAsync reads
    /// it.
    /// </summary>
    private UpdateCheck? _check;

    /// <summary>Guard, otherwise the assignments in Refresh trigger the change handlers.</summary>
    private bool _loading;

    /// <summary>
    /// Trailing separators are trimmed, so a base directory of "C:\App\" becomes "C:\App".
    /// </summary>
    public static string InstallDir => AppContext.BaseDirectory.TrimEnd('\\', '/');

    /// <summary>Where “Install now” writes to.</summary>
    public string InstallTarget => UpdateManager.DefaultInstallDir;

    /// <summary>On opening, reads afresh from the installation and the settings.</summary>
    public void Refresh()
    {
        _loading = true;
        CurrentVersion = BuildInfo.Current.Display;
        var manifest = InstallInfo.Load(InstallDir);
        IsInstalled = manifest is not null;
        // Index 1 is beta and 0 is stable; a missing manifest falls back to 0.
        ChannelIndex = manifest?.IncludesPrereleases == true ? 1 : 0;
        AutoCheck = AppState.Settings.Updates.AutoCheck;
        AutoInstall = AppState.Settings.Updates.AutoInstall;
        _loading = false;

        if (!IsInstalled)
            Status(L.T("Upd_NotInstalledStatus"), false);
        else if (UpdateService.Pending is { } pending)
            ApplyCheck(pending);
    }

    /// <summary>
    /// Only the host is shown; an environment-supplied feed base takes precedence over the default.
    /// </summary>
    public string ServerDisplay =>
        new Uri(UpdateManager.FeedBaseFromEnvironment ?? UpdateManager.DefaultFeedBase).Host;

    private void Status(string text, bool error)
    {
        StatusText = text;
        StatusIsError = error;
    }

    [RelayCommand]
    private async Task CheckAsync()
    {
        if (!IsInstalled) { Status(L.T("Upd_OnlyInstalled"), true); return; }
        IsBusy = true;
        // Hides any earlier result while the new search runs.
        UpdateAvailable = false;
        Status(L.T("Upd_Searching"), false);
        try
        {
            var check = await UpdateService.CheckNowAsync();
            // A null result gets the same message as a non-installed copy.
            if (check is null) { Status(L.T("Upd_OnlyInstalled"), true); return; }
            ApplyCheck(check);
        }
        catch (Exception ex)
        {
            Status(L.F("Upd_CheckFailed", ErrorText.Describe(ex)), true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void ApplyCheck(UpdateCheck check)
    {
        _check = check;
        // On a problem, UpdateAvailable, Changes and UpdateTitle keep their earlier values and
        // only the error status is set.
        if (check.Problem is not null)
        {
            Status(check.Problem, true);
            return;
        }

        UpdateAvailable = check.Available;
        Changes = new ObservableCollection<string>(check.Changes);
        UpdateTitle = L.F("Upd_AvailableTitle", check.TargetVersion);
        // When an update is available the status is cleared, so the title and change list stand
        // alone.
        Status(check.Available ? "" : L.F("Upd_UpToDate", check.TargetVersion), false);
    }

    [RelayCommand]
    private async Task InstallAsync()
    {
        var check = _check;
        // Does nothing without a stored check that reports an update.
        if (check is null || !check.Available) return;
        if (!Ui.Confirm(L.F("Upd_ConfirmInstall", check.TargetVersion))) return;

        var manager = await UpdateService.CreateManagerAsync();
        if (manager is null) return;
        string? staged = null;
        Ui.RunWithProgress(L.F("Upd_ProgressTitle", check.TargetVersion), async (p, ct) =>
        {
            staged = await manager.DownloadAsync(check, new Progress<(string Stage, double? Percent)>(s =>
                p.Report(new ProgressInfo(s.Stage, (int)(s.Percent ?? 0), s.Percent is null ? null : 100, s.Stage))), ct);
            return L.T("Upd_Ready");
        });
        // staged is null unless the download callback ran to completion and assigned it, so
        // nothing is applied in that case.
        if (staged is null) return;

        UpdateService.ApplyAndRestart(manager, staged, check.TargetVersion);
    }

    // -------- Not obtained this way: bring it into the installation --------

    [RelayCommand]
    private void InstallApp()
    {
        App.Current.InstallFromThisCopy(fromRunningApp: true);
    }

    partial void OnChannelIndexChanged(int value)
    {
        if (_loading) return;
        if (InstallInfo.Load(InstallDir) is not { } manifest) return;
        // Writes the channel name to the manifest, while Refresh derives the index from
        // IncludesPrereleases.
        manifest.Channel = value == 1 ? "beta" : "stable";
        manifest.Save(InstallDir);
        // A result from the previous channel no longer applies, so it is hidden.
        UpdateAvailable = false;
        Status(value == 1 ? L.T("Upd_ChannelBetaStatus") : L.T("Upd_ChannelStableStatus"), false);
    }

    partial void OnAutoCheckChanged(bool value)
    {
        if (_loading) return;
        // Each toggle is saved to settings as soon as it changes.
        AppState.Settings.Updates.AutoCheck = value;
        AppState.Settings.Save();
    }

    partial void OnAutoInstallChanged(bool value)
    {
        if (_loading) return;
        AppState.Settings.Updates.AutoInstall = value;
        AppState.Settings.Save();
    }
}
