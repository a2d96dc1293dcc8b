using MailVault.Core;

namespace MailVault.Tests.Scheduler;

/// <summary>The scheduler as AppState builds it: profiles beside a temp archive, ImportJob as the run; a set clock and zone.</summary>
internal sealed class Rig : IDisposable
{
    /// <summary>
    /// A fixed zone with summer time, so daily times are tested against local time and the spring
    /// gap.
    /// </summary>
    public static readonly TimeZoneInfo Berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
    public TempDir Dir { get; } = new();
    public MailArchive Archive { get; }
    public ProfileStore Profiles { get; }
    public ArchiveScheduler Scheduler { get; }
    /// <summary>10:00 in Berlin.</summary>
    public DateTime Now { get; set; } = new(2024, 6, 10, 8, 0, 0, DateTimeKind.Utc);
    public NotificationSettings Notification { get; set; } = new();

    public Rig()
    {
        Archive = MailArchive.Open(Dir.Sub("archive"));
        Profiles = new ProfileStore(Archive.DataDirectory);
        // The lambdas read Notification and Now on every call, so a test can change them between
        // runs.
        Scheduler = new ArchiveScheduler(Profiles, (p, progress, ct) => ImportJob.RunAsync(Archive, p, progress, ct),
            () => Notification, utcNow: () => Now, zone: Berlin);
    }

    /// <summary>A saved mbox profile; without mails its file is missing.</summary>
    public ArchiveProfile Mbox(string name, ScheduleKind schedule = ScheduleKind.None, params int[] mails)
    {
        var p = new ArchiveProfile { Name = name, Type = ProfileType.Mbox, Path = Dir.Sub(name + ".mbox"), Schedule = schedule };
        // Without mails no file is written, and runs of the profile fail with file not found.
        if (mails.Length > 0) WriteMbox(p, mails);
        Profiles.Save(p);
        return p;
    }

    public static void WriteMbox(ArchiveProfile p, params int[] mails) => File.WriteAllText(p.Path,
        string.Concat(mails.Select(n => "From MAILER-DAEMON Mon Jan  1 00:00:00 2024\r\n" + Sources.FileImportTests.Mail(n) + "\r\n")));

    /// <summary>
    /// A threshold of 1 mails at the first failure; tests that need more set it with "with".
    /// </summary>
    public static NotificationSettings Settings(int port) => new()
    {
        Enabled = true, SmtpHost = "127.0.0.1", SmtpPort = port, Security = ConnectionSecurity.None,
        From = "notify@example.test", To = "me@example.test", FailureThreshold = 1,
    };

    public void Dispose()
    {
        // The archive is closed before its directory is deleted.
        Archive.Dispose();
        Dir.Dispose();
    }
}
