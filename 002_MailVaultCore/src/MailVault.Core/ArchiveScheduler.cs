using MailVault.Core.Localization;
using MailVault.Core.OAuth;

namespace MailVault.Core;

/// <summary>Result of one profile run, handed to whoever triggered it.</summary>
/// <param name="Error">Null on success; otherwise the description of the failure.</param>
/// <param name="NotificationSent">A message actually left for the mail server.</param>
/// <param name="NotificationError">Set when a message had to go out but could not.</param>
public sealed record ProfileRunOutcome(
    ArchiveProfile Profile,
    ImportResult? Result,
    string? Error,
    bool NotificationSent,
    string? NotificationError);

/// <summary>
/// Decides which profiles are due, runs them one at a time, and keeps the
/// failure notification state of each profile.
/// </summary>
/// <remarks>
/// Deliberately not a timer: the host calls <see cref="RunDueAsync"/> regularly
/// while it runs, and <see cref="NextRunUtc(ArchiveProfile)"/> says when a
/// profile gets acted on.
///
/// Failure policy (<see cref="NotificationSettings"/>): the failure mail goes out when the
/// failures in a row reach <c>FailureThreshold</c>; while they go on, a reminder follows once
/// <c>RepeatHours</c> have passed since the last mail. A recovery sends once, if
/// <c>NotifyOnRecovery</c>. Persisting <c>FailureNotifiedUtc</c> is what makes this hold across restarts.
/// </remarks>
public sealed class ArchiveScheduler
{
    private readonly ProfileStore _profiles;
    /// <summary>
    /// Does the actual import work. The scheduler only sequences the calls and records what they
    /// return.
    /// </summary>
    private readonly Func<ArchiveProfile, IProgress<ProgressInfo>?, CancellationToken, Task<ImportResult>> _run;
    private readonly Func<NotificationSettings> _notification;
    private readonly Func<NotificationSettings, INotifier> _notifierFactory;
    /// <summary>
    /// The clock and the zone are injected so that due times can be computed for any moment.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    private readonly TimeZoneInfo _zone;

    /// <summary>Fires when a run starts and when it finishes - the UI shows status from these.</summary>
    public event Action<ArchiveProfile>? RunStarted;
    /// <summary>
    /// Both events fire while RunGate is still held by the run that raised them.
    /// </summary>
    public event Action<ProfileRunOutcome>? RunFinished;

    /// <summary>
    /// The single gate every runner shares: the scheduler's own loop, the
    /// run-all automation, and a manual "Run now" from the UI.
    /// </summary>
    public SemaphoreSlim RunGate { get; } = new(1, 1);

    /// <summary>
    /// Creates the scheduler over the given profile store.
    /// </summary>
    /// <param name="run">Runs one profile; the archive work stays the host's job.</param>
    /// <param name="zone">null - the machine's own time zone.</param>
    public ArchiveScheduler(
        ProfileStore profiles,
        Func<ArchiveProfile, IProgress<ProgressInfo>?, CancellationToken, Task<ImportResult>> run,
        Func<NotificationSettings> notification,
        Func<NotificationSettings, INotifier>? notifierFactory = null,
        Func<DateTime>? utcNow = null,
        TimeZoneInfo? zone = null)
    {
        _profiles = profiles;
        _run = run;
        _notification = notification;
        // By default, notifications go out over SMTP with the settings current at send time.
        _notifierFactory = notifierFactory ?? (s => new SmtpNotifier(s));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _zone = zone ?? TimeZoneInfo.Local;
    }

