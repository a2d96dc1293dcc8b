using System.Globalization;
using System.Text;
using MailVault.Core;
using MailVault.Core.Localization;
using Microsoft.Data.Sqlite;

namespace MailVault.Tests.Core;

public class ArchiveTests
{
    [Fact]
    public void Texts_come_from_the_resource()
    {
        // These English texts come from the neutral resource table, so rewording an entry there
        // must change these expectations too.
        Assert.Equal("Done.", CoreText.T("Import_Done"));
        Assert.Equal("Message 7 is not in the archive.", CoreText.F(CultureInfo.InvariantCulture, "Archive_MessageNotFound", 7));
    }

    /// <summary>
    /// Tags are tried in order. "ES" matches the neutral "es" regardless of case, "*" is skipped
    /// rather than picking a default, and a list with no supported language gives null.
    /// </summary>
    [Theory]
    [InlineData("fr-CH,de", "fr-CH")]
    [InlineData("xx,ES", "es")]
    [InlineData("*,en-GB", "en-GB")]
    [InlineData("zh-CN,*", null)]
    public void Accept_language_tags_pick_a_supported_culture(string tags, string? expected)
    {
        Assert.Equal(expected, CoreText.Match(tags.Split(','))?.Name);
    }

    [Fact]
    public void Stores_byte_exact_refuses_duplicates_and_keeps_a_large_attachment_once()
    {
        using var dir = new TempDir();
        // Both messages carry the same 100 000 bytes under different file names, so the archive
        // keeps one shared part for the two of them.
        var pdf = TestMail.Bytes(100_000);
        var one = TestMail.Raw("Report", id: "<1@x>", attachments: ("report.pdf", pdf));
        var two = TestMail.Raw("Report again", id: "<2@x>", attachments: ("copy.pdf", pdf));
        long id1, id2;
        using (var a = MailArchive.Open(dir.Path))
        {
            var inbox = a.EnsureFolderPath(["Inbox"]);
            id1 = a.StoreMessage(inbox, one)!.Value;
            id2 = a.StoreMessage(inbox, two)!.Value;
            Assert.Null(a.StoreMessage(a.EnsureFolderPath(["Other"]), one)); // same header hash, any folder
            var bounce = "From: daemon@example.com\r\nSubject: Undeliverable\r\n\r\nNo such user"u8.ToArray();
            Assert.NotNull(a.StoreMessage(inbox, bounce));
            // The identical bounce is refused, so duplicates are found even without a Message-ID.
            Assert.Null(a.StoreMessage(inbox, bounce));
            Assert.NotNull(a.StoreMessage(inbox, [.. bounce, .. "!"u8])); // no Message-ID: the size tells them apart
            // Two messages and one shared part. The bounces add no part to the count.
            Assert.Equal(1, a.CheckArchive().PartsChecked);
        }
        // Reopening shows that the stored bytes and the sharing survive a close.
        using (var a = MailArchive.Open(dir.Path))
        {
            Assert.Equal(one, a.GetRawMessage(id1));
            // The shared part outlives this delete because the second message still refers to it.
            // It goes only with its last message.
            Assert.Equal(1, a.DeleteMessages([id1]));
            Assert.Equal(two, a.GetRawMessage(id2));
            Assert.Equal(1, a.CheckArchive().PartsChecked);
            a.DeleteMessages([id2]);
            Assert.Equal(0, a.CheckArchive().PartsChecked);
            // A deleted id throws instead of returning null.
            Assert.Throws<KeyNotFoundException>(() => a.GetRawMessage(id2));
        }
    }

