/*
 * Builds one archive of four messages in three folders and checks search against it: words,
 * phrases, OR and exclusion, field filters, date ranges, folder scope, the keyword syntax that
 * SearchSyntax turns into fields, and the escaping of typed text before it reaches SQLite FTS5.
 * SearchArchive is an xUnit class fixture, so all tests in SearchTests share one instance and only
 * read it. ResolveDateRange is checked against fixed reference times so results do not depend on
 * the clock.
 */
using MailVault.Core;

namespace MailVault.Tests.Core;

/// <summary>One archive with four messages for all search cases.</summary>
public sealed class SearchArchive : IDisposable
{
    /// <summary>
    /// Holds the archive files. It is disposed after the archive.
    /// </summary>
    private readonly TempDir _dir = new();
    public MailArchive Archive { get; }
    /// <summary>
    /// The id of the "Work" folder, used by the folder-scope tests.
    /// </summary>
    public long Work { get; }

    public SearchArchive()
    {
        Archive = MailArchive.Open(_dir.Path);
        Work = Archive.EnsureFolderPath(["Work"]);
        var projects = Archive.EnsureFolderPath(["Work", "Projects"]);
        var home = Archive.EnsureFolderPath(["Private"]);
        // Noon UTC keeps each message on the same calendar day in any time zone within twelve
        // hours of UTC.
        DateTimeOffset D(int y, int m, int d) => new(y, m, d, 12, 0, 0, TimeSpan.Zero);
        // The test expectations show that the messages stored without a sender share the default
        // sender that the "alice" filter matches. Only this first message carries an attachment.
        Archive.StoreMessage(Work, TestMail.Raw("Invoice March", "please pay the invoice for the annual report",
            date: D(2023, 3, 10), attachments: ("invoice.pdf", TestMail.Bytes(500))));
        Archive.StoreMessage(projects, TestMail.Raw("Receipt April", "here is your receipt", "Carol <carol@example.org>",
            "dave_d@example.org, Team <team@example.org>", D(2024, 4, 2)));
        Archive.StoreMessage(home, TestMail.Raw("Holiday plans", "the report is annual; invoices later", date: D(2024, 7, 1)));
        Archive.StoreMessage(home, TestMail.Raw("Meeting NEAR office (draft)", "budget: 100* ^top", "Erin <erin@example.net>",
            "frank@example.net", D(2025, 1, 5)));
    }

    /// <summary>
    /// Subjects are sorted so expectations do not depend on result order. The null-forgiving
    /// operator assumes every message has a subject.
    /// </summary>
    public string[] Subjects(SearchCriteria c) => Archive.Search(c).Select(m => m.Subject!).Order().ToArray();

    /// <summary>
    /// The archive is closed before its directory is deleted.
    /// </summary>
    public void Dispose()
    {
        Archive.Dispose();
        _dir.Dispose();
    }
}

public class SearchTests(SearchArchive s) : IClassFixture<SearchArchive>
{
    [Theory]
    [InlineData("invoi", "Holiday plans|Invoice March")]           // words match as prefixes
    [InlineData("\"annual report\"", "Invoice March")]             // exact phrase
    [InlineData("receipt OR holiday", "Holiday plans|Receipt April")]
    [InlineData("annual -holiday", "Invoice March")]               // exclusion
    [InlineData("invoice annual", "Holiday plans|Invoice March")]  // words are ANDed
    [InlineData("invoice.pdf", "Invoice March")]                   // attachment names
    public void Finds_by_words(string query, string expected)
    {
        // "invoi" matches "invoice" and also "invoices" in the holiday body as a prefix. That is
        // also why "invoice annual" finds both messages.
        Assert.Equal(expected.Split('|'), s.Subjects(new SearchCriteria { Query = query }));
    }

