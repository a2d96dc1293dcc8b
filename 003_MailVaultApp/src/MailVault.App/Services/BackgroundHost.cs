using System.Windows.Forms;
using System.Windows.Threading;
using MailVault.App.Localization;

namespace MailVault.App.Services;

/// <summary>
/// What keeps working while the window is closed: the tray icon (open, exit, balloon notes) and the
/// scheduler's regular call — ArchiveScheduler has no timer of its own, this host calls RunDueAsync.
/// </summary>
public sealed class BackgroundHost : IDisposable
{
    private static readonly TimeSpan ScheduleTick = TimeSpan.FromMinutes(1);

    private readonly NotifyIcon _icon;
    private readonly DispatcherTimer _timer;
    private readonly CancellationTokenSource _cts = new();
    private bool _hintShown;

    public BackgroundHost(Action show, Action exit)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(L.T("Tray_Open"), null, (_, _) => show());
        menu.Items.Add(L.T("Tray_Exit"), null, (_, _) => exit());
        _icon = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(AppState.ExePath),
            Text = "MailVault",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => show();

        _timer = new DispatcherTimer { Interval = ScheduleTick };
        _timer.Tick += async (_, _) => await RunDueAsync();
        _timer.Start();
    }

    /// <summary>Runs the profiles that are due, off the UI thread as "Run now"; returns at once while another run holds the scheduler.</summary>
    private async Task RunDueAsync()
    {
        if (_cts.IsCancellationRequested) return;
        await Task.Run(() => AppState.Scheduler.RunDueAsync(_cts.Token));
    }

    public void ShowInfo(string title, string text) =>
        _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);

    /// <summary>Once per session, when closing the window only hides it.</summary>
    public void ShowStillRunningHint()
    {
        if (_hintShown) return;
        _hintShown = true;
        ShowInfo(L.T("Tray_StillRunningTitle"), L.T("Tray_StillRunningText"));
    }

    public void Dispose()
    {
        _timer.Stop();
        _cts.Cancel();
        _icon.Visible = false;
        _icon.Dispose();
    }
}
