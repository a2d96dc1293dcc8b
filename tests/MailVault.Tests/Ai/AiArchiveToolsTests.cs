using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MailVault.Core;
using MailVault.Core.Ai;

namespace MailVault.Tests.Ai;

/// <summary>A small archive of one owner (me@home.test): Inbox, Sent and a folder "Private" not shared with the AI.</summary>
public sealed class MailFixture : IDisposable
{
    private readonly TempDir _dir = new();
    public MailArchive Archive { get; }
    public long Inbox, Sent, Private, Invoice, Reply, Sale, Meeting, Secret;

    public MailFixture()
    {
        Archive = MailArchive.Open(_dir.Path);
        Inbox = Archive.EnsureFolderPath(["Inbox"]);
        Sent = Archive.EnsureFolderPath(["Sent"]);
        Private = Archive.EnsureFolderPath(["Private"]);
        Invoice = Store(Inbox, "Anna Berg <anna@firm.test>", "me@home.test", "Invoice 2024-01", "10 Jan 2024", "<a1@x>", "",
            "Content-Type: multipart/mixed; boundary=b\n\n--b\nContent-Type: text/plain\n\nPlease find the invoice attached.\n" +
            "--b\nContent-Type: application/octet-stream\nContent-Disposition: attachment; filename=invoice.bin\n\nAAAA\n--b--\n");
        Reply = Store(Sent, "me@home.test", "Anna Berg <anna@firm.test>", "Re: Invoice 2024-01", "11 Jan 2024", "<a2@x>",
            "In-Reply-To: <a1@x>\nReferences: <a1@x>\n", "\nThanks, it is paid.\n\nOn Wed, 10 Jan 2024 Anna Berg wrote:\n> Please find the invoice attached.\n");
        Meeting = Store(Inbox, "Bob <bob@club.test>", "me@home.test", "Club meeting", "20 Jan 2024", "<b1@x>", "Cc: anna@firm.test\nReferences: <a1@x>\n",
            "\nSee you on Friday.\n");
        Sale = Store(Inbox, "news@shop.test", "me@home.test", "Big sale", "1 Feb 2024", "<n1@x>", "", "\nEverything cheaper.\n");
        Secret = Store(Private, "carol@secret.test", "me@home.test", "Invoice private", "1 Jun 2023", "<c1@x>", "", "\nOur invoice.\n");
    }

    private long Store(long folder, string from, string to, string subject, string date, string id, string extra, string rest) =>
        Archive.StoreMessage(folder, Encoding.UTF8.GetBytes(($"From: {from}\nTo: {to}\nSubject: {subject}\nDate: {date} 12:00:00 +0000\n" +
            $"Message-ID: {id}\n{extra}MIME-Version: 1.0\n{rest}").Replace("\n", "\r\n")))!.Value;

    public AiArchiveTools Shared(int maxReads = 25) => new(Archive, [Inbox, Sent], maxReads);

    public static JsonNode Run(AiArchiveTools tools, string name, object input) =>
        JsonNode.Parse(tools.Execute(name, JsonSerializer.SerializeToElement(input)))!;

    public void Dispose()
    {
        Archive.Dispose();
        _dir.Dispose();
    }
}

public class AiArchiveToolsTests(MailFixture f) : IClassFixture<MailFixture>
{
    private static long[] Ids(JsonNode? list) => list!.AsArray().Select(r => (long)r!["id"]!).Order().ToArray();

