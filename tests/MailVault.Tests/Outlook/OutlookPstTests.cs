/*
 * Drives ImportJob with a PST profile over folder trees that each test serializes as JSON to the
 * .pst path, then inspects the resulting archive. It checks which folders and message classes are
 * imported and under which paths, how headers come from transport headers or from properties, and
 * how bodies, attachments, embedded messages and S/MIME items become MIME. It also checks how a
 * missing or unreadable file fails. F and M build anonymous objects for the JSON. Import runs the
 * job twice and returns the first result with the messages keyed by subject.
 */
using System.Text;
using System.Text.Json;
using MailVault.Core;
using MailVault.Core.Localization;
using MimeKit;
using MimeKit.Cryptography;

namespace MailVault.Tests.Outlook;

/// <summary>Outlook data files through ImportJob; the XstReader stand-in reads them as JSON (README).</summary>
public class OutlookPstTests
{
    /// <summary>
    /// A folder with its name, its messages and its subfolders, serialized under these lower-case
    /// property names.
    /// </summary>
    static object F(string name, object[]? messages = null, params object[] folders) => new { name, messages, folders };

    /// <summary>
    /// A message whose Message-ID and plain-text body come from its subject, with a fixed UTC
    /// submit time and an optional property bag.
    /// </summary>
    static object M(string subject, object? properties = null) =>
        new { subject, messageId = $"<{subject}@test>", submitted = "2024-03-01T10:00:00Z", properties, body = new { format = "PlainText", text = subject } };

    /// <summary>
    /// Latin1 turns each character from 0 to 255 into exactly one byte before Base64 encoding.
    /// </summary>
    static string B64(string s) => Convert.ToBase64String(Encoding.Latin1.GetBytes(s));

    /// <summary>
    /// The profile name "PST" becomes the archive folder under which imported mail is read back
    /// below.
    /// </summary>
    static ArchiveProfile Profile(string path) => new() { Name = "PST", Type = ProfileType.OutlookPst, Path = path };

    /// <summary>Imports the folder tree; the archived messages by subject with their folder path.</summary>
    static async Task<(ImportResult Result, Dictionary<string, (string Folder, MimeMessage Msg)> Mails)> Import(object root)
    {
        using var dir = new TempDir();
        var pst = dir.Sub("mail.pst");
        File.WriteAllText(pst, JsonSerializer.Serialize(root));
        using var archive = MailArchive.Open(dir.Sub("archive"));
        var result = await ImportJob.RunAsync(archive, Profile(pst), null, default);
        // A second run over the same file archives nothing, so each message is recognised as
        // already stored.
        Assert.Equal(0, (await ImportJob.RunAsync(archive, Profile(pst), null, default)).Archived); // a second import stores nothing new
        // ToDictionary throws on a repeated subject, so every test gives its messages distinct
        // subjects.
        var mails = archive.GetMessages(archive.EnsureFolderPath(["PST"]), recursive: true)
            .ToDictionary(s => s.Subject ?? "", s => (s.FolderPath, archive.LoadMessage(s.Id)));
        return (result, mails);
    }

    [Fact]
    public async Task Mail_folders_under_the_top_of_the_store_keep_their_paths()
    {
        // Only folders under "Top of Information Store" count, so the public, "Sync Issues" and
        // "~MAPISP" messages stay out. Contact and appointment classes are skipped, while
        // "IPM.Note" and a missing class are kept, giving three. "Projects/2024 (This computer
        // only)" becomes "Projects-2024".
        var (result, mails) = await Import(F("Root", null,
            F("Root - Public Folders", null, F("IPM_SUBTREE", [M("public")])),
            F("Mailbox - Alice", null,
                F("Top of Information Store", null,
                    F("Inbox", [M("note", new { PidTagMessageClass = "IPM.Note" }), M("noclass"), M("contact", new { PidTagMessageClass = "IPM.Contact" }),
                                M("appointment", new { PidTagMessageClass = "IPM.Appointment.Meeting" })],
                        F("Projects/2024 (This computer only)", [M("project")])),
                    F("Sync Issues (This computer only)", [M("sync")]),
                    F("~MAPISP(Internal)", [M("internal")])))));
        Assert.Equal(3, result.Archived);
        Assert.Equal(["noclass", "note", "project"], mails.Keys.Order());
        Assert.Equal("PST/Inbox/Projects-2024", mails["project"].Folder);
        Assert.Equal("PST/Inbox", mails["note"].Folder);

        // Without a »Top of …« folder the top level holds the mail folders.
        (_, mails) = await Import(F("Root", null, F("Inbox", [M("flat")]), F("Search Root", [M("search")]),
            F("NON_IPM_SUBTREE", [M("system")])));
        // Only Inbox is imported; "Search Root" and "NON_IPM_SUBTREE" are skipped.
        Assert.Equal("PST/Inbox", Assert.Single(mails).Value.Folder);
    }

