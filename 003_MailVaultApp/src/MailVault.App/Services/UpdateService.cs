using System.Runtime.InteropServices;
using System.Windows;
using MailVault.App.Localization;
using MailVault.App.ViewModels;
using MailVault.Core;
using MailVault.Core.Updates;

namespace MailVault.App.Services;

/// <summary>
/// Update checks, background download and applying the update while the app is idle.
/// </summary>
public static class UpdateService
{
    /// <summary>Result of the last check, if it offers a newer version.</summary>
    public static UpdateCheck? Pending { get; private set; }
    private static string InstallDir => UpdateViewModel.InstallDir;

    public static Task<UpdateManager?> CreateManagerAsync()
    {
        var install = InstallInfo.Load(InstallDir);
        return Task.FromResult(install is null ? null
            : new UpdateManager(install, InstallDir));
    }

    public static async Task<UpdateCheck?> CheckNowAsync()
    {
        var manager = await CreateManagerAsync();
        if (manager is null) return null;
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        var check = await Task.Run(() => manager.CheckAsync(cts.Token));
        AppState.Settings.Updates.LastCheckUtc = DateTime.UtcNow;
        AppState.Settings.Save();
        Pending = check.Available ? check : null;
        return check;
    }

    // ─── Background loop ───

    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
    private static readonly TimeSpan IdleNeeded = TimeSpan.FromMinutes(10);

    private static string? _notifiedVersion;
    private static string? _stagedVersion;
    private static string? _staging;
    private static bool _running;

    public static void Start()
    {
        if (_running) return;
        _running = true;
        _ = LoopAsync();
    }

    private static async Task LoopAsync()
    {
        // Leave it a moment after the app starts before making any requests.
        await Task.Delay(TimeSpan.FromSeconds(30));
        while (true)
        {
            try { await TickAsync(); } catch { /* no network, signature problems, whatever - retry later */ }
            await Task.Delay(_staging != null ? TimeSpan.FromMinutes(2) : TimeSpan.FromMinutes(15));
        }
    }

    private static async Task TickAsync()
    {
        var settings = AppState.Settings.Updates;
        if (!settings.AutoCheck || InstallInfo.Load(InstallDir) is null) return;

        if (_staging is null && (DateTime.UtcNow - (settings.LastCheckUtc ?? DateTime.MinValue) >= CheckInterval
            || Pending is not null))
        {
            var check = Pending ?? await CheckNowAsync();
            if (check is null || !check.Available) return;

            if (!settings.AutoInstall)
            {
                // Automatic install is off: notify once per version.
                if (_notifiedVersion != check.TargetVersion)
                {
                    _notifiedVersion = check.TargetVersion;
                    App.Current.Background?.ShowInfo(L.T("Upd_TrayAvailableTitle"), L.F("Upd_TrayAvailableText", check.TargetVersion));
                }
                return;
            }

            var manager = await CreateManagerAsync();
            if (manager is null) return;
            _staging = await manager.DownloadAsync(check);
            _stagedVersion = check.TargetVersion;
            if (MainWindowVisible())
                App.Current.Background?.ShowInfo(L.T("Upd_TrayPreparingTitle"), L.F("Upd_TrayPreparingText", check.TargetVersion));
        }

        if (_staging != null && settings.AutoInstall && IsIdle())
        {
            var manager = await CreateManagerAsync();
            if (manager is null) return;
            ApplyAndRestart(manager, _staging, _stagedVersion!);
        }
    }

    private static bool MainWindowVisible()
    {
        var window = System.Windows.Application.Current.MainWindow;
        return window is not null && window.IsVisible && window.WindowState != WindowState.Minimized;
    }

    // The update is applied only when nothing else is going on: no running profile, no other open windows, and the main window
    // (if it's visible) has been left undisturbed for a while. If that never happens, the staged files simply wait for the next attempt.
    private static bool IsIdle()
    {
        if (AppState.RunningProfile != null) return false;
        if (System.Windows.Application.Current.Windows.OfType<Window>().Any(
            w => w.IsVisible && w != System.Windows.Application.Current.MainWindow)) return false;
        return !MainWindowVisible() || UserIdleTime() >= IdleNeeded;
    }

    /// <summary>Writes and launches the apply script, then exits the app.</summary>
    public static void ApplyAndRestart(UpdateManager manager, string staging, string version)
    {
        var args = MainWindowVisible() ? "" : "--background";
        var script = manager.WriteApplyScript(staging, Environment.ProcessId, version, args);
        UpdateManager.LaunchApplyScript(script);
        App.Current.ExitApplication(true);
    }

    // ─── Keyboard and mouse inactivity ───

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    private static TimeSpan UserIdleTime()
    {
        var info = new LastInputInfo { cbSize = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        return TimeSpan.FromMilliseconds((uint)(Environment.TickCount - info.dwTime));
    }
}