    [Fact]
    public void Search_filters_and_refuses_what_is_not_shared()
    {
        var tools = f.Shared();
        var all = MailFixture.Run(tools, "search_emails", new { query = "invoice" });
        Assert.Equal(new[] { f.Invoice, f.Reply }, Ids(all["results"]));
        Assert.Contains("Please find", (string)all["results"]![1]!["snippet"]!);
        Assert.Equal([f.Invoice], Ids(MailFixture.Run(tools, "search_emails", new { query = "invoice", from = "anna" })["results"]));
        Assert.Equal([f.Invoice], Ids(MailFixture.Run(tools, "search_emails", new { has_attachments = true })["results"]));
        Assert.Equal([f.Reply, f.Meeting], Ids(MailFixture.Run(tools, "search_emails",
            new { date_from = "2024-01-11", date_to = "2024-01-31" })["results"]));
        Assert.Equal(new[] { f.Invoice, f.Reply, f.Secret }, Ids(MailFixture.Run(new AiArchiveTools(f.Archive), "search_emails",
            new { query = "invoice" })["results"]));
        var newest = MailFixture.Run(new AiArchiveTools(f.Archive), "search_emails", new { query = "invoice", limit = 1 });
        Assert.Equal((f.Reply, true), (Ids(newest["results"]).Single(), (bool)newest["more_available"]!));

        Assert.Contains("nicht freigegeben", Assert.Throws<ArgumentException>(() =>
            MailFixture.Run(tools, "search_emails", new { query = "invoice", folder_id = f.Private })).Message);
        Assert.Throws<ArgumentException>(() => MailFixture.Run(tools, "search_emails", new { query = " " }));
        Assert.Throws<ArgumentException>(() => MailFixture.Run(tools, "search_emails", new { date_from = "10.01.2024" }));
        Assert.Equal(new[] { f.Invoice, f.Reply, f.Meeting }, tools.SeenIds.Order().ToArray());
    }

    [Fact]
    public void Read_splits_off_the_quote_and_keeps_to_the_quota()
    {
        var tools = f.Shared(maxReads: 1);
        var mail = MailFixture.Run(tools, "read_email", new { id = f.Reply });
        Assert.Equal("Thanks, it is paid.", (string)mail["text"]!);
        Assert.Contains("> Please find the invoice attached.", (string)mail["quoted_previous_message"]!);
        Assert.Equal(0, (int)mail["reads_left"]!);
        MailFixture.Run(tools, "read_email", new { id = f.Reply });   // the same e-mail again costs nothing
        Assert.Contains("Lesekontingent", Assert.Throws<ArgumentException>(() =>
            MailFixture.Run(tools, "read_email", new { id = f.Invoice })).Message);

        tools.ResetBudget();
        var invoice = MailFixture.Run(tools, "read_email", new { id = f.Invoice });
        Assert.Equal("invoice.bin", (string)invoice["attachments"]![0]!["name"]!);
        Assert.Null(invoice["quoted_previous_message"]);
        Assert.Throws<ArgumentException>(() => MailFixture.Run(f.Shared(), "read_email", new { id = f.Secret }));
    }

    [Fact]
    public void Folders_contacts_and_volume()
    {
        var folders = MailFixture.Run(f.Shared(), "list_folders", new { })["folders"]!.AsArray();
        Assert.Equal(["Inbox:3", "Sent:1"], folders.Select(x => $"{x!["path"]}:{x["emails_including_subfolders"]}"));

        var stats = MailFixture.Run(f.Shared(), "contact_stats", new { });
        Assert.Equal("me@home.test", (string)stats["owner"]!);
        Assert.Equal(3, (int)stats["emails_analyzed"]!);   // the newsletter is left out
        var contacts = stats["contacts"]!.AsArray();
        Assert.Equal(["me@home.test", "anna@firm.test", "bob@club.test"], contacts.Select(c => (string)c!["address"]!));
        Assert.Equal("Anna Berg", (string)contacts[1]!["name"]!);
        Assert.Equal((1, 2, "2024-01-10", "2024-01-20"), ((int)contacts[1]!["emails_from_them"]!, (int)contacts[1]!["emails_to_them"]!,
            (string)contacts[1]!["first"]!, (string)contacts[1]!["last"]!));
        Assert.Equal(["bob@club.test"], MailFixture.Run(f.Shared(), "contact_stats", new { filter = "club" })["contacts"]!
            .AsArray().Select(c => (string)c!["address"]!));
        Assert.Contains(MailFixture.Run(f.Shared(), "contact_stats", new { include_automated = true, date_from = "2024-02-01" })["contacts"]!
            .AsArray(), c => (string)c!["address"]! == "news@shop.test");

        string Periods(object input) => string.Join(" ", MailFixture.Run(new AiArchiveTools(f.Archive), "email_volume", input)["periods"]!
            .AsArray().Select(p => $"{p!["period"]}:{p["count"]}"));
        Assert.Equal("2023-06:1 2024-01:3 2024-02:1", Periods(new { group_by = "month" }));
        Assert.Equal("2023:1 2024:4", Periods(new { group_by = "year" }));
        Assert.Equal("2024:2", Periods(new { group_by = "year", query = "invoice", date_from = "2024-01-01" }));
    }