    [Fact]
    public async Task Headers_come_from_the_transport_headers_or_the_properties()
    {
        // The three messages cover complete transport headers, properties only, and transport
        // headers without a From line.
        var (_, mails) = await Import(F("Root", null, F("Inbox", [
            new
            {
                subject = "ignored", body = new { format = "PlainText", text = "t" },
                properties = new { PidTagTransportMessageHeaders = "From: Tina <tina@example.com>\r\nSubject: transport\r\nMessage-ID: <t@x>\r\nContent-Type: text/html\r\nX-Custom: kept\r\n" },
            },
            new
            {
                subject = "synth", messageId = "<s@x>", submitted = "2024-03-01T10:00:00+02:00", body = new { format = "PlainText", text = "s" },
                properties = new
                {
                    PidTagSenderName = "Alice", PidTagSenderEmailAddress = "/o=Org/ou=Exchange/cn=Recipients/cn=alice",
                    PidTagSenderSmtpAddress = "alice@example.com", PidTagImportance = 2,
                },
                recipients = new object[]
                {
                    new { type = "To", name = "Bob", address = "/o=Org/cn=bob", properties = new { PidTagSmtpAddress = "bob@example.com" } },
                    new { type = "Cc", name = "Carol C", address = "/o=Org/cn=carol" },
                },
            },
            new
            {
                subject = "fallback", to = "Dan <dan@example.com>; Eve", received = "2024-03-02T09:00:00", body = new { format = "PlainText", text = "f" },
                properties = new
                {
                    PidTagTransportMessageHeaders = "Received: from relay\r\nSubject: broken\r\n",
                    PidTagSentRepresentingName = "Rita", PidTagSentRepresentingEmailAddress = "rita@example.com",
                    PidTagSenderEmailAddress = "/o=Org/cn=secretary",
                },
            },
        ])));

        // From, Subject and custom headers come from the transport headers, so the subject
        // property "ignored" is overridden.
        var t = mails["transport"].Msg;
        Assert.Equal("tina@example.com", t.From.Mailboxes.Single().Address);
        Assert.Equal("kept", t.Headers["X-Custom"]);
        Assert.Equal("text/plain", t.Body.ContentType.MimeType);   // the body is rebuilt, its transport Content-Type dropped

        var s = mails["synth"].Msg;
        // The SMTP address property wins over the directory-style sender address.
        Assert.Equal(("Alice", "alice@example.com"), (s.From.Mailboxes.Single().Name, s.From.Mailboxes.Single().Address));
        Assert.Equal("bob@example.com", s.To.Mailboxes.Single().Address);
        // A recipient without an SMTP address gets its lower-cased name, with spaces turned into
        // dots, under a .invalid domain.
        Assert.Equal("carol.c@outlook.invalid", s.Cc.Mailboxes.Single().Address);
        // 10:00 at +02:00 is stored as 08:00 UTC.
        Assert.Equal(new DateTimeOffset(2024, 3, 1, 8, 0, 0, TimeSpan.Zero), s.Date);
        // Importance 2 maps to High.
        Assert.Equal(MessageImportance.High, s.Importance);
        Assert.Equal("s@x", s.MessageId);
        Assert.Equal("Outlook", s.Headers["X-MailVault-Source"]);

        var f = mails["fallback"].Msg;
        // These transport headers lack a From line and are dropped entirely, so neither Received
        // nor the subject "broken" survives.
        Assert.Null(f.Headers[HeaderId.Received]);
        // The sent-representing address wins over the sender's directory-style address.
        Assert.Equal("rita@example.com", f.From.Mailboxes.Single().Address);
        // The To display string is split on ';', and a bare name gets the .invalid fallback
        // address.
        Assert.Equal(["dan@example.com", "eve@outlook.invalid"], f.To.Mailboxes.Select(m => m.Address));
        // A received time without an offset is read as UTC.
        Assert.Equal(new DateTimeOffset(2024, 3, 2, 9, 0, 0, TimeSpan.Zero), f.Date);
    }

