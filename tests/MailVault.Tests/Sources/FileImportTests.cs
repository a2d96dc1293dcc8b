using MailVault.Core;
using MimeKit.Utils;

namespace MailVault.Tests.Sources;

public class FileImportTests
{
    /// <summary>
    /// n is also the day in January, so it must be 1 to 31; the Message-ID comes from n as well.
    /// </summary>
    internal static string Mail(int n, DateTimeOffset? date = null) =>
        $"From: a{n}@example.com\r\nTo: b@example.com\r\nSubject: Mail {n}\r\nMessage-ID: <{n}@test>\r\n" +
        $"Date: {DateUtils.FormatDate(date ?? new DateTimeOffset(2024, 1, n, 10, 0, 0, TimeSpan.Zero))}\r\n\r\nBody {n}\r\n";

    /// <summary>
    /// Each message follows an mbox "From " line and ends with an empty line.
    /// </summary>
    private static string Mbox(params int[] mails) =>
        string.Concat(mails.Select(n => "From MAILER-DAEMON Mon Jan  1 00:00:00 2024\r\n" + Mail(n) + "\r\n"));

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>Every stored message as "folder path:subject", sorted.</summary>
    internal static string Stored(MailArchive a) => string.Join(" | ",
        a.GetHeaderRows().Select(r => a.GetFolderPath(r.FolderId) + ":" + r.Subject).Order());

    internal sealed class Log : IProgress<ProgressInfo>
    {
        public List<string> Lines { get; } = [];
        /// <summary>
        /// Reports may come from other threads; only log lines are kept.
        /// </summary>
        public void Report(ProgressInfo value) { lock (Lines) if (value.LogLine is { } l) Lines.Add(l); }
    }

    [Fact]
    public async Task Mbox_file_goes_to_the_target_folder_and_a_second_run_adds_nothing()
    {
        using var dir = new TempDir();
        Write(dir.Sub("export.mbox"), Mbox(1, 2, 3));
        using var a = MailArchive.Open(dir.Sub("archive"));
        var p = new ArchiveProfile { Type = ProfileType.Mbox, Path = dir.Sub("export.mbox"), TargetFolder = "Old mail" };

        var first = await ImportJob.RunAsync(a, p, null, default);
        Assert.Equal((3, 0, 0), (first.Archived, first.AlreadyArchived, first.Errors));
        Assert.Equal("Old mail:Mail 1 | Old mail:Mail 2 | Old mail:Mail 3", Stored(a));
        Assert.Contains("Body 2", a.LoadMessage(a.GetHeaderRows().Single(r => r.Subject == "Mail 2").Id).TextBody);
        int Size(string subject) => a.GetRawMessage(a.GetHeaderRows().Single(r => r.Subject == subject).Id).Length;
        // The same size shows the last message in the file is not cut short or padded.
        Assert.Equal(Size("Mail 2"), Size("Mail 3")); // the last message as exactly as the others

        var second = await ImportJob.RunAsync(a, p, null, default);
        // All three are counted as already archived and none is stored twice.
        Assert.Equal((0, 3), (second.Archived, second.AlreadyArchived));
    }

    [Theory]
    [InlineData(true, "Eml:Mail 1 | Eml/sub:Mail 2 | Eml/sub/deeper:Mail 3")]
    [InlineData(false, "Eml:Mail 1")]
    public async Task Eml_folder_takes_subfolders_as_paths_when_recursive_and_counts_a_damaged_file(bool recursive, string expected)
    {
        using var dir = new TempDir();
        Write(dir.Sub("eml/a.eml"), Mail(1));
        // An empty file with an upper-case extension is still read and counts as the one error;
        // notes.txt is not read.
        Write(dir.Sub("eml/broken.EML"), "");
        Write(dir.Sub("eml/notes.txt"), Mail(9));
        Write(dir.Sub("eml/sub/b.eml"), Mail(2));
        Write(dir.Sub("eml/sub/deeper/c.eml"), Mail(3));
        using var a = MailArchive.Open(dir.Sub("archive"));
        var p = new ArchiveProfile { Type = ProfileType.EmlFolder, Path = dir.Sub("eml"), Recursive = recursive, Name = "Eml" };

        var result = await ImportJob.RunAsync(a, p, null, default);
        Assert.Equal(expected, Stored(a));
        Assert.Equal(1, result.Errors);
    }

