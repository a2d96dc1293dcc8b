/*
 * Checks export and merge on MailArchive. The first test stores four messages in a two-level
 * folder tree. It then exports them three ways: as an .eml tree, as one mbox file and as one mbox
 * per folder, checking file names, raw bytes and mboxrd "From " quoting. The second test merges a
 * plain archive and a password-protected archive into a target and checks the archived,
 * already-archived and error counts each time. Each source archive is opened in its own using
 * block, so it is disposed before a merge reads that folder.
 */
using System.Security.Cryptography;
using System.Text;
using MailVault.Core;
using MimeKit;

namespace MailVault.Tests.Core;

public class ExportMergeTests
{
    /// <summary>
    /// Each body line tests one mboxrd rule. "From " and lines of "&gt;" followed by "From " gain
    /// one more "&gt;". "Fromage" has no space after "From" and "&gt; From" has a space after the
    /// "&gt;", so both stay as written, as the mbox assertion below expects.
    /// </summary>
    private static readonly byte[] Quoting = Encoding.ASCII.GetBytes(
        "From: a@example.com\r\nSubject: Quoting\r\nMessage-ID: <q@x>\r\nDate: Tue, 2 Jan 2024 10:00:00 +0000\r\n\r\n" +
        "From the start\r\n>From quoted\r\n>>From twice\r\nFromage\r\n> From not\r\nend");

    [Fact]
    public async Task Exports_eml_tree_and_mbox_with_mboxrd_quoting()
    {
        using var dir = new TempDir();
        using var a = MailArchive.Open(dir.Sub("archive"));
        var inbox = a.EnsureFolderPath(["Inbox"]);
        var sub = a.EnsureFolderPath(["Inbox", "Sub"]);
        var ids = new[]
        {
            a.StoreMessage(inbox, Quoting)!.Value, a.StoreMessage(inbox, TestMail.Raw("Same", id: "<s1@x>"))!.Value,
            a.StoreMessage(inbox, TestMail.Raw("Same", id: "<s2@x>"))!.Value, a.StoreMessage(sub, TestMail.Raw("Other"))!.Value,
        };
        // Expected .eml name: the message date at 10:00 UTC on the given day, converted to local
        // time and formatted "yyyy-MM-dd HHmm", then a space, the subject and ".eml". The expected
        // name therefore follows the machine's time zone.
        string N(int day, string name) => $"{new DateTime(2024, 1, day, 10, 0, 0, DateTimeKind.Utc).ToLocalTime():yyyy-MM-dd HHmm} {name}.eml";

        var eml = dir.Sub("eml");
        // ExportAsync returns the number of exported messages. The true flag keeps the folder
        // tree, so the Sub folder gets its own directory inside Inbox.
        Assert.Equal(4, await Exporter.ExportAsync(a, ids, eml, ExportFormat.Eml, true, null, default));
        // The two "Same" messages share subject and date and would collide on one name, so one of
        // them gets " (2)" before the extension. Both lists are sorted, so the test does not fix
        // which message gets the suffix.
        Assert.Equal(new[] { N(2, "Quoting"), N(1, "Same (2)"), N(1, "Same") }.Order(), Directory.GetFiles(Path.Combine(eml, "Inbox")).Select(Path.GetFileName).Order());
        Assert.Equal([N(1, "Other")], Directory.GetFiles(Path.Combine(eml, "Inbox", "Sub")).Select(Path.GetFileName));
        // The .eml export writes the stored raw bytes unchanged.
        Assert.Equal(Quoting, File.ReadAllBytes(Path.Combine(eml, "Inbox", N(2, "Quoting"))));

        // With the tree flag false, all messages go into one file named after the target path plus
        // ".mbox", here "out/all.mbox".
        var flat = dir.Sub("out/all");
        Assert.Equal(4, await Exporter.ExportAsync(a, ids, flat, ExportFormat.Mbox, false, null, default));
        var mbox = File.ReadAllText(flat + ".mbox");
        Assert.Equal(4, mbox.Split('\n').Count(l => l.StartsWith("From MAILER-DAEMON ")));
        // The header and body keep their CRLFs while quoting is applied. The message ends with a
        // bare "\n\n" before the next separator line.
        Assert.Contains("\r\n\r\n>From the start\r\n>>From quoted\r\n>>>From twice\r\nFromage\r\n> From not\r\nend\n\nFrom ", mbox);
        using (var fs = File.OpenRead(flat + ".mbox"))
        {
            // Reading the file back in MimeKit's mbox mode confirms that the quoting and the
            // separators yield exactly four messages, in export order.
            var parser = new MimeParser(fs, MimeFormat.Mbox);
            var subjects = new List<string>();
            while (!parser.IsEndOfStream) subjects.Add(parser.ParseMessage().Subject ?? "");
            Assert.Equal(["Quoting", "Same", "Same", "Other"], subjects);
        }

        var tree = dir.Sub("tree");
        // In tree mode each folder becomes a .mbox file named after it. Its subfolders go into a
        // directory of the same name beside that file.
        await Exporter.ExportAsync(a, ids, tree, ExportFormat.Mbox, true, null, default);
        Assert.True(File.Exists(Path.Combine(tree, "Inbox.mbox")));
        Assert.True(File.Exists(Path.Combine(tree, "Inbox", "Sub.mbox")));
        // PDF export with null as the sixth argument is refused with ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => Exporter.ExportAsync(a, ids, tree, ExportFormat.Pdf, true, null, default));
    }

