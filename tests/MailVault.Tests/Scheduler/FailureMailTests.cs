using MailVault.Core;
using MailVault.Core.Localization;
using MailVault.Core.OAuth;
using MailVault.Tests.Sources;

namespace MailVault.Tests.Scheduler;

public class FailureMailTests
{
    [Fact]
    public async Task Failure_mail_waits_for_the_threshold_reminds_after_the_repeat_hours_and_recovery_mails_once_and_a_cancelled_run_changes_neither()
    {
        using var rig = new Rig();
        using var smtp = new SmtpSink();
        // With a threshold of 3 and a repeat of 2 hours, the first mail goes at the third failure
        // in a row and a reminder only once two hours have passed since that mail.
        rig.Notification = Rig.Settings(smtp.Port) with { FailureThreshold = 3, RepeatHours = 2 };
        var p = rig.Mbox("Old mail"); // its file is missing
        // Each run first moves the set clock, so the runs fall at 0, 1, 2, 3.5 and 4 hours, and
        // later ones at 5 and 6.
        Task<ProfileRunOutcome> RunAfter(double hours)
        {
            rig.Now = rig.Now.AddHours(hours);
            return rig.Scheduler.RunNowAsync(p, null, default);
        }

        Assert.False((await RunAfter(0)).NotificationSent);
        Assert.False((await RunAfter(1)).NotificationSent);
        var first = await RunAfter(1); // the third failure in a row
        Assert.True(first.NotificationSent);
        Assert.Equal(first.Error, first.Profile.LastError);
        // This run is 1.5 hours after the first mail, still inside the repeat window, so nothing
        // is sent.
        Assert.False((await RunAfter(1.5)).NotificationSent);
        var reminder = await RunAfter(0.5); // two hours after the mail
        Assert.Equal((true, 5), (reminder.NotificationSent, reminder.Profile.ConsecutiveFailures));

        // With mails in the file the next run would succeed, so the cancelled run shows that a
        // cancel counts as neither a failure nor a success.
        Rig.WriteMbox(p, 1, 2);
        using (var cts = new CancellationTokenSource())
        {
            var cancelled = await rig.Scheduler.RunNowAsync(p, new CancelOnReport(cts), cts.Token);
            Assert.Equal((true, false, null, 5), (cancelled.Result!.Cancelled, cancelled.NotificationSent,
                cancelled.Profile.LastSuccessUtc, cancelled.Profile.ConsecutiveFailures));
        }
        var recovered = await RunAfter(1);
        Assert.Equal((true, null, recovered.Result!.ToString(), 0), (recovered.NotificationSent, recovered.Profile.LastError,
            recovered.Profile.LastResult, recovered.Profile.ConsecutiveFailures));
        // A second success in a row sends nothing, so recovery is mailed only once.
        Assert.False((await RunAfter(1)).NotificationSent);

        var failure = CoreText.F("Mail_Failure_Subject", "Old mail");
        // Exactly three mails, in this order; the reminder subject wraps the failure subject.
        Assert.Equal([failure, CoreText.F("Mail_Reminder_Subject", failure), CoreText.F("Mail_Recovery_Subject", "Old mail")],
            smtp.Received.Select(m => m.Message.Subject));
        Assert.Equal(["me@example.test"], smtp.Received[0].To);
        Assert.Contains(first.Error!, smtp.Received[0].Message.TextBody);
        Assert.Contains(recovered.Result.ToString(), smtp.Received[2].Message.TextBody);
    }

    /// <summary>Cancels the run at its first progress report.</summary>
    private sealed class CancelOnReport(CancellationTokenSource cts) : IProgress<ProgressInfo>
    {
        public void Report(ProgressInfo value) => cts.Cancel();
    }

    [Fact]
    public async Task A_failure_mail_that_could_not_go_out_goes_with_the_next_failure_and_none_while_disabled_or_recovery_mails_off()
    {
        using var rig = new Rig();
        using var smtp = new SmtpSink();
        // Nobody listens on this port, so the failure mail fails with connection refused, which
        // comes back as NotificationError.
        rig.Notification = Rig.Settings(SmtpSink.ClosedPort());
        var p = rig.Mbox("Old mail");

        var lost = await rig.Scheduler.RunNowAsync(p, null, default);
        Assert.Equal((false, CoreText.T("Err_ConnectionRefused")), (lost.NotificationSent, lost.NotificationError));

        rig.Notification = Rig.Settings(smtp.Port);
        rig.Now = rig.Now.AddHours(1);
        // The earlier mail never went out, so this failure an hour later sends the failure
        // subject, not a reminder.
        Assert.True((await rig.Scheduler.RunNowAsync(p, null, default)).NotificationSent);
        Assert.Equal(CoreText.F("Mail_Failure_Subject", "Old mail"), Assert.Single(smtp.Received).Message.Subject);

        // While disabled, a day later nothing is sent and no error is reported, but the failure
        // still counts, making 3.
        rig.Notification = rig.Notification with { Enabled = false };
        rig.Now = rig.Now.AddDays(1);
        var quiet = await rig.Scheduler.RunNowAsync(p, null, default);
        Assert.Equal((false, null, 3), (quiet.NotificationSent, quiet.NotificationError, quiet.Profile.ConsecutiveFailures));

        // With recovery mails off, this success sends nothing, and the sink still holds only the
        // one failure mail.
        rig.Notification = rig.Notification with { Enabled = true, NotifyOnRecovery = false };
        Rig.WriteMbox(p, 1);
        Assert.False((await rig.Scheduler.RunNowAsync(p, null, default)).NotificationSent);
        Assert.Single(smtp.Received);
    }

