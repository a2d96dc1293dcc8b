/*
 * Backs the web-access settings page by loading the stored web settings into observable
 * properties, writing edits back to AppState.Settings, restarting WebHost and showing server
 * status and the user table. Refresh must run first: it sets _loading so the change hooks fired
 * while copying values in do not save or restart. ApplyAsync is reached from the port command and
 * from the Enabled and LanAccess change hooks. UpdateStatus runs after restarts and user changes,
 * and whenever WebHost raises StateChanged. The user rows are rebuilt from WebHost.Users each
 * time, with folder ids shown as paths from the archive tree.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailVault.App.Dialogs;
using MailVault.App.Localization;
using MailVault.App.Services;
using MailVault.Core;
using MailVault.Web;

namespace MailVault.App.ViewModels;

/// <summary>One row of the user table. Does not subscribe to user changes: the lists
/// are rebuilt from scratch whenever possible.</summary>
public class WebUserRow : ObservableObject
{
    public required WebUser User { get; init; }

    public string UserName => User.UserName;
    public string Role => User.IsAdmin ? L.T("Web_RoleAdmin") : L.T("Web_RoleUser");
    public string Access { get; init; } = "";

    /// <summary>
    /// A locked account shows as locked even if it has logged in before; otherwise the last login
    /// is shown in local time.
    /// </summary>
    public string State => !User.Enabled ? L.T("Web_Locked")
        : User.LastLoginUtc is { } t ? L.F("Web_LastLogin", t.ToLocalTime())
        : L.T("Web_NeverLoggedIn");
}

/// <summary>Settings → Web access: own page on/off + port, own users/passwords.</summary>
public partial class WebSettingsViewModel : ObservableObject
{
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string _port = "8025";
    [ObservableProperty] private bool _lanAccess = true;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _statusIsError;
    [ObservableProperty] private ObservableCollection<string> _urls = [];
    [ObservableProperty] private ObservableCollection<WebUserRow> _users = [];
    [ObservableProperty] private WebUserRow? _selectedUser;

    // Suppresses the apply that setting Enabled/LanAccess causes while loading.
    private bool _loading;

    public WebSettingsViewModel() => WebHost.StateChanged += UpdateStatus;

    // Called when the settings page is opened.
    public void Refresh()
    {
        _loading = true;
        var w = AppState.Settings.Web;
        Enabled = w.Enabled;
        Port = w.Port.ToString();
        LanAccess = w.LanAccess;
        _loading = false;
        ReloadUsers();
        UpdateStatus();
    }

    private void ReloadUsers()
    {
        // Maps every folder id in the archive tree to its full path, so a child "2024" under
        // "Inbox" becomes "Inbox/2024".
        var names = new Dictionary<long, string>();
        void Walk(ArchiveFolder f, string prefix)
        {
            var p = prefix + f.Name;
            names[f.Id] = p;
            foreach (var c in f.Children) Walk(c, p + "/");
        }
        foreach (var f in AppState.Archive.GetFolderTree()) Walk(f, "");

        // Admins show as having everything, and non-admins with no folder ids show as sharing
        // nothing. An id no longer in the tree is listed as a deleted folder with its id rather
        // than being dropped.
        Users = new ObservableCollection<WebUserRow>(
            WebHost.Users.All.OrderBy(u => u.UserName)
                .Select(u => new WebUserRow
                {
                    User = u,
                    Access = u.IsAdmin
                        ? L.T("Web_All")
                        : u.AllowedFolderIds.Count == 0
                            ? L.T("Web_NothingShared")
                            : string.Join(", ", u.AllowedFolderIds.Select(
                                id => names.TryGetValue(id, out var n) ? n : L.F("Web_DeletedFolder", id)))
                }));
    }

    private void UpdateStatus()
    {
        Urls = new ObservableCollection<string>(WebHost.Urls);

        // A startup failure (e.g. port in use) must stay visible.
        if (WebHost.LastError is { } error)
        {
            StatusText = L.F("Web_StartFailed", error);
            StatusIsError = true;
            return;
        }

        if (WebHost.IsRunning)
        {
            // Reads the current rows, so ReloadUsers has to run before this for the no-users hint
            // to be accurate, as Refresh does.
            var msg = Users.Count == 0 ? "Web_RunningNoUsers" : "Web_Running";
            StatusText = L.T(msg);
            StatusIsError = false;
            return;
        }

        StatusText = L.T("Web_Off");
        StatusIsError = false;
    }

    // Enabled/Port/LanAccess are already set; stores them and restarts the server.
    private async Task ApplyAsync()
    {
        // Skips the callbacks that Refresh triggers while it copies the stored values in.
        if (_loading) return;
        // Ports below 1024, above 65535 or non-numeric (e.g. "80" or "abc") only show an error;
        // nothing is saved and the server is not restarted.
        if (!int.TryParse(Port, out var port) || port is < 1024 or > 65535)
        {
            StatusText = L.T("Web_InvalidPort");
            StatusIsError = true;
            return;
        }

        var w = AppState.Settings.Web;
        w.Enabled = Enabled;
        w.Port = port;
        w.LanAccess = LanAccess;
        AppState.Settings.Save();

        // Shown only while the restart is awaited; UpdateStatus then replaces it.
        StatusText = Enabled ? L.T("Web_Starting") : L.T("Web_Stopping");
        await WebHost.RestartAsync();
        UpdateStatus();
    }

    [RelayCommand]
    private Task ApplyPortAsync()
    {
        return ApplyAsync();
    }

    /// <summary>
    /// The returned task is discarded, so this does not wait for the restart.
    /// </summary>
    partial void OnEnabledChanged(bool value) => _ = ApplyAsync();

    partial void OnLanAccessChanged(bool value)
    {
        // While the server is disabled the new value is not saved until the next apply.
        if (Enabled)
            _ = ApplyAsync();
    }

    [RelayCommand]
    private void OpenInBrowser()
    {
        var url = WebHost.Urls.FirstOrDefault();
        if (url != null)
            Ui.OpenWithShell(url);
    }

    [RelayCommand]
    private void AddUser()
    {
        if (new WebUserWindow { Owner = Application.Current.MainWindow }.ShowDialog() == true)
            ReloadUsers();
        // Runs even if the dialog was cancelled, so the running message reflects the current user
        // count.
        UpdateStatus();
    }

    [RelayCommand]
    private void EditUser(WebUserRow? row)
    {
        var r = row ?? SelectedUser;
        if (r is null) return;
        if (new WebUserWindow(r.User) { Owner = Application.Current.MainWindow }.ShowDialog() == true)
        {
            // Signs the edited user out so the changed account details take effect on their next
            // login.
            WebHost.SignOut(r.UserName);
            ReloadUsers();
        }
    }

    [RelayCommand]
    private void DeleteUser(WebUserRow? row)
    {
        var r = row ?? SelectedUser;
        if (r is null) return;
        if (!Ui.Confirm(L.F("Web_DeleteUserConfirm", r.UserName))) return;
        WebHost.Users.Delete(r.UserName);
        WebHost.SignOut(r.UserName);
        ReloadUsers();
        // Deleting the last user changes the running message, so the status is refreshed.
        UpdateStatus();
    }
}