    [Fact]
    public async Task Thunderbird_profile_reads_mbox_with_sbd_subfolders_and_maildir_and_survives_a_damaged_mailbox()
    {
        using var dir = new TempDir();
        var local = dir.Sub("tb/Mail/Local Folders/");
        Write(local + "Inbox", Mbox(1, 2));
        // The .msf index is not read as a mailbox; Inbox.sbd holds the subfolders of Inbox.
        Write(local + "Inbox.msf", "index");
        Write(local + "Inbox.sbd/Work", Mbox(3));
        Write(local + "Trash", Mbox(4));
        Write(local + "Broken", "this is no mailbox\r\n");
        Write(dir.Sub("tb/ImapMail/imap.example.com/Archive/cur/1.eml"), Mail(5));
        using var a = MailArchive.Open(dir.Sub("archive"));
        var p = new ArchiveProfile { Type = ProfileType.Thunderbird, Path = dir.Sub("tb"), TargetFolder = "TB" };
        var log = new Log();

        var result = await ImportJob.RunAsync(a, p, log, default);
        Assert.Equal("TB/imap.example.com/Archive:Mail 5 | TB/Local Folders/Inbox:Mail 1 | TB/Local Folders/Inbox:Mail 2 | " +
            "TB/Local Folders/Inbox/Work:Mail 3", Stored(a));
        // Four archived: Trash's mail is not stored, and Broken is logged as damaged without
        // counting as an error.
        Assert.Equal((4, 0), (result.Archived, result.Errors));
        Assert.Contains(log.Lines, l => l.StartsWith("Damaged mailbox data"));
    }

    [Theory]
    [InlineData(null, null, true, null, "E:Mail 1 | E:Mail 2 | E/Work:Mail 3 | E/Work/Old:Mail 5")]
    [InlineData(null, null, false, null, "E:Mail 1 | E:Mail 2 | E/Spam:Mail 4 | E/Work:Mail 3 | E/Work/Old:Mail 5")]
    [InlineData("work", null, true, null, "E/Work:Mail 3 | E/Work/Old:Mail 5")]
    [InlineData(null, "Work/Old", true, null, "E:Mail 1 | E:Mail 2 | E/Work:Mail 3")]
    [InlineData(null, "Wor", true, 30, "E:Mail 1")]
    public async Task Folder_and_age_filters(string? include, string? exclude, bool special, int? days, string expected)
    {
        using var dir = new TempDir();
        // Only mail 1 is recent; the others are dated January 2024 and fall outside a 30-day
        // limit.
        Write(dir.Sub("e/1.eml"), Mail(1, DateTimeOffset.Now.AddDays(-2)));
        Write(dir.Sub("e/2.eml"), Mail(2));
        Write(dir.Sub("e/Work/3.eml"), Mail(3));
        Write(dir.Sub("e/Spam/4.eml"), Mail(4));
        Write(dir.Sub("e/Work/Old/5.eml"), Mail(5));
        using var a = MailArchive.Open(dir.Sub("archive"));
        var p = new ArchiveProfile
        {
            Type = ProfileType.EmlFolder, Path = dir.Sub("e"), TargetFolder = "E", ExcludeSpecialFolders = special,
            IncludeFolders = include is null ? [] : [include], ExcludeFolders = exclude is null ? [] : [exclude],
            OnlyNewerThanDays = days,
        };

        // "work" matches Work regardless of case, together with its subfolder; "Wor" matches no
        // folder, so the age limit drops mails 2, 3 and 5, making 3 filtered.
        var result = await ImportJob.RunAsync(a, p, null, default);
        Assert.Equal(expected, Stored(a));
        Assert.Equal(days is null ? 0 : 3, result.Filtered);
    }

    [Fact]
    public async Task Missing_source_ends_in_its_message()
    {
        using var dir = new TempDir();
        using var a = MailArchive.Open(dir.Sub("archive"));
        var ex = await Assert.ThrowsAsync<FileNotFoundException>(() => ImportJob.RunAsync(a,
            new ArchiveProfile { Type = ProfileType.Mbox, Path = dir.Sub("gone.mbox") }, null, default));
        // ErrorText.Describe turns the exception into "File not found: " followed by the path.
        Assert.Equal($"File not found: {dir.Sub("gone.mbox")}", ErrorText.Describe(ex));
    }
}
