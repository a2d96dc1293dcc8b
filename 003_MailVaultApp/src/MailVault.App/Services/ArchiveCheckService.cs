using MailVault.App.Localization;
using MailVault.Core;

namespace MailVault.App.Services;

/// <summary>
/// The archive check (MailArchive.CheckArchive), one at a time: started from the start page, from the
/// settings, and automatically now and then when ArchiveCheck.Automatic is on. The last result is kept
/// in AppSettings.ArchiveCheck.
/// </summary>
public static class ArchiveCheckService
{
    private static readonly TimeSpan AutomaticEvery = TimeSpan.FromDays(7);
    private static int _running;
    private static bool _started;

    public static bool IsRunning => _running != 0;

    /// <summary>Raised (on the UI thread) when a check has finished.</summary>
    public static event Action? Completed;
    /// <summary>Raised (on the UI thread) when a check starts or ends.</summary>
    public static event Action? RunningChanged;

    /// <summary>Starts the automatic check: a while after the start, then whenever the last one is a week old.</summary>
    public static void Start()
    {
        if (_started) return;
        _started = true;
        _ = LoopAsync();
    }

    private static async Task LoopAsync()
    {
        await Task.Delay(TimeSpan.FromMinutes(5));
        while (true)
        {
            var check = AppState.Settings.ArchiveCheck;
            var current = string.Equals(check.DataDirectory, AppState.Archive.DataDirectory, StringComparison.OrdinalIgnoreCase);
            if (check.Automatic && (!current || check.LastUtc is null || DateTime.UtcNow - check.LastUtc >= AutomaticEvery))
            {
                try { await RunAsync(null); }
                catch (Exception) { /* the archive is busy or gone - try again next round */ }
            }
            await Task.Delay(TimeSpan.FromHours(1));
        }
    }

    /// <summary>Checks the archive. Null when a check is already running.</summary>
    /// <param name="insertLog">Report the start and the outcome as log lines to <paramref name="progress"/>.</param>
    public static async Task<ArchiveCheckResult?> RunAsync(IProgress<ProgressInfo>? progress, CancellationToken ct = default,
        bool insertLog = true)
    {
        if (Interlocked.Exchange(ref _running, 1) == 1) return null;
        AppState.OnUi(() => RunningChanged?.Invoke());
        try
        {
            var archive = AppState.Archive;
            if (insertLog) progress?.Report(new ProgressInfo(LogLine: L.T("Check_Started")));
            var result = await Task.Run(() => archive.CheckArchive(progress, ct), ct);

            var check = AppState.Settings.ArchiveCheck;
            check.LastUtc = result.CheckedUtc;
            check.LastOk = result.Ok;
            check.LastMessages = result.MessagesChecked;
            check.LastProblems = result.Problems.ToList();
            check.DataDirectory = archive.DataDirectory;
            AppState.OnUi(AppState.Settings.Save);

            if (insertLog)
                progress?.Report(new ProgressInfo(LogLine: result.Ok
                    ? L.F("Check_Ok", result.MessagesChecked)
                    : L.F("Check_Problems", result.Problems.Count)));
            return result;
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
            AppState.OnUi(() =>
            {
                RunningChanged?.Invoke();
                Completed?.Invoke();
            });
        }
    }
}
