using System.Text;

namespace MailVault.Core;

/// <summary>
/// Turns the typed search words into an FTS5 MATCH expression: words are ANDed and matched as
/// prefixes, "an exact phrase" in quotes, OR between alternatives, -word excludes.
/// Every term is passed as a quoted FTS5 string, so no typed character acts as FTS5 syntax.
/// </summary>
public static class SearchQueryBuilder
{
    private sealed record Term(string Text, bool Phrase, bool Exclude);

    /// <summary>The MATCH expression over <paramref name="columns"/>, or null when nothing searchable is left.</summary>
    public static string? BuildFtsQuery(string? query, IReadOnlyList<string> columns)
    {
        if (string.IsNullOrWhiteSpace(query) || columns.Count == 0) return null;

        var groups = new List<List<string>>(); // AND of OR-groups
        var excluded = new List<string>();
        var orNext = false;
        foreach (var t in Tokenize(query))
        {
            if (!t.Phrase && !t.Exclude && t.Text == "OR")
            {
                orNext = groups.Count > 0;
                continue;
            }
            if (!t.Text.Any(char.IsLetterOrDigit)) continue;
            var fts = "\"" + t.Text.Replace("\"", "") + "\"" + (t.Phrase ? "" : "*");
            if (t.Exclude) excluded.Add(fts);
            else if (orNext) groups[^1].Add(fts);
            else groups.Add([fts]);
            orNext = false;
        }
        if (groups.Count == 0) return null;

        var expr = string.Join(" AND ", groups.Select(g => g.Count == 1 ? g[0] : "(" + string.Join(" OR ", g) + ")"));
        if (excluded.Count > 0)
            expr = "(" + expr + ") NOT (" + string.Join(" OR ", excluded) + ")";
        return "{" + string.Join(" ", columns) + "} : (" + expr + ")";
    }

    private static IEnumerable<Term> Tokenize(string query)
    {
        var i = 0;
        while (i < query.Length)
        {
            if (char.IsWhiteSpace(query[i])) { i++; continue; }
            var exclude = query[i] == '-' && i + 1 < query.Length && !char.IsWhiteSpace(query[i + 1]);
            if (exclude) i++;
            if (query[i] == '"')
            {
                var end = query.IndexOf('"', i + 1);
                if (end < 0) end = query.Length;
                yield return new Term(query[(i + 1)..end], true, exclude);
                i = end + 1;
                continue;
            }
            var sb = new StringBuilder();
            while (i < query.Length && !char.IsWhiteSpace(query[i]) && query[i] != '"') sb.Append(query[i++]);
            yield return new Term(sb.ToString(), false, exclude);
        }
    }
}