    [Theory]
    [InlineData(76, "\r\n")]
    [InlineData(64, "\n")]
    [InlineData(70, "\r\n")] // not a multiple of 4: stays verbatim
    public void Base64_layouts_come_back_byte_exact(int line, string eol)
    {
        using var dir = new TempDir();
        using var a = MailArchive.Open(dir.Path);
        var b64 = Convert.ToBase64String(TestMail.Bytes(20_000));
        // The two trailing empty items end the message with two line endings after the last base64
        // line.
        var raw = Encoding.ASCII.GetBytes(string.Join(eol, "From: a@example.com", "Subject: Layout", "MIME-Version: 1.0",
            "Content-Type: application/octet-stream; name=x.bin", "Content-Transfer-Encoding: base64", "",
            string.Join(eol, b64.Chunk(line).Select(c => new string(c))), "", ""));
        var id = a.StoreMessage(a.EnsureFolderPath(["Inbox"]), raw)!.Value;
        Assert.Equal(raw, a.GetRawMessage(id));
    }

    [Fact]
    public void Messages_stay_byte_exact_when_the_archive_learns_its_dictionary()
    {
        using var dir = new TempDir();
        // 205 look-alike messages give the archive enough samples to learn a dictionary. The
        // numbers and hourly dates keep every message distinct, so none is refused as a duplicate.
        var raws = Enumerable.Range(0, 205).Select(i => TestMail.Raw($"Weekly report {i}",
            string.Join("\n", Enumerable.Range(0, 30).Select(j => $"Line {j} of report {i}: figures {i * j} and notes.")),
            date: new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero).AddHours(i))).ToList();
        using (var a = MailArchive.Open(dir.Path))
        {
            var f = a.EnsureFolderPath(["Reports"]);
            foreach (var raw in raws) a.StoreMessage(f, raw);
        }
        // Read through a second connection after the archive is closed: exactly one dictionary is
        // referenced by stored blobs.
        Assert.Equal(1L, Sql(dir, "SELECT COUNT(*) FROM dicts WHERE id IN (SELECT dict FROM blobs)"));
        using (var a = MailArchive.Open(dir.Path))
        {
            var ids = a.GetMessageIds(a.EnsureFolderPath(["Reports"]), false);
            // Messages stored before and after the dictionary existed all read back byte-exact, in
            // the order they were stored.
            Assert.Equal(raws, ids.Select(a.GetRawMessage));
            Assert.True(a.CheckArchive().Ok);
        }
    }

    [Fact]
    public void Folder_tree_rename_and_delete()
    {
        using var dir = new TempDir();
        long inbox, sub, sent;
        using (var a = MailArchive.Open(dir.Path))
        {
            inbox = a.EnsureFolderPath(["Mail", "Inbox"]);
            // Folder names match without regard to case. "mail/INBOX" reuses Mail/Inbox and keeps
            // its stored spelling.
            sub = a.EnsureFolderPath(["mail", "INBOX", "Sub"]); // existing folders are reused
            sent = a.EnsureFolderPath(["Mail", "Sent"]);
            a.StoreMessage(inbox, TestMail.Raw("alpha"));
            a.StoreMessage(sub, TestMail.Raw("bravo"));
            a.StoreMessage(sub, TestMail.Raw("charlie"));
            a.StoreMessage(sent, TestMail.Raw("delta"));

            var root = Assert.Single(a.GetFolderTree());
            // MessageCount counts only the folder itself, while TotalCount adds every subfolder:
            // Mail holds 0 itself and 1 + 2 + 1 = 4 in total.
            Assert.Equal(("Mail", 0L, 4L), (root.Name, root.MessageCount, root.TotalCount));
            Assert.Equal(["Inbox", "Sent"], root.Children.Select(c => c.Name));
            // Inbox holds 1 message itself plus 2 in Sub, which gives 3.
            Assert.Equal((1L, 3L), (root.Children[0].MessageCount, root.Children[0].TotalCount));

            Assert.Throws<ArgumentException>(() => a.RenameFolder(sub, "  "));
            Assert.Throws<ArgumentException>(() => a.RenameFolder(sub, "a/b"));
            // A sibling "Inbox" already exists, and the name clash ignores case.
            Assert.Throws<InvalidOperationException>(() => a.RenameFolder(sent, "inbox"));
            // Surrounding blanks are trimmed, so the folder is stored as "Old".
            a.RenameFolder(sub, " Old ");
        }
        using (var a = MailArchive.Open(dir.Path))
        {
            Assert.Equal("Mail/Inbox/Old", a.GetFolderPath(sub));
            // Deleting Inbox takes its subfolder along: 1 + 2 = 3 messages, and their search
            // entries go with them.
            Assert.Equal(3, a.DeleteFolder(inbox));
            Assert.Equal(["Sent"], a.GetFolderTree().Single().Children.Select(c => c.Name));
            Assert.Empty(a.Search(new SearchCriteria { Query = "bravo" }));
            Assert.Single(a.Search(new SearchCriteria { Query = "delta" }));
            Assert.Equal(1, a.GetStats().MessageCount);
        }
    }

    [Fact]
    public void Check_compact_rebuild_index_and_stats()
    {
        using var dir = new TempDir();
        using var a = MailArchive.Open(dir.Path);
        var f = a.EnsureFolderPath(["Inbox"]);
        var big = TestMail.Raw("Big", date: new DateTimeOffset(2020, 5, 1, 0, 0, 0, TimeSpan.Zero), attachments: ("big.bin", TestMail.Bytes(300_000)));
        var small = TestMail.Raw("Small", "zebra crossing", date: new DateTimeOffset(2024, 2, 1, 0, 0, 0, TimeSpan.Zero),
            attachments: ("small.bin", TestMail.Bytes(20_000, 2)));
        var bigId = a.StoreMessage(f, big)!.Value;
        var smallId = a.StoreMessage(f, small)!.Value;

        var stats = a.GetStats();
        // TotalMessageBytes is the sum of the raw message sizes.
        Assert.Equal((2L, (long)(big.Length + small.Length), false), (stats.MessageCount, stats.TotalMessageBytes, stats.IsProtected));
        Assert.Equal((new DateTime(2020, 5, 1), new DateTime(2024, 2, 1)), (stats.OldestMessageUtc, stats.NewestMessageUtc));
        Assert.True(a.CheckArchive().Ok);

        a.DeleteMessages([bigId]);
        // Removing the 300 000-byte attachment must let Compact shrink the database file.
        a.Compact();
        Assert.True(a.GetStats().DatabaseFileBytes < stats.DatabaseFileBytes);
        Assert.Equal(small, a.GetRawMessage(smallId));

        // The FTS5 'delete-all' command empties the search index behind the archive's back, so
        // searches find nothing until the index is rebuilt.
        Sql(dir, "INSERT INTO fts(fts) VALUES('delete-all')");
        Assert.Empty(a.Search(new SearchCriteria { Query = "zebra" }));
        var reports = new List<ProgressInfo>();
        a.RebuildIndex(new SyncProgress(reports));
        Assert.Equal(smallId, Assert.Single(a.Search(new SearchCriteria { Query = "zebra" })).Id);
        // The last progress report counts the one remaining message.
        Assert.Equal(1, reports[^1].Processed);

        // Random bytes of the same length keep every size consistent, so only a content check can
        // notice the damage. The single stored part yields one problem.
        Sql(dir, "UPDATE parts SET data = randomblob(length(data))");
        var check = a.CheckArchive();
        Assert.False(check.Ok);
        Assert.Contains("damaged", Assert.Single(check.Problems));
    }

    /// <summary>Runs one statement on the archive file beside the archive's own connection.</summary>
    private static object? Sql(TempDir dir, string sql)
    {
        // Pooling=False closes the file when the helper returns, instead of leaving it held by the
        // pool.
        using var cn = new SqliteConnection($"Data Source={dir.Sub(MailArchive.DbFileName)};Pooling=False");
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    /// <summary>Progress that records at once (Progress&lt;T&gt; posts later).</summary>
    internal sealed class SyncProgress(List<ProgressInfo> list) : IProgress<ProgressInfo>
    {
        public void Report(ProgressInfo value) => list.Add(value);
    }
}
