/*
 * Exposes a fixed set of read-only archive operations to a language model as tool calls. Specs
 * describes each tool's name, German description and JSON-schema properties, and Execute sends a
 * tool name and its JSON input to a private handler that returns a JSON string. Handlers read
 * parameters through lenient helpers that turn absent or wrongly typed values into null, and they
 * reject bad dates, folders outside the allowed set or unknown ids by throwing ArgumentException.
 * The folder restriction is computed once in the constructor and is then passed to searches and
 * row queries and checked on folder and message lookups. Two sets persist across calls: the read
 * ids that enforce the read budget until ResetBudget clears them, and SeenIds, which collects
 * every id handed to the model.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MailVault.Core.Ai;

/// <summary>
/// Archive tools for the AI assistant (Anthropic tool use). The AI never accesses the
/// archive folder or the database directly – only through these checked, read-only
/// operations. Outputs are strictly capped so that context and data volume stay limited.
/// </summary>
public sealed class AiArchiveTools
{
    /// <summary>
    /// Upper limit for the body text returned by read_email; a longer body is cut to this length
    /// and a note with both lengths is added.
    /// </summary>
    private const int MaxBodyChars = 15000;
    /// <summary>
    /// Length of the whitespace-collapsed preview attached to each search result.
    /// </summary>
    private const int SnippetChars = 220;
    /// <summary>
    /// Upper limit for the quoted history returned by read_email, so long reply chains do not flood
    /// the context.
    /// </summary>
    private const int QuotedChars = 2000;

    private readonly MailArchive _archive;
    /// <summary>
    /// Null means no restriction; otherwise it holds the allowed roots plus all their descendants
    /// and is used by Allowed and Rows.
    /// </summary>
    private readonly HashSet<long>? _allowedFolders;   // with subfolders
    /// <summary>
    /// The unexpanded roots, passed as they are into SearchCriteria.AllowedFolderIds.
    /// </summary>
    private readonly IReadOnlyCollection<long>? _allowedRoots;
    /// <summary>
    /// Distinct ids read since the last ResetBudget; reading the same id again does not use up more
    /// of the budget.
    /// </summary>
    private readonly HashSet<long> _read = new();
    private readonly int _maxReads;


    /// <summary>All e-mail IDs used in this conversation (for clickable links).</summary>
    public HashSet<long> SeenIds { get; } = new();

    /// <summary>
    /// A null allowedRootFolders leaves the whole archive visible; maxReads is raised to at least
    /// 1, so 0 or a negative value still allows one read.
    /// </summary>
    public AiArchiveTools(MailArchive archive, IReadOnlyCollection<long>? allowedRootFolders = null,
        int maxReads = 25)
    {
        _archive = archive;
        _allowedRoots = allowedRootFolders;
        _allowedFolders = allowedRootFolders == null ? null : archive.GetFolderIdsWithDescendants(allowedRootFolders);
        _maxReads = Math.Max(1, maxReads);
    }

    /// <summary>
    /// Counts distinct read ids, not calls.
    /// </summary>
    public int ReadCount => _read.Count;
    /// <summary>
    /// Clears only the read budget; SeenIds keeps growing across questions.
    /// </summary>
    public void ResetBudget() => _read.Clear();

    /// <summary>
    /// Six tools; each name must match a case in Execute. Only read_email and find_related list id
    /// as required.
    /// </summary>
    public IReadOnlyList<AiToolSpec> Specs { get; } =
    [
        new AiToolSpec(
            "search_emails",
            "Durchsucht das E-Mail-Archiv (Volltext über Betreff, Absender/Empfänger, Text, Anhangnamen und " +
            "-inhalte) und liefert Kopfdaten mit kurzem Textausschnitt, neueste zuerst. " +
            "Volltextsyntax: Wörter werden UND-verknüpft und als Präfix gesucht (rechnung findet Rechnungen), " +
            "\"genaue Phrase\" in Anführungszeichen, OR zwischen Alternativen, -wort schließt aus. " +
            "Für breite Fragen mehrere Suchen mit Synonymen (z. B. Rechnung OR Invoice OR Zahlungserinnerung) " +
            "durchführen. Alle Filter sind optional.",
            new JsonObject
            {
                ["query"] = Str("Volltext-Suchbegriffe, leer = alle E-Mails (dann mindestens einen Filter angeben)"),
                ["from"] = Str("Absender enthält (Name oder Adresse)"),
                ["to"] = Str("Empfänger enthält (Name oder Adresse)"),
                ["date_from"] = Str("Frühestes Datum, JJJJ-MM-TT"),
                ["date_to"] = Str("Spätestes Datum, JJJJ-MM-TT"),
                ["has_attachments"] = new JsonObject { ["type"] = "boolean", ["description"] = "true = nur mit Anhang, false = nur ohne" },
                ["folder_id"] = new JsonObject { ["type"] = "integer", ["description"] = "Nur in diesem Archivordner (inkl. Unterordner), IDs aus list_folders" },
                ["limit"] = Int("Höchstzahl Treffer (Standard 20)", 1, 50)
            }),
        new AiToolSpec(
            "read_email",
            "Liest eine E-Mail vollständig: Kopfzeilen, Text (HTML in Text umgewandelt, sehr lange Texte gekürzt) " +
            "und Liste der Anhänge. Nur für E-Mails verwenden, deren Inhalt für die Antwort wirklich nötig ist – " +
            "das Lesekontingent pro Frage ist begrenzt.",
            new JsonObject
            {
                ["id"] = new JsonObject { ["type"] = "integer", ["description"] = "ID der E-Mail aus search_emails" }
            },
            ["id"]),
        new AiToolSpec(
            "list_folders",
            "Listet die Archivordner (Postfächer und deren Ordner) mit ID und Anzahl E-Mails.",
            new JsonObject()),
        new AiToolSpec(
            "contact_stats",
            "Statistik der Korrespondenzpartner: wer schreibt wie oft (von/an), erster und letzter Kontakt. " +
            "Optional eingeschränkt auf einen Namen/Domain-Teil und Zeitraum.",
            new JsonObject
            {
                ["filter"] = Str("Adresse, Name oder Domain enthält (z. B. 'telekom' oder 'mueller')"),
                ["date_from"] = Str("JJJJ-MM-TT"),
                ["date_to"] = Str("JJJJ-MM-TT"),
                ["include_automated"] = new JsonObject { ["type"] = "boolean", ["description"] = "Auch Newsletter/no-reply-Absender zählen (Standard false)" },
                ["limit"] = Int("Anzahl Kontakte (Standard 25)", 1, 100)
            }),
        new AiToolSpec(
            "email_volume",
            "Anzahl E-Mails pro Monat oder Jahr, optional gefiltert (gleiche Filter wie search_emails, ohne limit). " +
            "Gut für Zeitverläufe und 'wann begann/endete der Kontakt'.",
            new JsonObject
            {
                ["group_by"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("month", "year") },
                ["query"] = Str("Volltext, optional"),
                ["from"] = Str("Absender enthält"),
                ["to"] = Str("Empfänger enthält"),
                ["date_from"] = Str("JJJJ-MM-TT"),
                ["date_to"] = Str("JJJJ-MM-TT")
            }),
        new AiToolSpec(
            "find_related",
            "Findet E-Mails, die mit einer E-Mail zusammenhängen: denselben Gesprächsverlauf " +
            "(Antworten/Weiterleitungen über Message-ID-Verweise), denselben Betreff und E-Mails derselben " +
            "Beteiligten im zeitlichen Umfeld.",
            new JsonObject
            {
                ["id"] = new JsonObject { ["type"] = "integer", ["description"] = "ID der Ausgangs-E-Mail" },
                ["limit"] = Int("Höchstzahl je Kategorie (Standard 15)", 1, 40)
            },
            ["id"])
    ];

    /// <summary>
    /// Schema fragment for a string property.
    /// </summary>
    private static JsonObject Str(string description) => new()
    {
        ["type"] = "string",
        ["description"] = description
    };

    /// <summary>
    /// Schema fragment for an integer with bounds; the handlers clamp to the same bounds again, so
    /// out-of-range values from the model are still tolerated.
    /// </summary>
    private static JsonObject Int(string description, int min, int max) => new()
    {
        ["type"] = "integer",
        ["description"] = description,
        ["minimum"] = min,
        ["maximum"] = max
    };

    /// <summary>Runs a tool. Errors are returned to the model as text.</summary>
    public string Execute(string name, JsonElement input)
    {
        // An unknown tool name throws ArgumentException, the same exception type the handlers use
        // for invalid input.
        return name switch
        {
            "search_emails" => Search(input),
            "read_email" => Read(input),
            "list_folders" => ListFolders(),
            "contact_stats" => ContactStats(input),
            "email_volume" => Volume(input),
            "find_related" => Related(input),
            _ => throw new ArgumentException("Unbekanntes Werkzeug: " + name)
        };
    }

    // --- Parameter helpers ----------------------------------------------------------------

    private static string? S(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String &&
        !string.IsNullOrWhiteSpace(v.GetString())
            ? v.GetString()!.Trim()
            : null;

    /// <summary>
    /// Only integral JSON numbers pass TryGetInt64, so 3.5 yields null; very large values are
    /// clamped to the int range, e.g. 1e12 becomes int.MaxValue before the handler clamps it to its
    /// own limit.
    /// </summary>
    private static int? I(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number &&
        v.TryGetInt64(out var n)
            ? (int)Math.Clamp(n, int.MinValue, int.MaxValue)
            : null;

    private static long? L(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)
            ? n
            : null;

    /// <summary>
    /// Only JSON true/false count; the string "true" yields null and so leaves the filter unset.
    /// </summary>
    private static bool? B(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) &&
        v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean()
            : null;

    /// <summary>
    /// Accepts a full date, a month or a year; "2023-05" becomes 2023-05-01 00:00 and "2023"
    /// becomes 2023-01-01. A missing or blank value yields null, but unparseable text throws,
    /// unlike the other helpers.
    /// </summary>
    private static DateTime? D(JsonElement e, string key)
    {
        var str = S(e, key);
        if (str == null)
            return null;
        if (DateTime.TryParseExact(str, ["yyyy-MM-dd", "yyyy-MM", "yyyy"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d;
        throw new ArgumentException($"Ungültiges Datum '{str}' – bitte JJJJ-MM-TT verwenden.");
    }

    /// <summary>
    /// Builds the SearchCriteria shared by search_emails and email_volume; full-text search always
    /// includes attachment contents.
    /// </summary>
    private SearchCriteria Criteria(JsonElement input)
    {
        var from = D(input, "date_from");
        var to = D(input, "date_to");
        var folder = L(input, "folder_id");
        // An explicit folder outside the allowed set is rejected, while without folder_id the
        // allowed roots still restrict the search.
        if (folder.HasValue && !Allowed(folder.Value))
            throw new ArgumentException($"Ordner {folder.Value} ist nicht freigegeben.");
        var criteria = new SearchCriteria
        {
            Query = S(input, "query"),
            From = S(input, "from"),
            To = S(input, "to"),
            HasAttachments = B(input, "has_attachments"),
            FolderId = folder,
            AllowedFolderIds = _allowedRoots,
            InAttachmentContents = true
        };
        // A half-open range is completed: only date_from searches up to ten years past today, only
        // date_to searches from 1970-01-01.
        if (from.HasValue || to.HasValue)
        {
            criteria.DateRange = DateRangeType.Custom;
            criteria.DateFrom = from ?? new DateTime(1970, 1, 1);
            criteria.DateTo = to ?? DateTime.Today.AddYears(10);
        }
        return criteria;
    }

    /// <summary>
    /// True for every folder when no restriction was configured.
    /// </summary>
    private bool Allowed(long folderId) => _allowedFolders == null || _allowedFolders.Contains(folderId);

    /// <summary>
    /// Missing and non-allowed messages get the same error text, so the model cannot tell the two
    /// cases apart.
    /// </summary>
    private MessageSummary RequireMessage(long id)
    {
        var summary = _archive.GetSummary(id);
        if (summary == null || !Allowed(summary.FolderId))
            throw new ArgumentException($"E-Mail {id} gibt es nicht (oder sie ist nicht freigegeben).");
        return summary;
    }

    // --- Tools ----------------------------------------------------------------------------

    private string Search(JsonElement input)
    {
        var criteria = Criteria(input);
        // A blank query with no filters is refused instead of listing the whole archive.
        if (criteria.IsEmpty)
            throw new ArgumentException("Bitte einen Suchbegriff oder Filter angeben.");
        // Default 20, clamped to 1..50.
        var limit = Math.Clamp(I(input, "limit") ?? 20, 1, 50);
        List<MessageSummary> results;
        try
        {
            // One extra row is requested to detect overflow: with limit 20, a 21st row sets
            // more_available while only 20 are output.
            results = _archive.Search(criteria, limit + 1);
        }
        catch (ArgumentException ex)
        {
            // Archive argument errors, such as ones caused by the query syntax, are rethrown with
            // a usage hint appended to the same message.
            throw new ArgumentException(ex.Message + " Tipp: Sonderzeichen weglassen oder Begriffe in Anführungszeichen setzen.");
        }
        var more = results.Count > limit;
        var items = new JsonArray();
        foreach (var m in results.Take(limit))
        {
            // Every result shown to the model is recorded for link building.
            SeenIds.Add(m.Id);
            var item = Summary(m);
            // Each snippet loads the full message, so a search costs one message load per returned
            // result.
            item["snippet"] = Snippet(m.Id);
            items.Add(item);
        }
        return new JsonObject { ["count"] = items.Count, ["more_available"] = more, ["results"] = items }
            .ToJsonString(JsonOut);
    }

    /// <summary>
    /// The date is shown in local time, the recipient list is cut to 200 characters, and the size
    /// is rounded down to KB with a minimum of 1, so 500 bytes gives 0 and then 1.
    /// </summary>
    private JsonObject Summary(MessageSummary m) => new()
    {
        ["id"] = m.Id,
        ["date"] = m.DateUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
        ["from"] = m.From,
        ["to"] = Shorten(m.To, 200),
        ["subject"] = m.Subject,
        ["folder"] = m.FolderPath,
        ["has_attachments"] = m.HasAttachments,
        ["size_kb"] = Math.Max(1, m.Size / 1024)
    };

    /// <summary>
    /// Uses only the new part of the message; any failure gives an empty snippet, while
    /// cancellation still propagates.
    /// </summary>
    private string Snippet(long id)
    {
        try
        {
            var (body, _) = SplitQuoted(BodyText(_archive.LoadMessage(id)));
            return Shorten(Regex.Replace(body, @"\s+", " ").Trim(), SnippetChars);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return "";
        }
    }

    /// <summary>
    /// Prefers the plain-text part, falls back to converted HTML, and returns an empty string if
    /// neither exists.
    /// </summary>
    private static string BodyText(MimeKit.MimeMessage msg)
    {
        var text = msg.TextBody;
        if (string.IsNullOrWhiteSpace(text) && msg.HtmlBody is { } html)
            text = MessageIndexer.HtmlToText(html);
        return text ?? "";
    }

    /// <summary>
    /// Separates the new part of a reply from the quoted history.
    /// </summary>
    public static (string Main, string Quoted) SplitQuoted(string body)
    {
        // Line endings are normalized first so that splitting on '\n' also works for CRLF bodies.
        var lines = body.Replace("\r\n", "\n").Split('\n');
        var main = new List<string>();
        var quoted = new List<string>();
        // Once set, every remaining line goes to the quoted part.
        bool inQuote = false;
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (inQuote)
            {
                quoted.Add(line);
                continue;
            }
            var t = line.TrimStart();
            // Lines prefixed with '>' are quoted one by one without switching modes, so new text
            // after an inline quote stays in the main part.
            if (t.StartsWith('>'))
            {
                quoted.Add(line);
                continue;
            }
            // The whole line must match one of the header patterns, for example "-----Original
            // Message-----".
            if (QuoteHeader.IsMatch(line))
            {
                // “Von:/From:” only counts as a quote header if “Gesendet:/Sent:/Datum:/Date:” follows within the next three lines (Outlook).
                bool looksLikeHeader = !Regex.IsMatch(t, @"^(Von|From):", RegexOptions.IgnoreCase)
                    || Enumerable.Range(i + 1, Math.Min(3, lines.Length - i - 1))
                        .Any(j => Regex.IsMatch(lines[j].TrimStart(), @"^(Gesendet|Sent|Datum|Date):", RegexOptions.IgnoreCase));
                if (looksLikeHeader)
                {
                    // “On X wrote:” and “Am X schrieb Y:” go into the quote themselves, but do not switch to quote mode.
                    inQuote = !t.StartsWith("On ", StringComparison.OrdinalIgnoreCase)
                        && !t.StartsWith("Am ", StringComparison.OrdinalIgnoreCase);
                    // A recognized header line itself always goes into the quoted part.
                    quoted.Add(line);
                    continue;
                }
            }
            main.Add(line);
        }
        // If nothing is left as main text, for example in a pure forward, the whole trimmed body
        // is returned as main with an empty quote, so a non-empty body never yields an empty main
        // part.
        var mainText = string.Join("\n", main).Trim();
        return mainText.Length == 0 ? (body.Trim(), "") : (mainText, string.Join("\n", quoted).Trim());
    }

    /// <summary>
    /// Reply lines ("On … wrote:", "Am … schrieb …:"), separator lines, and "Von:"/"From:" lines;
    /// the last two are confirmed by the look-ahead in SplitQuoted.
    /// </summary>
    private static readonly Regex QuoteHeader = new(
        @"^\s*(On .{4,120} wrote:|Am .{4,120} schrieb .{0,120}:|-{2,}\s*(Ursprüngliche Nachricht|Original Message|Weitergeleitete Nachricht|Forwarded message)\s*-{2,}|Von:\s.+|From:\s.+)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The appended " …" makes a shortened result two characters longer than max.
    /// </summary>
    private static string Shorten(string s, int max) => s.Length > max ? s[..max] + " …" : s;

    private string Read(JsonElement input)
    {
        // A missing or non-integral id is rejected before any lookup.
        var id = L(input, "id") ?? throw new ArgumentException("id fehlt.");
        var summary = RequireMessage(id);
        // A new id is refused once the budget is used up, but an id read before can be re-read at
        // any time; the message tells the model how to proceed.
        if (!_read.Contains(id) && _read.Count >= _maxReads)
            throw new ArgumentException(
                $"Lesekontingent für diese Frage erschöpft ({_maxReads} E-Mails). Bitte mit den bisherigen Informationen antworten und erwähnen, dass weitere E-Mails nicht gelesen wurden.");
        // The id is counted before the message is loaded, so a failing load still uses up budget.
        _read.Add(id);
        SeenIds.Add(id);
        var msg = _archive.LoadMessage(id);
        var (body, quotedPrevious) = SplitQuoted(BodyText(msg));
        var truncated = body.Length > MaxBodyChars;
        var result = Summary(summary);
        result["cc"] = MessageIndexer.FormatAddresses(msg.Cc);
        result["reply_to"] = MessageIndexer.FormatAddresses(msg.ReplyTo);
        result["attachments"] = new JsonArray(msg.Attachments.Select(a => (JsonNode)new JsonObject
        {
            // The disposition filename is preferred, then the content-type name, then a
            // placeholder.
            ["name"] = a.ContentDisposition?.FileName ?? a.ContentType.Name ?? "(ohne Namen)",
            ["type"] = a.ContentType.MimeType
        }).ToArray());
        // Only the new part is cut; the quoted part has its own cap below.
        result["text"] = truncated ? body[..MaxBodyChars] : body;
        if (truncated)
            result["note"] = $"Text gekürzt: {MaxBodyChars:N0} von {body.Length:N0} Zeichen.";
        if (quotedPrevious.Length > 0)
        {
            // A short summary of the previous message, so that the model knows the conversation
            // history without loading the whole quote block into the context.
            result["quoted_previous_message"] = quotedPrevious.Length > QuotedChars
                ? quotedPrevious[..QuotedChars] + $" … [Zitat gekürzt, {quotedPrevious.Length:N0} Zeichen]"
                : quotedPrevious;
        }
        // Sent back so the model can plan its remaining reads.
        result["reads_left"] = _maxReads - _read.Count;
        return result.ToJsonString(JsonOut);
    }

    private static readonly JsonSerializerOptions JsonOut = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Walks the tree depth-first and builds slash-separated paths from the roots.
    /// </summary>
    private string ListFolders()
    {
        var arr = new JsonArray();
        foreach (var folder in _archive.GetFolderTree())
            Walk(folder, "");
        void Walk(ArchiveFolder f, string prefix)
        {
            var path = prefix.Length == 0 ? f.Name : prefix + "/" + f.Name;
            // A hidden folder is left out, but its children are still visited, so an allowed
            // subfolder under a hidden parent still appears with its full path.
            if (Allowed(f.Id))
                arr.Add(new JsonObject { ["id"] = f.Id, ["path"] = path, ["emails_including_subfolders"] = f.TotalCount });
            foreach (var child in f.Children)
                Walk(child, path);
        }
        return new JsonObject { ["folders"] = arr }.ToJsonString(JsonOut);
    }

    /// <summary>
    /// Header rows limited to the allowed folders (all folders when unrestricted); shared by
    /// contact_stats, email_volume and find_related.
    /// </summary>
    private List<HeaderRow> Rows() => _archive.GetHeaderRows(_allowedFolders);

    private string ContactStats(JsonElement input)
    {
        var filter = S(input, "filter");
        var includeAutomated = B(input, "include_automated") ?? false;
        // date_to is moved one day forward, the same shift email_volume uses so that the named end
        // day is included; include_automated is inverted into an exclusion flag.
        var network = ContactNetwork.Build(Rows(), null, 2000, 1, !includeAutomated,
            D(input, "date_from"), D(input, "date_to")?.AddDays(1), 12);
        var limit = Math.Clamp(I(input, "limit") ?? 25, 1, 100);
        // The name/address filter runs after the network is built, and the limit is applied after
        // filtering, in the order in which Build returns the nodes.
        var contacts = new JsonArray(network.Nodes
            .Where(n => filter == null || n.Address.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                       || n.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .Take(limit)
            .Select(n => (JsonNode)new JsonObject
            {
                ["address"] = n.Address,
                ["name"] = n.Name,
                ["emails_from_them"] = n.FromThem,
                ["emails_to_them"] = n.ToThem,
                ["first"] = n.FirstUtc.ToString("yyyy-MM-dd"),
                ["last"] = n.LastUtc.ToString("yyyy-MM-dd"),
                ["is_archive_owner"] = n.IsOwner
            }).ToArray());
        return new JsonObject
        {
            ["emails_analyzed"] = network.MessageCount,
            ["owner"] = string.Join(", ", network.OwnerAddresses),
            ["contacts"] = contacts
        }.ToJsonString(JsonOut);
    }

    private string Volume(JsonElement input)
    {
        // Any value other than "year", including a missing one, groups by month.
        var byYear = S(input, "group_by") == "year";
        IEnumerable<DateTime> dates;
        var query = S(input, "query");
        var from = S(input, "from");
        var to = S(input, "to");
        var dateFrom = D(input, "date_from");
        var dateTo = D(input, "date_to");
        // Deliberately only the header timestamps – a pure database query without file access.
        if (query == null && from == null && to == null)
            dates = Rows().Select(r => r.DateUtc).Where(d => (dateFrom == null || d >= dateFrom) && (dateTo == null || d < dateTo.Value.AddDays(1)));
        else
            dates = _archive.Search(Criteria(input), 100000).Select(m => m.DateUtc);
        // Without text or address filters, dates come from header rows with date_to plus one day
        // as the exclusive end; otherwise the Criteria search runs with a 100000-result cap. Keys
        // are local-time strings, so ordinal sorting of "yyyy-MM" is chronological.
        var groups = new JsonArray(dates.GroupBy(d => byYear ? d.ToLocalTime().ToString("yyyy") : d.ToLocalTime().ToString("yyyy-MM"))
            .OrderBy(g => g.Key)
            .Select(g => (JsonNode)new JsonObject { ["period"] = g.Key, ["count"] = g.Count() })
            .ToArray());
        // The total is summed from the grouped counts, so it equals the number of dates grouped.
        return new JsonObject
        {
            ["total"] = groups.Sum(g => (int)g!["count"]!),
            ["periods"] = groups
        }.ToJsonString(JsonOut);
    }

    /// <summary>Normalized subject (without AW:/WG:/FWD: prefixes), for the conversation search.</summary>
    public static string NormalizeSubject(string? s) =>
        SubjectPrefix.Replace(s ?? "", "").Trim();

    /// <summary>
    /// Strips repeated reply/forward prefixes at the start, with optional counters, e.g. "AW:
    /// Re[2]: Angebot" becomes "Angebot".
    /// </summary>
    private static readonly Regex SubjectPrefix = new(
        @"^\s*((re|aw|wg|fw|fwd|antw|sv|vs)\s*(\[\d+\])?\s*:\s*)+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private string Related(JsonElement input)
    {
        var id = L(input, "id") ?? throw new ArgumentException("id fehlt.");
        // The limit applies separately to each result category.
        var limit = Math.Clamp(I(input, "limit") ?? 15, 1, 40);
        var m = RequireMessage(id);
        var msg = _archive.LoadMessage(id);

        // 1. The same conversation thread (replies/forwards refer to it by Message-ID).
        var refs = msg.References.Concat(msg.InReplyTo != null ? new[] { msg.InReplyTo } : Array.Empty<string>()).ToList();
        // Messages whose Message-ID appears in this message's References or In-Reply-To.
        var thread = _archive.FindByMessageIds(refs).ToHashSet();

        var rows = Rows();
        // Normalized once and compared against the normalized subject of every row.
        var subject = NormalizeSubject(m.Subject);

        // 2. The same subject (with/without AW:/WG: in front – i.e. via the normalized subject).
        var bySubject = subject.Length >= 4
            ? rows.Where(r => r.Id != id && string.Equals(NormalizeSubject(r.Subject), subject, StringComparison.OrdinalIgnoreCase))
                .Select(r => r.Id).ToList()
            : [];

        // Subject matches count toward the conversation only within 120 days.
        thread.UnionWith(bySubject.Where(x =>
        {
            // Each subject match needs its own summary lookup to check the 120-day window.
            var s = _archive.GetSummary(x);
            return s != null && Math.Abs((s.DateUtc - m.DateUtc).TotalDays) < 120;
        }));
        // The starting message is never listed as related to itself.
        thread.Remove(id);

        // 3. The same participants around the same time (60 days).
        var people = AddressesOf(m.From + "," + m.To + "," + MessageIndexer.FormatAddresses(msg.Cc))
                .Where(a => !ContactNetwork.IsAutomated(a)).ToHashSet();
        // The archive owner's addresses are removed, since the owner takes part in almost every
        // message and would otherwise match everything.
        var ownerAddresses = ContactNetwork.Build(rows, null, 1, 2, true, null, null, 12).OwnerAddresses;
        people.ExceptWith(ownerAddresses);
        // Messages already in the thread are excluded; the rest within 60 days that share a
        // non-owner, non-automated address are ordered nearest first and cut to the limit.
        var sameContext = rows
            .Where(r => r.Id != id && !thread.Contains(r.Id)
                        && Math.Abs((r.DateUtc - m.DateUtc).TotalDays) <= 60
                        && AddressesOf(r.From + "," + r.To + "," + r.Cc).Overlaps(people))
            .OrderBy(r => Math.Abs((r.DateUtc - m.DateUtc).TotalDays))
            .Take(limit)
            .Select(r => r.Id);

        // Rechecks each summary against the folder restriction, because Message-ID and subject
        // matches can point anywhere; sorts by date, applies the limit and records the listed ids
        // in SeenIds.
        JsonArray Items(IEnumerable<long> ids) => new(ids.Select(x => _archive.GetSummary(x)).Where(s => s != null && Allowed(s.FolderId))
            .OrderBy(s => s!.DateUtc)
            .Take(limit)
            .Select(s => { SeenIds.Add(s!.Id); return (JsonNode)Summary(s); }).ToArray());

        return new JsonObject
        {
            ["email"] = Summary(m),
            ["same_conversation"] = Items(thread),
            ["same_people_nearby"] = Items(sameContext)
        }.ToJsonString(JsonOut);
    }

    /// <summary>
    /// An unparseable address text gives an empty set; addresses are lowercased and must contain
    /// '@', so bare names never match.
    /// </summary>
    private static HashSet<string> AddressesOf(string text)
    {
        if (!MimeKit.InternetAddressList.TryParse(text, out var list))
            return [];
        return list.Mailboxes.Select(a => a.Address.ToLowerInvariant()).Where(a => a.Contains('@')).ToHashSet();
    }
}

/// <summary>A tool the model may call: name, description, input properties (JSON schema) and required ones.</summary>
public sealed record AiToolSpec(string Name, string Description, JsonObject Properties, IReadOnlyList<string>? Required = null);
