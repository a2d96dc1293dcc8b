using System.Globalization;
using System.Text;
using MailVault.Core.Localization;

namespace MailVault.Core;

/// <summary>
/// The search words that are typed INTO THE SEARCH FIELD: fixed keys in German
/// and English, nothing is translated.
/// <code>
/// von:info@example.com         sender
/// an:"Team Einkauf"            recipient
/// betreff:rechnung             subject
/// anhang:ja  anhang:nein       with/without attachment
/// jahr:2024                    one calendar year
/// nach:2024-06-17              from a day on  (also seit:…  ab:…)
/// vor:2026-07-01               older than …   (also bis:…)
/// rechnung jährlich 2025       no key: search for words
/// </code>
/// </summary>
public static class SearchSyntax
{
    public sealed record Help(string Example, string Meaning);

    /// <summary>
    /// Must match the number of SearchHelp_N_Example / SearchHelp_N_Meaning text pairs, counted
    /// from 1.
    /// </summary>
    private const int ExampleCount = 10;

    /// <summary>The help for the text field, translated to the current language.</summary>
    public static IReadOnlyList<Help> Examples =>
        Enumerable.Range(1, ExampleCount)
            .Select(i => new Help(CoreText.T($"SearchHelp_{i}_Example"),
                                  CoreText.T($"SearchHelp_{i}_Meaning")))
            .ToList();

    /// <summary>
    /// Keys match regardless of case, and several words map to one field; cc fills the same field
    /// as the recipient.
    /// </summary>
    private static readonly Dictionary<string, string> Keys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["von"] = "from", ["from"] = "from", ["absender"] = "from",
            ["an"] = "to", ["to"] = "to", ["empfänger"] = "to", ["empfaenger"] = "to", ["cc"] = "to",
            ["betreff"] = "subject", ["subject"] = "subject",
            ["anhang"] = "att", ["has"] = "att", ["attachment"] = "att",
            ["jahr"] = "year", ["year"] = "year",
            ["nach"] = "after", ["after"] = "after", ["seit"] = "after", ["ab"] = "after",
            ["vor"] = "before", ["before"] = "before", ["bis"] = "before",
        };

    /// <summary>
    /// Picks the key:value words out of the free text and sets the fitting
    /// fields of <paramref name="c"/>. Everything that is not such a word stays
    /// a free-text search. Unknown keys are left alone, so that an address with
    /// a colon can still be searched for as plain text.
    /// </summary>
    public static SearchCriteria Apply(SearchCriteria c)
    {
        // With no query, the criteria come back unchanged and the date range stays as it was.
        if (string.IsNullOrWhiteSpace(c.Query)) return c;

        var rest = new StringBuilder();
        // Later date words overwrite earlier ones, so in "jahr:2024 nach:2024-06-17" the last word
        // decides the start.
        DateTime? after = null, before = null;

        foreach (var token in Tokenize(c.Query))
        {
            var colon = token.IndexOf(':');
            // A token is plain text if the colon is first or last, it starts with a quote, or the
            // key is unknown.
            if (colon <= 0 || colon == token.Length - 1 || token[0] == '"'
                || !Keys.TryGetValue(token[..colon], out var key))
            {
                if (rest.Length > 0) rest.Append(' ');
                rest.Append(token);
                continue;
            }

            // Quotes come off before spaces: an:"Team Einkauf" gives Team Einkauf.
            var value = token[(colon + 1)..].Trim('"').Trim();
            switch (key)
            {
                case "from": c.From = value; break;
                case "to": c.To = value; break;
                case "subject": c.Subject = value; break;

                case "att":
                    // An unknown value throws instead of being ignored, so a typo never silently
                    // drops the filter.
                    c.HasAttachments = value.ToLowerInvariant() switch
                    {
                        "ja" or "yes" or "true" or "attachment" or "1" => true,
                        "nein" or "no" or "false" or "0" => false,
                        _ => throw new ArgumentException(CoreText.F("Search_BadAttachment",
                            token[..colon] + ":" + value)),
                    };
                    break;

                case "year":
                    if (!int.TryParse(value, out var year) || year is < 1970 or > 2100)
                        throw new ArgumentException(CoreText.F("Search_BadYear",
                            token[..colon] + ":" + value));
                    // One year becomes the half-open range [1 Jan, 1 Jan next year).
                    after = new DateTime(year, 1, 1);
                    before = new DateTime(year + 1, 1, 1);
                    break;

                case "after": after = ParseDate(value, token[..colon]); break;
                case "before": before = ParseDate(value, token[..colon]); break;
            }
        }

        // If only key words were typed, no free-text search remains.
        c.Query = rest.Length == 0 ? null : rest.ToString();
        if (after.HasValue || before.HasValue)
        {
            c.DateRange = DateRangeType.Custom;
            // An open side is filled with the same 1970 and 2100 bounds that jahr: accepts.
            c.DateFrom = after ?? new DateTime(1970, 1, 1);
            // The before date is exclusive but DateTo is the last day included: vor:2026-07-01
            // gives DateTo 2026-06-30.
            c.DateTo = (before ?? new DateTime(2100, 1, 1)).AddDays(-1);
        }
        return c;
    }

    /// <summary>Dates as they are typed: <c>1.5.2026</c>, <c>5.2026</c>, <c>2024</c>.</summary>
    private static DateTime ParseDate(string value, string typedKey)
    {
        var ger = CultureInfo.GetCultureInfo("de-DE");
        if (DateTime.TryParseExact(value, ["yyyy-MM-dd", "d.M.yyyy", "dd.MM.yyyy"],
            ger, DateTimeStyles.None, out var d)) return d;
        // A month alone means its first day: 5.2026 gives 2026-05-01.
        if (DateTime.TryParseExact(value, ["yyyy-MM", "M.yyyy", "MM.yyyy"],
            ger, DateTimeStyles.None, out var m)) return m;
        // A bare year means 1 January of that year.
        if (int.TryParse(value, out var y) && y is >= 1970 and <= 2100) return new DateTime(y, 1, 1);

        throw new ArgumentException(CoreText.F("Search_BadDate", typedKey + ":" + value));
    }

    /// <summary>
    /// Words, but text inside double quotes stays together, including the
    /// spaces (<c>an:"Team Einkauf"</c>).
    /// </summary>
    internal static List<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var quoted = false;

        foreach (var ch in text)
        {
            // The quote stays in the token so Apply can see it. An unclosed quote keeps the rest
            // of the text as one token.
            if (ch == '"') { quoted = !quoted; current.Append(ch); continue; }

            if (char.IsWhiteSpace(ch) && !quoted)
            {
                if (current.Length > 0) { tokens.Add(current.ToString()); current.Clear(); }
                continue;
            }
            current.Append(ch);
        }
        if (current.Length > 0) tokens.Add(current.ToString());

        return tokens;
    }
}