    [Fact]
    public void Finds_by_fields_dates_attachments_and_folders()
    {
        Assert.Equal(["Holiday plans", "Invoice March"], s.Subjects(new SearchCriteria { From = "alice" }));
        Assert.Equal(["Receipt April"], s.Subjects(new SearchCriteria { To = "team" }));
        // The underscore and "@" in a To filter are matched literally.
        Assert.Equal(["Receipt April"], s.Subjects(new SearchCriteria { To = "dave_d@" }));
        Assert.Equal(["Holiday plans"], s.Subjects(new SearchCriteria { Subject = "plans" }));
        // Both 2024 messages fall in this custom range; the 2023 and 2025 messages do not.
        Assert.Equal(["Holiday plans", "Receipt April"], s.Subjects(new SearchCriteria
            { DateRange = DateRangeType.Custom, DateFrom = new(2024, 1, 1), DateTo = new(2024, 12, 31) }));
        Assert.Equal(["Invoice March"], s.Subjects(new SearchCriteria { HasAttachments = true }));
        // FolderId includes subfolders by default, so Work/Projects adds "Receipt April"; with
        // FolderRecurse false it drops out.
        Assert.Equal(["Invoice March", "Receipt April"], s.Subjects(new SearchCriteria { FolderId = s.Work }));
        Assert.Equal(["Invoice March"], s.Subjects(new SearchCriteria { FolderId = s.Work, FolderRecurse = false }));
        // "report" also matches "Holiday plans", but AllowedFolderIds restricts the search to
        // Work.
        Assert.Equal(["Invoice March"], s.Subjects(new SearchCriteria { Query = "report", AllowedFolderIds = [s.Work] }));
        // Two bodies contain "annual"; InSubject false and relevance sorting still return both.
        Assert.Equal(2, s.Archive.Search(new SearchCriteria { Query = "annual", SortByRelevance = true, InSubject = false }).Count);
    }

    [Theory]
    [InlineData("von:alice jahr:2024", "Holiday plans")]
    [InlineData("betreff:receipt", "Receipt April")]
    [InlineData("an:\"Team\" anhang:nein", "Receipt April")]
    [InlineData("anhang:ja report", "Invoice March")]
    [InlineData("nach:2024-05-01 vor:1.1.2025", "Holiday plans")]
    [InlineData("vor:2024-07-01 nach:2024", "Receipt April")]
    [InlineData("jahr:2025 mailto:erin", "")]                     // unknown key: searched as text
    public void Search_syntax_sets_the_fields(string query, string expected)
    {
        // "nach:2024" starts at the beginning of that year, and "vor" excludes its own day. So
        // "vor:2024-07-01" drops the message of that day and keeps "Receipt April". Dates parse as
        // ISO or day.month.year, and a year alone is accepted. "mailto:erin" stays free text,
        // which no message contains.
        Assert.Equal(expected.Split('|', StringSplitOptions.RemoveEmptyEntries),
            s.Subjects(SearchSyntax.Apply(new SearchCriteria { Query = query })));
    }

    [Theory]
    [InlineData("jahr:abc")]
    [InlineData("anhang:vielleicht")]
    [InlineData("nach:gestern")]
    public void Search_syntax_refuses_a_bad_value_with_its_message(string query)
    {
        var ex = Assert.Throws<ArgumentException>(() => SearchSyntax.Apply(new SearchCriteria { Query = query }));
        // The message contains the whole offending query text.
        Assert.Contains(query, ex.Message);
    }

    [Fact]
    public void Help_examples_use_keys_the_syntax_accepts()
    {
        foreach (var h in SearchSyntax.Examples)
        {
            // Every help example must turn completely into fields: no colon remains in Query and
            // the criteria are not empty.
            var c = SearchSyntax.Apply(new SearchCriteria { Query = h.Example });
            Assert.DoesNotContain(':', c.Query ?? "");
            Assert.False(c.IsEmpty, h.Example);
        }
    }