    [Fact]
    public async Task Send_test_email_reaches_every_recipient_and_refuses_a_bad_one_or_missing_settings()
    {
        using var smtp = new SmtpSink();
        // One address bare and one with a display name, separated by a semicolon.
        var s = Rig.Settings(smtp.Port) with { To = "anna@example.test; Ben <ben@example.test>" };

        await ArchiveScheduler.SendTestAsync(s, default);
        var (to, message) = Assert.Single(smtp.Received);
        Assert.Equal(["anna@example.test", "ben@example.test"], to);
        Assert.Equal((CoreText.T("Mail_Test_Subject"), "notify@example.test"), (message.Subject, message.From.Mailboxes.Single().Address));
        // Line endings are made plain so the comparison does not depend on how the body text was
        // encoded.
        Assert.Equal(CoreText.T("Mail_Test_Body"), message.TextBody!.Replace("\r\n", "\n").TrimEnd());

        // One bad entry in the list refuses the whole send.
        var bad = await Assert.ThrowsAsync<FormatException>(() => ArchiveScheduler.SendTestAsync(s with { To = "anna@example.test, nobody" }, default));
        Assert.Equal(CoreText.F("Notify_InvalidRecipient", "nobody"), bad.Message);
        // A blank host counts as not configured.
        var off = await Assert.ThrowsAsync<InvalidOperationException>(() => ArchiveScheduler.SendTestAsync(s with { SmtpHost = " " }, default));
        Assert.Equal(CoreText.T("Notify_NotConfigured"), off.Message);
        Assert.Single(smtp.Received);
    }
}

/// <summary>Sign-in failures for real: dovecot and the OAuth stand-in of the server tests.</summary>
[Collection("mail servers")]
public class SignInMailTests(MailServers servers)
{
    [Theory]
    [InlineData(MailAuth.Microsoft, "revoked", "Mail_SignIn_Subject")] // the refresh is refused
    [InlineData(MailAuth.Microsoft, null, "Mail_SignIn_Subject")] // the server refuses the token
    [InlineData(MailAuth.Password, null, "Mail_Failure_Subject")] // a wrong password is an ordinary failure
    public async Task Refused_refresh_or_refused_token_mails_the_sign_in_request(MailAuth auth, string? refresh, string subjectKey)
    {
        using var rig = new Rig();
        using var smtp = new SmtpSink();
        rig.Notification = Rig.Settings(smtp.Port);
        OAuthProviders.ApplyUserClients(new OAuthClientSettings { MicrosoftClientId = "mailvault-test", SignInServer = servers.OAuthUrl });
        // Protect and Unprotect pass values through unchanged, so tokens are kept as they are in
        // the temp dir.
        var oauth = OAuthService.Current = new OAuthService(new OAuthTokenStore(rig.Dir.Path) { Protect = v => v, Unprotect = v => v });
        try
        {
            var p = new ArchiveProfile
            {
                Name = "Work", Type = ProfileType.Imap, AuthMethod = auth, Host = "127.0.0.1", Port = servers.ImapPort,
                Security = ConnectionSecurity.None, UserName = MailServers.User,
            };
            rig.Profiles.Save(p);
            // Expired with a refresh token to try, or valid but made up.
            oauth.Remember(p.Id, MailAuth.Microsoft, new OAuthTokens("made-up", DateTime.UtcNow.AddHours(refresh is null ? 1 : -1), refresh, null));

            var outcome = await rig.Scheduler.RunNowAsync(p, null, default);
            Assert.True(outcome.NotificationSent);
            var mail = Assert.Single(smtp.Received).Message;
            Assert.Equal(CoreText.F(subjectKey, "Work"), mail.Subject);
            Assert.Contains(outcome.Error!, mail.TextBody);
        }
        finally
        {
            // Clears the shared OAuth setup so other tests do not see it.
            OAuthService.Current = null;
            OAuthProviders.ApplyUserClients(new OAuthClientSettings());
        }
    }
}