    /// <summary>
    /// When the profile should run next, given an interval or daily wall-clock
    /// schedule. Null for profiles without scheduling.
    /// </summary>
    /// <remarks>
    /// A Daily profile last ran 09:00 today, next is 09:00 tomorrow.
    /// <paramref name="zone"/> is consulted every time, so the wall-clock time stays put.
    /// </remarks>
    public static DateTime? NextRunUtc(ArchiveProfile p, DateTime nowUtc, TimeZoneInfo zone)
    {
        switch (p.Schedule)
        {
            case ScheduleKind.Interval:
            {
                // Intervals have a floor of 5 minutes; an interval of 0 or 1 still runs every 5
                // minutes.
                var minutes = Math.Max(5, p.IntervalMinutes);
                // A profile that has never run is due at once.
                return p.LastRunUtc is { } last ? last.AddMinutes(minutes) : nowUtc;
            }
            case ScheduleKind.Daily:
                // A daily time that cannot be parsed makes the profile behave as unscheduled: it
                // is never due.
                if (!ArchiveProfile.TryParseTime(p.DailyTime!, out var tod))
                    return null;
                if (p.LastRunUtc is null)
                    return nowUtc; // never run: due at once
                // The work is done in local wall-clock time, so 09:00 stays 09:00 on both sides of
                // a DST change.
                var local = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, zone);
                var target = local.Date + tod;

                // The most recent occurrence of the time of day; if a run already
                // happened at or after it, the day counts as done.
                if (target > local)
                    target = target.AddDays(-1);
                // Example: daily at 09:00, now 08:00 local. The target steps back to yesterday
                // 09:00. A run at or after that time makes today 09:00 next; otherwise yesterday
                // 09:00 is returned as overdue.
                var currentUtc = ToUtc(target, zone);
                return p.LastRunUtc is { } done && done >= currentUtc
                    ? ToUtc(target.AddDays(1), zone)
                    : currentUtc;
            default:
                return null;
        }
    }

    /// <summary>Local times in a DST gap do not exist; move them forward by an hour.</summary>
    private static DateTime ToUtc(DateTime local, TimeZoneInfo zone)
    {
        // An Unspecified kind is needed because ConvertTimeToUtc rejects a Local-kind value paired
        // with any zone other than TimeZoneInfo.Local.
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // ConvertTimeToUtc throws for a time skipped by DST. For example, 02:30 on a
        // spring-forward night becomes 03:30.
        if (zone.IsInvalidTime(local))
            local = local.AddHours(1);
        return TimeZoneInfo.ConvertTimeToUtc(local, zone);
    }

    public DateTime? NextRunUtc(ArchiveProfile p) => NextRunUtc(p, _utcNow(), _zone);

    /// <summary>
    /// A count of 0 means some runner (loop, run-all or manual) currently holds the gate.
    /// </summary>
    public bool IsRunning => RunGate.CurrentCount == 0;

    /// <summary>
    /// Profiles whose <see cref="NextRunUtc(ArchiveProfile)"/> is now or before it, in due
    /// order. Unscheduled profiles are never returned.
    /// </summary>
    public IReadOnlyList<ArchiveProfile> DueProfiles()
    {
        var now = _utcNow();
        // One "now" is used for the whole list, so filter and sort agree. Each profile is
        // evaluated once.
        return _profiles.All
            .Select(p => (Profile: p, Next: NextRunUtc(p, now, _zone)))
            .Where(x => x.Next is { } n && n <= now)
            .OrderBy(x => x.Next)
            .Select(x => x.Profile)
            .ToList();
    }

    /// <summary>
    /// Runs every due profile now, in schedule order, one after another.
    /// Returns immediately (empty list) if another runner already holds
    /// <see cref="RunGate"/>, so the caller's own tick never queues up behind
    /// a long import.
    /// </summary>
    public async Task<IReadOnlyList<ProfileRunOutcome>> RunDueAsync(CancellationToken ct)
    {
        var outcomes = new List<ProfileRunOutcome>();
        // A zero timeout fails at once when the gate is taken, which gives the empty result
        // described above.
        if (!await RunGate.WaitAsync(0, ct))
            return outcomes;
        try
        {
            foreach (var profile in DueProfiles())
            {
                if (ct.IsCancellationRequested)
                    break;

                // Re-fetch: the profile may have changed or been deleted since
                // DueProfiles ran.
                var current = _profiles.Get(profile.Id);
                // This also re-checks that the profile is due, because earlier runs in this loop
                // may have taken long or changed its schedule.
                if (current == null || NextRunUtc(current) is not { } n || n > _utcNow())
                    continue;
                outcomes.Add(await RunCoreAsync(current, automatic: true, progress: null, ct));
            }
        }
        finally
        {
            RunGate.Release();
        }
        return outcomes;
    }

    #region Automation (endpoint run-all)

    /// <summary>
    /// Run EVERY profile that has a schedule, regardless of NextRunUtc.
    /// Waits for the gate if another run is in flight.
    /// </summary>
    public async Task<IReadOnlyList<ProfileRunOutcome>> RunAllScheduledAsync(CancellationToken ct)
    {
        var outcomes = new List<ProfileRunOutcome>();
        // Unlike RunDueAsync, this waits for the gate instead of giving up.
        await RunGate.WaitAsync(ct);
        try
        {
            // Due-ness is ignored; only profiles without any schedule are skipped.
            foreach (var p in _profiles.All.Where(p => p.Schedule != ScheduleKind.None))
            {
                if (ct.IsCancellationRequested)
                    break;
                outcomes.Add(await RunCoreAsync(p, automatic: true, progress: null, ct));
            }
        }
        finally
        {
            RunGate.Release();
        }
        return outcomes;
    }

    #endregion

    /// <summary>"Run now" from the UI: waits for the gate even if a run is in flight.</summary>
    public async Task<ProfileRunOutcome> RunNowAsync(ArchiveProfile profile,
        IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        await RunGate.WaitAsync(ct);
        try
        {
            return await RunCoreAsync(profile, automatic: false, progress, ct);
        }
        finally
        {
            RunGate.Release();
        }
    }

    private async Task<ProfileRunOutcome> RunCoreAsync(ArchiveProfile profile, bool automatic,
        IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        RunStarted?.Invoke(profile);

        ImportResult? result = null;
        string? error = null;
        var signInRequired = false;
        try
        {
            result = await _run(profile, progress, ct);
        }
        // Cancellation of our own run is a cancellation, not a failure.
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancelled run gets a result marked Cancelled and no error, so the failure streak
            // stays as it was.
            result = new ImportResult { Cancelled = true };
        }
        catch (Exception ex)
        {
            // An OperationCanceledException not caused by ct, such as a timeout inside the run,
            // lands here and counts as a failure.
            error = ErrorText.Describe(ex);
            // Decided here because the exception is only available in this catch.
            signInRequired = IsSignInRequired(profile, ex);
        }

        // ---- persist run state, and decide the notification ---------------
        var now = _utcNow();
        var settings = _notification();
        string? mailSubject = null;
        string? mailBody = null;
        // The mail text is chosen inside the update so it sees the counts as stored. If Update
        // yields null, the outcome falls back to the profile as passed in.
        var updated = _profiles.Update(profile.Id, p =>
        {
            // Set for every outcome, including a cancel, so NextRunUtc moves on either way.
            p.LastRunUtc = now;
            // A cancelled run neither succeeds nor fails: the failure state stays as it was.
            if (result is { Cancelled: true })
            {
                p.LastResult = result.ToString();
                return;
            }
            if (error == null)
            {
                p.LastSuccessUtc = now;
                (p.LastError, p.LastResult) = (null, result!.ToString());
                // A recovery mail only follows a failure mail that was actually recorded. A streak
                // that stayed below the threshold ends silently.
                if (p.FailureNotifiedUtc != null)
                {
                    // RecoveryMail is given the streak length before it is reset below.
                    if (settings.NotifyOnRecovery)
                        (mailSubject, mailBody) = RecoveryMail(p, p.ConsecutiveFailures, result!);
                    p.FailureNotifiedUtc = null;
                }
                p.ConsecutiveFailures = 0;
                return;
            }
            // The count is raised before the threshold test. With FailureThreshold 3, the third
            // failure in a row sends the mail.
            p.ConsecutiveFailures++;
            p.LastError = error;
            // Failures are still counted while notifications are off. If they are enabled later
            // with the streak already past the threshold, the next failure mails at once.
            if (!settings.IsConfigured || !settings.Enabled)
                return;
            // Example with RepeatHours 24: after a failure mail on Monday at 09:00, the reminder
            // goes with the first failing run at or after Tuesday 09:00.
            var reminder = p.FailureNotifiedUtc != null;
            if (reminder ? now - p.FailureNotifiedUtc >= TimeSpan.FromHours(settings.RepeatHours)
                         : p.ConsecutiveFailures >= settings.FailureThreshold)
            {
                (mailSubject, mailBody) = signInRequired
                    ? SignInMail(p, error, reminder)
                    : FailureMail(p, error, reminder);
                // Recorded before sending. A failed send of a failure mail clears it again below.
                p.FailureNotifiedUtc = now;
            }
        }) ?? profile;

        // ---- send ----------------------------------------------------------
        var sent = false;
        string? notificationError = null;
        if (mailSubject != null)
        {
            try
            {
                // Not tied to the run's token. State already counts this mail as decided, and
                // cancelling must not drop it.
                await _notifierFactory(settings).SendAsync(mailSubject, mailBody!, CancellationToken.None);
                sent = true;
            }
            catch (Exception ex)
            {
                notificationError = ErrorText.Describe(ex);
                // Only a failure or reminder mail is re-armed. A failed recovery mail is not
                // retried, since FailureNotifiedUtc is already null.
                if (error != null)
                    // The failure mail did not go out: the next failing run tries again.
                    updated = _profiles.Update(profile.Id, p => p.FailureNotifiedUtc = null) ?? updated;
            }
        }

        var outcome = new ProfileRunOutcome(updated, result, error, sent, notificationError);
        RunFinished?.Invoke(outcome);
        return outcome;
    }

    #region Message text

    /// <summary>
    /// Mail times use the machine's local zone, not the scheduler's _zone.
    /// </summary>
    private static string Local(DateTime? utc) =>
        utc is { } u ? CoreText.F("Mail_LocalTime", u.ToLocalTime()) : CoreText.T("Mail_Never");

    /// <summary>
    /// Server profiles name user and host through the resource text; folder profiles name their
    /// path.
    /// </summary>
    private static string Source(ArchiveProfile p) => p.IsServer
        ? CoreText.F("Mail_ServerSource", p.UserName, p.Host)
        : p.Path;

    /// <summary>Formats a body and normalises CRLF line endings to LF.</summary>
    private static string Body(string key, params object[] args) =>
        CoreText.F(key, args).Replace("\r\n", "\n");

    /// <summary>
    /// A reminder wraps the normal subject in the reminder format rather than replacing it.
    /// </summary>
    internal static (string Subject, string Body) FailureMail(ArchiveProfile p, string error, bool reminder)
    {
        var subject = CoreText.F("Mail_Failure_Subject", p.Name);
        if (reminder)
            subject = CoreText.F("Mail_Reminder_Subject", subject);
        var body = Body("Mail_Failure_Body",
            p.Name, Source(p), p.ConsecutiveFailures, error, Local(p.LastSuccessUtc), Local(p.LastRunUtc),
            p.ScheduleDisplay);
        return (subject, body);
    }

    /// <summary>
    /// True if the failure means the user has to sign in again: an OAuth token
    /// that needs re-authorisation, or an authentication failure on a profile
    /// that does not use a password.
    /// </summary>
    internal static bool IsSignInRequired(ArchiveProfile profile, Exception ex)
    {
        // Walk the whole chain: the mail core may wrap a token failure.
        for (Exception? cur = ex; cur != null; cur = cur.InnerException)
        {
            // Only token failures that need re-authorisation count; other OAuth errors get the
            // normal failure mail.
            if (cur is OAuthException oauth && oauth.ReauthRequired)
                return true;
            // For password profiles, an authentication failure is reported as an ordinary failure,
            // not as a sign-in problem.
            if (cur is MailKit.Security.AuthenticationException && profile.AuthMethod != MailAuth.Password)
                return true;
        }
        return false;
    }

    /// <summary>A token refresh failure, phrased as a sign-in problem.</summary>
    internal static (string Subject, string Body) SignInMail(ArchiveProfile p, string error, bool reminder)
    {
        var subject = CoreText.F("Mail_SignIn_Subject", p.Name);
        if (reminder)
            subject = CoreText.F("Mail_Reminder_Subject", subject);
        // Falls back to the enum name when no provider is registered for the method.
        var provider = OAuthProviders.For(p.AuthMethod)?.DisplayName ?? p.AuthMethod.ToString();
        var body = Body("Mail_SignIn_Body",
            p.Name, Source(p), provider, error, Local(p.LastSuccessUtc), Local(p.LastRunUtc), p.ScheduleDisplay);
        return (subject, body);
    }

    /// <summary>
    /// failures is the length of the streak that just ended.
    /// </summary>
    internal static (string Subject, string Body) RecoveryMail(ArchiveProfile p, int failures, ImportResult result)
    {
        var subject = CoreText.F("Mail_Recovery_Subject", p.Name);
        var body = Body("Mail_Recovery_Body", p.Name, Source(p), failures, result);
        return (subject, body);
    }

    #endregion

    /// <summary>
    /// "Send test email": one real message through the same path a run uses.
    /// Throws on any SMTP problem - the caller shows it, nothing is retried.
    /// </summary>
    public static Task SendTestAsync(NotificationSettings settings, CancellationToken ct) =>
        new SmtpNotifier(settings).SendAsync(CoreText.T("Mail_Test_Subject"), CoreText.T("Mail_Test_Body"), ct);
}