    [Fact]
    public async Task Bodies_attachments_and_smime_items_are_rebuilt()
    {
        // A complete multipart/signed entity, stored as the only attachment of a signed item.
        const string signed = "Content-Type: multipart/signed; protocol=\"application/pkcs7-signature\"; micalg=sha-256; boundary=\"b\"\r\n\r\n"
            + "--b\r\nContent-Type: text/plain\r\n\r\nsigned text\r\n--b\r\nContent-Type: application/pkcs7-signature\r\n\r\nAAAA\r\n--b--\r\n";
        var (_, mails) = await Import(F("Root", null, F("Inbox", [
            new
            {
                subject = "html", body = new { format = "Html", text = "<p>Hi <img src=\"cid:logo@x\"></p>" },
                attachments = new object[]
                {
                    new { longFileName = "logo.png", contentId = "logo@x", data = B64("PNG") },
                    new { fileName = "report.pdf", contentId = "unused@x", properties = new { PidTagAttachMimeTag = "application/pdf" }, data = B64("%PDF") },
                    new { displayName = "Fwd", message = M("inner") },
                },
            },
            new { subject = "rtf", body = new { format = "Rtf", bytes = B64(@"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0 Gr\'fc\'dfe\par Zeile \u8364? \u252\'fcber}") } },
            new { subject = "signed", properties = new { PidTagMessageClass = "IPM.Note.SMIME.MultipartSigned" }, attachments = new[] { new { data = B64(signed) } } },
            new { subject = "encrypted", properties = new { PidTagMessageClass = "IPM.Note.SMIME" }, attachments = new[] { new { data = Convert.ToBase64String([0x30, 0x80, 1, 2]) } } },
        ])));

        var html = mails["html"].Msg;
        Assert.Contains("cid:logo@x", html.HtmlBody);
        // The logo attachment referenced by cid becomes a body part and keeps its file name. The
        // PDF's content id is unreferenced, so it stays an ordinary attachment typed by its MIME
        // tag.
        Assert.Equal("logo.png", html.BodyParts.OfType<MimePart>().Single(p => p.ContentId == "logo@x").FileName);
        Assert.Equal("application/pdf", html.Attachments.OfType<MimePart>().Single(p => p.FileName == "report.pdf").ContentType.MimeType);
        // The embedded message becomes a MessagePart with its own subject and body.
        var inner = html.Attachments.OfType<MessagePart>().Single().Message;
        Assert.Equal(("inner", "inner"), (inner.Subject, inner.TextBody.Trim()));

        var rtf = mails["rtf"].Msg.TextBody.ReplaceLineEndings("\n").TrimEnd();
        Assert.Equal("Grüße\nZeile € über", rtf);

        // The signed item's body becomes a MultipartSigned whose first part holds the signed text.
        Assert.Equal("signed text", Assert.IsType<MultipartSigned>(mails["signed"].Msg.Body)[0] is TextPart p ? p.Text.Trim() : null);
        // The encrypted item's attachment data becomes an application/pkcs7-mime body of the
        // enveloped-data type.
        Assert.Equal(SecureMimeType.EnvelopedData, Assert.IsType<ApplicationPkcs7Mime>(mails["encrypted"].Msg.Body).SecureMimeType);
    }

    [Fact]
    public async Task A_missing_or_unreadable_file_fails_with_its_message()
    {
        using var dir = new TempDir();
        using var archive = MailArchive.Open(dir.Sub("archive"));
        var missing = dir.Sub("gone.pst");
        // A missing file throws FileNotFoundException carrying the localized
        // "Source_OutlookMissing" text with the path.
        var ex = await Assert.ThrowsAsync<FileNotFoundException>(() => ImportJob.RunAsync(archive, Profile(missing), null, default));
        Assert.Equal(CoreText.F("Source_OutlookMissing", missing), ex.Message);

        var broken = dir.Sub("broken.pst");
        // A short file whose bytes do not form a readable store throws InvalidDataException with
        // "invalid" in its message.
        File.WriteAllBytes(broken, [0x21, 0x42, 0x44, 0x4E, 0, 1, 2]);
        var invalid = await Assert.ThrowsAsync<InvalidDataException>(() => ImportJob.RunAsync(archive, Profile(broken), null, default));
        Assert.Contains("invalid", invalid.Message);
    }
}
