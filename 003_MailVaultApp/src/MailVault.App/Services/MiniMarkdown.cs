/*
 * Turns the AI's answer into HTML one line at a time. Blank lines close the open block, '#' lines
 * become headings, runs of '|' lines become a table, list-marker lines join a ul or ol, and other
 * lines join a paragraph. All text goes through Inline, which HTML-encodes before adding bold,
 * code and citation markup, so the tags it adds are never escaped. The open list kind and the
 * paragraph flag carry state from line to line, and Close must run before any block that does not
 * continue them.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MailVault.App.Services;

/// <summary>
/// The little Markdown the AI answers in (headings, lists, bold, code, tables) as HTML for AiHtml.
/// Everything is encoded first; [#id] citations become numbered links to the message.
/// </summary>
public static partial class MiniMarkdown
{
    [GeneratedRegex(@"\*\*(.+?)\*\*")] private static partial Regex Bold();
    [GeneratedRegex(@"`([^`]+)`")] private static partial Regex Code();
    [GeneratedRegex(@"\[#(\d+)\]")] private static partial Regex Citation();
    [GeneratedRegex(@"^(?:[-*•]|\d+[.)])\s+")] private static partial Regex ListItem();
    [GeneratedRegex(@"^\|?\s*:?-{2,}:?\s*(\|\s*:?-{2,}:?\s*)*\|?$")] private static partial Regex TableRule();

    /// <param name="citationTitle">The title of a cited message, null when there is none.</param>
    /// <param name="usedIds">Receives the cited ids in order of first mention (their numbers).</param>
    public static string ToHtml(string text, Func<long, string?> citationTitle, List<long> usedIds)
    {
        var sb = new StringBuilder();
        var lines = text.Replace("\r\n", "\n").Split('\n');
        string? list = null;   // "ul" or "ol" while a list is open
        var paragraph = false;

        void Close()
        {
            if (paragraph) sb.Append("</p>");
            if (list != null) sb.Append($"</{list}>");
            paragraph = false;
            list = null;
        }

        string Inline(string s)
        {
            s = WebUtility.HtmlEncode(s);
            s = Bold().Replace(s, "<strong>$1</strong>");
            s = Code().Replace(s, "<code>$1</code>");
            // A citation whose number does not fit a long, or whose message has no title, stays as
            // its encoded text inside a "missing" sup.
            return Citation().Replace(s, m =>
            {
                if (!long.TryParse(m.Groups[1].Value, out var id) || citationTitle(id) is not { } title)
                    return $"<sup class=\"missing\">{m.Value}</sup>";
                if (!usedIds.Contains(id)) usedIds.Add(id);
                // The number is the position of first mention: [#42], [#7], [#42] render as 1, 2,
                // 1.
                return $"<sup><a class=\"fn\" href=\"mailvault://msg/{id}\" title=\"{WebUtility.HtmlEncode(title)}\">{usedIds.IndexOf(id) + 1}</a></sup>";
            });
        }

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0)
            {
                Close();
            }
            else if (line.StartsWith('#'))
            {
                Close();
                // Heading depth is limited to h2..h4: "# A" gives h2 and "###### A" gives h4.
                var level = Math.Clamp(line.TakeWhile(c => c == '#').Count(), 2, 4);
                sb.Append($"<h{level}>{Inline(line.TrimStart('#').Trim())}</h{level}>");
            }
            else if (line.StartsWith('|'))
            {
                Close();
                var rows = new List<string>();
                // Takes every following '|' line into this table; i-- undoes the last step so the
                // outer loop's i++ lands on the first line after the table.
                for (; i < lines.Length && lines[i].Trim().StartsWith('|'); i++) rows.Add(lines[i].Trim());
                i--;
                // A second row such as "|---|:--:|" marks the first row as a header, and the
                // divider row itself is not output.
                var header = rows.Count > 1 && TableRule().IsMatch(rows[1]);
                sb.Append("<table>");
                for (var r = 0; r < rows.Count; r++)
                {
                    if (header && r == 1) continue;
                    var tag = header && r == 0 ? "th" : "td";
                    sb.Append("<tr>");
                    foreach (var cell in rows[r].Trim('|').Split('|'))
                        sb.Append($"<{tag}>{Inline(cell.Trim())}</{tag}>");
                    sb.Append("</tr>");
                }
                sb.Append("</table>");
            }
            else if (ListItem().Match(line) is { Success: true } item)
            {
                // "1. x" or "1) x" starts an ol, and "-", "*" or "•" starts a ul. A change of kind
                // closes the current list first.
                var kind = char.IsDigit(line[0]) ? "ol" : "ul";
                if (list != kind) { Close(); sb.Append($"<{kind}>"); list = kind; }
                sb.Append($"<li>{Inline(line[item.Length..])}</li>");
            }
            else
            {
                if (list != null) Close();
                // Consecutive text lines form one paragraph separated by <br>; a text line after a
                // list item closes the list.
                sb.Append(paragraph ? "<br>" : "<p>").Append(Inline(line));
                paragraph = true;
            }
        }
        Close();
        return sb.ToString();
    }
}