    [Fact]
    public void Related_finds_thread_subject_and_people_nearby()
    {
        var tools = f.Shared();
        var related = MailFixture.Run(tools, "find_related", new { id = f.Reply });
        Assert.Equal([f.Invoice], Ids(related["same_conversation"]));
        Assert.Equal([f.Meeting], Ids(related["same_people_nearby"]));   // Anna in Cc, not the newsletter to me
        Assert.Equal([f.Reply], Ids(MailFixture.Run(tools, "find_related", new { id = f.Invoice })["same_conversation"]));   // subject
        Assert.Equal([f.Invoice], Ids(MailFixture.Run(tools, "find_related", new { id = f.Meeting })["same_conversation"]));  // References
        Assert.Throws<ArgumentException>(() => MailFixture.Run(tools, "find_related", new { id = f.Secret }));
        Assert.Throws<ArgumentException>(() => MailFixture.Run(tools, "no_such_tool", new { }));
    }

    [Fact]
    public void Network_finds_each_mailbox_owner_links_threads_and_fills_months()
    {
        HeaderRow Row(long id, long folder, string date, string from, string to, string subject) =>
            new(id, folder, DateTime.Parse(date + "T12:00:00Z").ToUniversalTime(), from, to, "", subject, null, false);
        var rows = new List<HeaderRow>
        {
            Row(1, 1, "2024-01-05", "Anna <anna@x.test>", "me@home.test", "Plans"),
            Row(2, 1, "2024-03-05", "bob@y.test", "me@home.test", "Re: plans"),
            Row(3, 2, "2024-03-06", "work@job.test", "bob@y.test", "Plans"),
            Row(4, 2, "2024-03-07", "noreply@shop.test", "work@job.test", "Order"),
            Row(5, 2, "2024-03-08", "carl@z.test", "work@job.test, bob@y.test", "Hello"),
        };
        var net = ContactNetwork.Build(rows, null, 10, 1, true, null, null, 12);
        Assert.Equal(["me@home.test", "work@job.test"], net.OwnerAddresses);
        Assert.Equal(4, net.MessageCount);
        Assert.DoesNotContain(net.Nodes, n => n.Address == "noreply@shop.test");
        Assert.Equal(1, net.Edges.Single(e => (e.A, e.B) == ("bob@y.test", "me@home.test")).Weight);   // "Plans" and "Re: plans": one thread
        Assert.Equal(2, net.Edges.Single(e => (e.A, e.B) == ("bob@y.test", "work@job.test")).Weight);   // and "Hello"
        Assert.Equal("2024-01:1 2024-02:0 2024-03:3", string.Join(" ", net.Volume.Select(v => $"{v.Month}:{v.Count}")));
        Assert.Equal("2024-03:3", string.Join(" ", ContactNetwork.Build(rows, null, 10, 1, true, null, null, 1).Volume.Select(v => $"{v.Month}:{v.Count}")));

        var few = ContactNetwork.Build(rows, "me@home.test", 3, 2, true, new DateTime(2024, 2, 1), null, 12);
        Assert.Equal(["me@home.test"], few.OwnerAddresses);
        Assert.Equal(["me@home.test", "bob@y.test", "work@job.test"], few.Nodes.Select(n => n.Address));
        Assert.True(ContactNetwork.IsAutomated("Mailer-Daemon@host.test") && ContactNetwork.IsAutomated("info-newsletter@shop.test")
                    && !ContactNetwork.IsAutomated("newsom@host.test"));
    }
}
