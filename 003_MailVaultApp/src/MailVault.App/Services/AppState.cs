using System.IO;
using System.Windows;
using MailVault.Core;
using MailVault.Core.OAuth;

namespace MailVault.App.Services;

/// <summary>The single instances the whole process shares: settings, the archive, profiles and the scheduler.</summary>
public static class AppState
{
    public static AppSettings Settings { get; private set; } = new();
    public static MailArchive Archive { get; private set; } = null!;
    public static ProfileStore Profiles { get; private set; } = null!;
    public static ArchiveScheduler Scheduler { get; private set; } = null!;
    public static Autostart Autostart { get; } = new("MailVault Home", @"Software\Microsoft\Windows\CurrentVersion\Run");

    /// <summary>The profile a background run is working for, or null — for the window's progress line.</summary>
    public static ArchiveProfile? RunningProfile { get; private set; }

    /// <summary>Raised (on the UI thread) when the archive's content may have changed.</summary>
    public static event Action? ArchiveChanged;
    /// <summary>Raised (on the UI thread) when a profile was added, changed or removed.</summary>
    public static event Action? ProfilesChanged;
    /// <summary>Raised (on the UI thread) when a background run starts or ends.</summary>
    public static event Action? RunStateChanged;

    public static string ExePath => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "MailVault.exe");

    /// <summary>Wires everything up once the archive folder is known. Must run on the UI thread; the web server starts asynchronously.</summary>
    public static void Initialize(AppSettings settings, MailArchive archive)
    {
        Settings = settings;
        Archive = archive;
        Profiles = new ProfileStore(archive.DataDirectory);
        settings.OAuth ??= new();
        OAuthProviders.ApplyUserClients(settings.OAuth);
        OAuthService.Current = new OAuthService(new OAuthTokenStore(archive.DataDirectory));
        ArchiveImport.CleanupLeftovers(archive.DataDirectory);
        Profiles.Changed += NotifyProfilesChanged;
        Scheduler = new ArchiveScheduler(Profiles,
            (p, progress, ct) => ImportJob.RunAsync(Archive, p, progress, ct), () => Settings.Notification);

        Scheduler.RunStarted += p =>
        {
            RunningProfile = p;
            OnUi(() => RunStateChanged?.Invoke());
        };
        Scheduler.RunFinished += outcome =>
        {
            RunningProfile = null;
            OnUi(() => RunStateChanged?.Invoke());
            if (outcome.Result is { Archived: > 0 }) NotifyArchiveChanged();
        };
    }

    /// <summary>Whether any profile archives on a schedule — the app then stays resident in the tray.</summary>
    public static bool HasScheduledProfiles => Profiles.All.Any(p => p.Schedule != ScheduleKind.None);

    public static void NotifyArchiveChanged() => OnUi(() => ArchiveChanged?.Invoke());
    public static void NotifyProfilesChanged() => OnUi(() => ProfilesChanged?.Invoke());

    public static void OnUi(Action a)
    {
        var d = Application.Current?.Dispatcher;
        if (d == null || d.CheckAccess()) a();
        else d.BeginInvoke(a);
    }

    public static void Shutdown()
    {
        try { Archive?.Dispose(); } catch { }
    }

    /// <summary>True when the close button should hide the window to the tray rather than quit.</summary>
    public static bool ShouldStayInTray => Settings.CloseToTray
        && (HasScheduledProfiles || Settings.Web.Enabled);
}