    [Fact]
    public async Task Merges_plain_and_protected_archives()
    {
        using var dir = new TempDir();
        using var target = MailArchive.Open(dir.Sub("target"));
        // Target and plain source hold the same raw message with the same Message-ID, so the merge
        // counts it as already archived.
        var shared = TestMail.Raw("Shared", id: "<shared@x>");
        target.StoreMessage(target.EnsureFolderPath(["Inbox"]), shared);
        using (var plain = MailArchive.Open(dir.Sub("plain")))
        {
            plain.StoreMessage(plain.EnsureFolderPath(["Inbox"]), shared);
            plain.StoreMessage(plain.EnsureFolderPath(["Old", "2020"]), TestMail.Raw("Older"));
        }
        // The third argument carries the source password, null for a plain source. The result
        // counts newly archived, already archived and failed messages.
        var r = await ArchiveImport.MergeAsync(target, dir.Sub("plain"), new(null), null, default);
        Assert.Equal((1, 1, 0), (r.Archived, r.AlreadyArchived, r.Errors));
        // The source folder path is recreated in the target as "Old/2020".
        Assert.Equal("Old/2020", target.Search(new SearchCriteria { Query = "older" }).Single().FolderPath);
        Assert.Empty(Directory.GetDirectories(dir.Sub("target"))); // the work copy is gone
        using (var plain = MailArchive.Open(dir.Sub("plain")))
            Assert.Equal(2, plain.GetStats().MessageCount); // the source stays untouched

        string recovery;
        KeyVault.KeyFile sheetKey;
        using (var locked = MailArchive.Open(dir.Sub("locked")))
        {
            locked.StoreMessage(locked.EnsureFolderPath(["Vault"]), TestMail.Raw("Locked away"));
            // EnableProtection returns the recovery key text. The current key file is kept for the
            // recovery-key merge below.
            recovery = locked.EnableProtection("pw");
            sheetKey = locked.CurrentKeyFile!;
        }
        // A wrong password fails with CryptographicException, and the final count of three shows
        // that nothing was stored.
        await Assert.ThrowsAsync<CryptographicException>(() => ArchiveImport.MergeAsync(target, dir.Sub("locked"), new("wrong"), null, default));
        r = await ArchiveImport.MergeAsync(target, dir.Sub("locked"), new("pw"), null, default);
        Assert.Equal((1, 0), (r.Archived, r.AlreadyArchived));

        // After the key file is deleted, Inspect reports KeyFileMissing. Merging then needs the
        // recovery key and the saved key file in the second and third slots.
        KeyVault.Delete(Path.Combine(dir.Sub("locked"), MailArchive.KeyFileName));
        Assert.Equal(ArchiveFolderKind.KeyFileMissing, ArchiveImport.Inspect(dir.Sub("locked")));
        r = await ArchiveImport.MergeAsync(target, dir.Sub("locked"), new(null, recovery, sheetKey), null, default);
        // The protected message was already merged above, so it now counts as already archived.
        Assert.Equal((0, 1), (r.Archived, r.AlreadyArchived));

        // Merging the target into itself, even written with a trailing slash, is refused. So is
        // merging the directory that contains the target.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ArchiveImport.MergeAsync(target, dir.Sub("target") + "/", new(null), null, default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => ArchiveImport.MergeAsync(target, dir.Path, new(null), null, default));
        // Three messages: "Shared" once, "Older" and "Locked away".
        Assert.Equal(3, target.GetStats().MessageCount);
    }
}
