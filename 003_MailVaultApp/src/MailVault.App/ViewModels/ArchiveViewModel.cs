/*
 * Shows the archive profiles from AppState sorted by name, and lets the user create, edit, run and
 * delete them. Creating and editing both open a modal ProfileEditorWindow. A confirmed dialog
 * saves the profile and raises NotifyProfilesChanged, which comes back to Reload through the
 * constructor's subscription, and it may start a run as well. A run awaits the scheduler's
 * RunNowAsync inside Ui.RunWithProgress and then raises NotifyArchiveChanged.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailVault.App.Dialogs;
using MailVault.App.Localization;
using MailVault.App.Services;
using MailVault.Core;
using MailVault.Core.OAuth;

namespace MailVault.App.ViewModels;

/// <summary>Source tile displayed in the “new profile” dialog.</summary>
public sealed record SourceTile(ProfileType Type, string Title, string Description, string Icon);

/// <summary>Archive management — profile catalog and the profile editor.</summary>
public partial class ArchiveViewModel : ObservableObject
{
    /// <summary>
    /// Tiles offered when creating a profile. The Outlook and Thunderbird titles are fixed product
    /// names and are not looked up through L.T.
    /// </summary>
    public IReadOnlyList<SourceTile> Sources { get; } =
    [
        new(ProfileType.Imap, L.T("Source_ImapTitle"), L.T("Source_ImapDesc"), "\uE715"),
        new(ProfileType.Pop3, L.T("Source_Pop3Title"), L.T("Source_Pop3Desc"), "\uE8BD"),
        new(ProfileType.OutlookPst, "Microsoft Outlook", L.T("Source_OutlookDesc"), "\uE715"),
        new(ProfileType.Thunderbird, "Mozilla Thunderbird", L.T("Source_ThunderbirdDesc"), "\uE8F1"),
        new(ProfileType.EmlFolder, L.T("Source_EmlTitle"), L.T("Source_EmlDesc"), "\uE8B7"),
        new(ProfileType.Mbox, L.T("Profile_MboxFile"), L.T("Source_MboxDesc"), "\uE7B8"),
    ];

    [ObservableProperty]
    private ObservableCollection<ArchiveProfile> _profiles = new();

    [ObservableProperty]
    private ArchiveProfile? _selectedProfile;

    public ArchiveViewModel()
    {
        // Every ProfilesChanged rebuilds the list, including the ones this class raises itself
        // after a save or delete.
        AppState.ProfilesChanged += Reload;
        Reload();
    }

    private void Reload()
    {
        // The selection is kept by Id because Reload replaces the collection with fresh objects.
        // If no entry matches that Id, nothing is selected.
        var selected = SelectedProfile?.Id;
        Profiles = new ObservableCollection<ArchiveProfile>(
            AppState.Profiles.All.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase));
        SelectedProfile = Profiles.FirstOrDefault(p => p.Id == selected);
    }

    [RelayCommand]
    private void NewProfile(SourceTile tile)
    {
        // A new profile starts with only its type set. For Thunderbird the name is also prefilled.
        var profile = new ArchiveProfile { Type = tile.Type };
        if (tile.Type == ProfileType.Thunderbird)
            profile.Name = "Mozilla Thunderbird";
        Edit(profile);
    }

    [RelayCommand]
    private void EditProfile(ArchiveProfile? p)
    {
        // A command sent without a parameter acts on the selected profile. If nothing is selected,
        // it does nothing.
        if (p == null) p = SelectedProfile;
        if (p != null) Edit(p);
    }

    private static void Edit(ArchiveProfile profile)
    {
        var dlg = new ProfileEditorWindow(profile) { Owner = Application.Current.MainWindow };
        // Any result other than true, such as cancel or close, leaves the store untouched.
        if (dlg.ShowDialog() != true) return;

        // Saves the profile the dialog exposes, not necessarily the object passed in. The save and
        // the notification come before the optional run.
        AppState.Profiles.Save(dlg.Profile);
        AppState.NotifyProfilesChanged();

        if (dlg.RunAfterSave)
            Run(dlg.Profile);
    }

    [RelayCommand]
    private void RunProfile(ArchiveProfile? p)
    {
        if (p == null) p = SelectedProfile;
        if (p != null) Run(p);
    }

    /// <summary>
    /// Runs an archive import in the background with an indicator window.
    /// If an automatic run is already active, a waiting notice is reported
    /// before the import is handed to the scheduler.
    /// </summary>
    public static void Run(ArchiveProfile profile)
    {
        Ui.RunWithProgress(L.F("Archive_RunTitle", profile.Name), async (progress, ct) =>
        {
            if (AppState.Scheduler.IsRunning)
                progress.Report(new ProgressInfo(L.T("Archive_WaitForScheduled"), 0, null, L.T("Archive_WaitForScheduledLog")));

            // An Error in the outcome is rethrown as an exception so RunWithProgress receives the
            // failure. On success, the result's text is returned.
            var outcome = await AppState.Scheduler.RunNowAsync(profile, progress, ct);
            if (outcome.Error != null)
                throw new InvalidOperationException(outcome.Error);
            return outcome.Result!.ToString()!;
        }, false);
        // Raised after RunWithProgress returns. SearchViewModel, for example, rebuilds its folder
        // list on this event.
        AppState.NotifyArchiveChanged();
    }

    [RelayCommand]
    private void DeleteProfile(ArchiveProfile? p)
    {
        if (p == null) p = SelectedProfile;
        if (p == null) return;
        // Deleting needs confirmation. It also clears OAuthService state for the profile's Id when
        // a current service exists.
        if (!Ui.Confirm(L.F("Archive_DeleteConfirm", p.Name))) return;
        AppState.Profiles.Delete(p.Id);
        OAuthService.Current?.Forget(p.Id);
        AppState.NotifyProfilesChanged();
    }
}
