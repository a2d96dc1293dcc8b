/*
 * Edits the automation settings held in AppState.Settings. Refresh copies the stored values into
 * editable text and flag properties. Apply writes them back into a fresh NotificationSettings,
 * which is checked before it is saved or used for a test mail. The autostart and tray toggles are
 * saved as soon as they change, except while Refresh is loading values. The schedule table is
 * rebuilt whenever AppState reports a change to the profiles or to the run state.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailVault.App.Localization;
using MailVault.App.Services;
using MailVault.Core;

namespace MailVault.App.ViewModels;

/// <summary>
/// The settings tab's "Automation" section: start with Windows, tray, notification e-mail (SMTP),
/// and the automatic-archive schedules of the profiles.
/// </summary>
public partial class AutomationSettingsViewModel : ObservableObject
{
    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private string _autostartHint = "";
    [ObservableProperty] private bool _closeToTray;

    /// <summary>Schedules can change while this page is open (save of a profile).</summary>
    [ObservableProperty] private ObservableCollection<ProfileScheduleRow> _schedules = new();

    // Notification settings.
    [ObservableProperty] private bool _notifyEnabled;
    [ObservableProperty] private string _notifyTo = "";
    [ObservableProperty] private string _smtpHost = "";
    /// <summary>
    /// The port is kept as text so the field can be left empty or hold a typo; Apply turns it into
    /// a number.
    /// </summary>
    [ObservableProperty] private string _smtpPort = "";
    [ObservableProperty] private int _smtpSecurity;
    [ObservableProperty] private string _smtpUser = "";
    [ObservableProperty] private string _smtpFrom = "";
    [ObservableProperty] private bool _smtpIgnoreCert;
    /// <summary>
    /// This is a plain property, so setting it raises no change notification; FromProfileAsync
    /// raises PasswordReloadRequested after changing it.
    /// </summary>
    public string SmtpPassword { get; set; } = "";

    // Failure mails: threshold, reminder interval and recovery mail.
    [ObservableProperty] private string _failureThreshold = "2";
    [ObservableProperty] private string _repeatHours = "24";
    [ObservableProperty] private bool _notifyOnRecovery = true;

    [ObservableProperty] private string _notifyStatus = "";
    [ObservableProperty] private bool _notifyStatusIsError;
    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// Set only for the duration of Refresh so the OnStartWithWindowsChanged and
    /// OnCloseToTrayChanged hooks don't re-register autostart or save settings while stored values
    /// are being loaded.
    /// </summary>
    private bool _loading;

    public AutomationSettingsViewModel()
    {
        // Both static events call the same rebuild, so the next-run column updates while this page
        // is open.
        AppState.ProfilesChanged += RefreshSchedules;
        AppState.RunStateChanged += RefreshSchedules;
    }

    public void Refresh()
    {
        _loading = true;
        var s = AppState.Settings;
        // The checkbox reflects the actual registration for this executable path, not the saved
        // StartWithWindows flag.
        StartWithWindows = AppState.Autostart.IsEnabled(AppState.ExePath);
        // If autostart is not on for this executable but some other command is registered, the
        // hint shows that command.
        AutostartHint = !StartWithWindows && AppState.Autostart.RegisteredCommand is { } other
            ? L.F("Auto_OtherAutostart", other)
            : "";
        CloseToTray = s.CloseToTray;

        var n = s.Notification;
        NotifyEnabled = n.Enabled;
        NotifyTo = n.To;
        SmtpHost = n.SmtpHost;
        // A stored port of 0 means unset and is shown as an empty field.
        SmtpPort = n.SmtpPort > 0 ? n.SmtpPort.ToString() : "";
        SmtpSecurity = (int)n.Security;
        SmtpUser = n.UserName;
        SmtpFrom = n.From;
        SmtpIgnoreCert = n.AcceptInvalidCertificates;
        SmtpPassword = n.Password;
        FailureThreshold = n.FailureThreshold.ToString();
        RepeatHours = n.RepeatHours.ToString();
        NotifyOnRecovery = n.NotifyOnRecovery;
        _loading = false;

        RefreshSchedules();
    }

    private void RefreshSchedules()
    {
        // Without a scheduler the existing rows stay as they are.
        if (AppState.Scheduler is null) return;
        // The whole collection is replaced rather than edited, so the view sees a new Schedules
        // value; rows are sorted by profile name.
        Schedules = new ObservableCollection<ProfileScheduleRow>(
            AppState.Profiles.All.OrderBy(p => p.Name).Select(p =>
            {
                var next = AppState.Scheduler.NextRunUtc(p);
                var running = AppState.RunningProfile?.Id == p.Id;
                // Checked in order: running, no next run, overdue, then a local time. For example,
                // a next run five minutes in the past shows as due.
                var nextText = running
                    ? L.T("Auto_Running")
                    : next is null ? "–"
                    : next.Value <= DateTime.UtcNow ? L.T("Auto_Due")
                    : L.F("Auto_NextFormat", next.Value.ToLocalTime());

                // A recorded error takes precedence over the last-run summary and includes the
                // count of consecutive failures.
                var lastText = p.LastError is { } err
                    ? L.F("Auto_Error", p.ConsecutiveFailures, err)
                    : p.LastRunUtc is { } at
                        ? L.F("Auto_LastRun", at.ToLocalTime(), p.LastResult)
                        : L.T("Auto_NotRunYet");

                return new ProfileScheduleRow(p.Name, p.ScheduleDisplay, nextText, lastText, p.LastError is not null);
            }));
    }

    /// <summary>
    /// Fills n from the form and returns an error message, or null when the values may be used.
    /// </summary>
    private string? Apply(NotificationSettings n)
    {
        n.Enabled = NotifyEnabled;
        n.To = NotifyTo.Trim();
        n.SmtpHost = SmtpHost.Trim();
        // Out-of-range or unparsable input becomes 0: "587" gives 587, while "70000" or "abc" give
        // 0.
        n.SmtpPort = int.TryParse(SmtpPort, out var port) && port is > 0 and < 65536 ? port : 0;
        n.Security = (ConnectionSecurity)Math.Max(0, SmtpSecurity);
        n.UserName = SmtpUser.Trim();
        n.From = SmtpFrom.Trim();
        n.AcceptInvalidCertificates = SmtpIgnoreCert;
        n.Password = SmtpPassword;
        // For example, "0" becomes 1, "100" becomes 50 and "x" falls back to 2.
        n.FailureThreshold = int.TryParse(FailureThreshold, out var th) ? Math.Clamp(th, 1, 50) : 2;
        // The upper limit is 336 hours (14 days); unparsable input gives 24.
        n.RepeatHours = int.TryParse(RepeatHours, out var rh) ? Math.Clamp(rh, 1, 24 * 14) : 24;
        n.NotifyOnRecovery = NotifyOnRecovery;

        // A disabled notification is valid even if incomplete, so switching it off can always be
        // saved.
        if (!n.Enabled) return null;
        if (!n.IsConfigured) return L.T("Auto_IncompleteFull");
        // A bad recipient list is reported by showing the parser's FormatException message.
        try { SmtpNotifier.ParseRecipients(n.To); } catch (FormatException ex) { return ex.Message; }
        return null;
    }

    private void Status(string text, bool error)
    {
        NotifyStatus = text;
        NotifyStatusIsError = error;
    }

    [RelayCommand]
    private void SaveNotification()
    {
        // Validation runs on a new object, so AppState.Settings stays untouched when a problem is
        // found.
        var n = new NotificationSettings();
        var problem = Apply(n);
        if (problem is not null)
        {
            Status(problem, true);
            return;
        }
        AppState.Settings.Notification = n;
        AppState.Settings.Save();
        Status(n.Enabled ? L.T("Auto_SavedOn") : L.T("Auto_SavedOff"), false);
    }

    [RelayCommand]
    private async Task SendTestAsync()
    {
        var n = new NotificationSettings();
        var problem = Apply(n);
        // Apply skips the completeness check when notifications are disabled, so a test mail
        // checks it here.
        if (problem is null && !n.IsConfigured) problem = L.T("Auto_Incomplete");
        if (problem is not null)
        {
            Status(problem, true);
            return;
        }

        IsBusy = true;
        Status(L.T("Auto_Sending"), false);
        try
        {
            // If the send does not finish within 45 seconds, the resulting exception is shown like
            // any other failure.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            await ArchiveScheduler.SendTestAsync(n, cts.Token);
            Status(L.F("Auto_Sent", n.To), false);
        }
        catch (Exception ex)
        {
            Status(L.F("Auto_SendFailed", ErrorText.Describe(ex)), true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Notification server via the mail provider: from the sender address — or, failing that, the user name.
    /// </summary>
    [RelayCommand]
    private async Task AutoConfigAsync()
    {
        // The sender address is used when it contains '@'; otherwise the user name is tried.
        var email = (SmtpFrom.Contains('@') ? SmtpFrom : SmtpUser).Trim();
        if (!email.Contains('@'))
        {
            Status(L.T("Auto_EnterSender"), true);
            return;
        }

        IsBusy = true;
        Status(L.T("Auto_Discovering"), false);
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var found = await AutoConfig.DiscoverAsync(email, cts.Token);
            // Covers both a null discovery result and a result without an SMTP entry.
            if (found?.Smtp is not { } smtp)
            {
                Status(L.T("Auto_NoSmtp"), true);
                return;
            }
            SmtpHost = smtp.Host;
            SmtpPort = smtp.Port > 0 ? smtp.Port.ToString() : "";
            SmtpSecurity = (int)smtp.Security;
            // The user name and sender are filled in only when they are blank, so existing entries
            // are kept.
            if (string.IsNullOrWhiteSpace(SmtpUser)) SmtpUser = smtp.UserName;
            if (string.IsNullOrWhiteSpace(SmtpFrom)) SmtpFrom = email;
            Status(
                L.F("Auto_Found", smtp.Host, smtp.Port, found.Source) + (found.Hint is null ? "" : " " + found.Hint),
                found.Hint is not null);
        }
        catch (Exception ex)
        {
            Status(L.F("Profile_DiscoveryFailed", ErrorText.Describe(ex)), true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Raised after the password was taken over from a server profile.</summary>
    public event Action? PasswordReloadRequested;

    [RelayCommand]
    private async Task FromProfileAsync()
    {
        // Takes the first server profile in AppState.Profiles.All order whose user name contains
        // '@'.
        var source = AppState.Profiles.All.FirstOrDefault(p => p.IsServer && p.UserName.Contains('@'));
        if (source is null)
        {
            Status(L.T("Auto_NoProfile"), true);
            return;
        }

        SmtpUser = source.UserName;
        SmtpFrom = source.UserName; // SMTP sender equals the sign-in name in almost all cases
        SmtpPassword = source.Password;
        PasswordReloadRequested?.Invoke();
        if (string.IsNullOrWhiteSpace(NotifyTo)) NotifyTo = source.UserName;
        // Runs after SmtpFrom is set, so discovery uses the profile's user name as the address.
        await AutoConfigAsync();
    }

    // ---- Autostart / tray ------------------------------------------------------------------

    partial void OnStartWithWindowsChanged(bool value)
    {
        if (_loading) return;
        try
        {
            // Autostart is registered first; if that throws, the setting is not saved and the
            // error is shown.
            AppState.Autostart.Set(value, AppState.ExePath);
            AppState.Settings.StartWithWindows = value;
            AppState.Settings.Save();
            // Switching autostart off also clears any hint about another registered command.
            AutostartHint = value ? L.T("Auto_AutostartOn") : "";
        }
        catch (Exception ex)
        {
            Ui.Error(L.F("Auto_AutostartFailed", ErrorText.Describe(ex)));
        }
    }

    partial void OnCloseToTrayChanged(bool value)
    {
        if (_loading) return;
        // Saved immediately, with no separate save step.
        AppState.Settings.CloseToTray = value;
        AppState.Settings.Save();
    }
}