    // Typed text never reaches FTS5 as syntax: no error, and no column filter, NEAR, ^ or * meaning.
    [Theory]
    [InlineData("NEAR(office meeting)", 1)]
    [InlineData("body:budget", 0)]            // FTS5 would read a column filter
    [InlineData("(draft", 1)]
    [InlineData("draft)", 1)]
    [InlineData("\"unclosed phrase", 0)]
    [InlineData("100*", 1)]
    [InlineData("^top", 1)]
    [InlineData("top^", 1)]
    [InlineData("meeting AND", 0)]            // AND is a word here
    [InlineData("OR meeting", 1)]
    [InlineData("meeting OR", 1)]
    [InlineData("meeting - office", 1)]       // a lone minus excludes nothing
    [InlineData("\"meeting\"\"office\"", 1)]  // two phrases, no escaped quote
    [InlineData("- * ^ : ( ) OR", 0)]
    public void Typed_text_is_never_fts_syntax(string query, int expected)
    {
        // With the text treated as plain words, "body:budget", the unclosed phrase and "meeting
        // AND" each need a word no message has, so they find nothing. The symbol-only query has
        // nothing searchable left. The other queries find only the meeting message.
        Assert.Equal(expected, s.Archive.Search(new SearchCriteria { Query = query }).Count);
    }

    [Theory]
    [InlineData("- * ^ : ( ) \"\" OR")]
    [InlineData("-word")]                     // only exclusions
    [InlineData("   ")]
    public void Nothing_searchable_gives_no_expression(string query)
    {
        // BuildFtsQuery returns null when no positive term remains, including a query made only of
        // exclusions.
        Assert.Null(SearchQueryBuilder.BuildFtsQuery(query, ["subject", "body"]));
    }

    [Theory]
    [InlineData(DateRangeType.Today, "2024-05-15", "2024-05-16")]
    [InlineData(DateRangeType.Yesterday, "2024-05-14", "2024-05-15")]
    [InlineData(DateRangeType.ThisWeek, "2024-05-13", "2024-05-20")]
    [InlineData(DateRangeType.LastWeek, "2024-05-06", "2024-05-13")]
    [InlineData(DateRangeType.ThisMonth, "2024-05-01", "2024-06-01")]
    [InlineData(DateRangeType.LastMonth, "2024-04-01", "2024-05-01")]
    [InlineData(DateRangeType.ThisYear, "2024-01-01", "2025-01-01")]
    [InlineData(DateRangeType.LastYear, "2023-01-01", "2024-01-01")]
    [InlineData(DateRangeType.OlderThanDays, null, "2024-05-05")]
    [InlineData(DateRangeType.NotOlderThanDays, "2024-05-05", null)]
    [InlineData(DateRangeType.Custom, "2024-02-01", "2024-03-01")]
    [InlineData(DateRangeType.None, null, null)]
    public void Date_ranges_resolve_from_now(DateRangeType type, string? from, string? to)
    {
        // Days = 10 feeds the two day-count ranges. The times on DateFrom and DateTo matter only
        // for Custom, which starts at midnight of DateFrom and ends at midnight after DateTo.
        var c = new SearchCriteria { DateRange = type, Days = 10, DateFrom = new(2024, 2, 1, 9, 0, 0), DateTo = new(2024, 2, 29, 23, 0, 0) };
        // The reference time is a Wednesday at 18:30. Ends are exclusive: Today runs to the next
        // midnight, ThisWeek starts on the Monday two days earlier, and OlderThanDays ends at
        // midnight ten days back.
        var (f, t) = MailArchive.ResolveDateRange(c, new DateTime(2024, 5, 15, 18, 30, 0));
        Assert.Equal((D(from), D(to)), (f, t));
        // a week starts on Monday, also seen from a Sunday; last month of January is December
        Assert.Equal(D("2024-05-13"), MailArchive.ResolveDateRange(new SearchCriteria { DateRange = DateRangeType.ThisWeek }, new(2024, 5, 19)).From);
        Assert.Equal(D("2023-12-01"), MailArchive.ResolveDateRange(new SearchCriteria { DateRange = DateRangeType.LastMonth }, new(2024, 1, 9)).From);
    }

    /// <summary>
    /// Parses with the invariant culture. Null stands for an open end of the range.
    /// </summary>
    private static DateTime? D(string? s) => s == null ? null : DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
}
