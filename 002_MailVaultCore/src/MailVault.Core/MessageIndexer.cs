/*
 * Turns a parsed MIME message into a flat IndexedMessage of searchable text: addresses, subject,
 * priority, body and text pulled out of attachments. Index walks the attachments first, sending
 * each through ExtractAttachmentText. That method picks a PDF, Office/ODF zip, HTML or plain-text
 * extractor by MIME type or file extension, and calls back into Index for embedded messages. The
 * body prefers the plain-text part and falls back to HtmlToText on the HTML part.
 * NormalizeMessageId and ComputeHeaderHash supply parts of a deduplication key, and the character
 * and byte caps bound how much text one message can contribute.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using UglyToad.PdfPig;

namespace MailVault.Core;

/// <summary>
/// Flat, search-ready view of one message; address fields are comma-joined strings, and Priority
/// uses 1 for high, 3 for normal and 5 for low.
/// </summary>
public sealed class IndexedMessage
{
    public string? MessageId { get; init; }
    public DateTime DateUtc { get; init; }
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public string Cc { get; init; } = "";
    public string Bcc { get; init; } = "";
    public string Subject { get; init; } = "";
    public bool HasAttachments { get; init; }
    public int Priority { get; init; } = 3;
    public string Body { get; init; } = "";
    public string AttachmentNames { get; init; } = "";
    public string AttachmentContent { get; init; } = "";
}

public static partial class MessageIndexer
{
    /// <summary>
    /// Caps on the body text in characters, on the combined attachment text in characters, and on
    /// the decoded size of a single attachment above which no extraction is tried.
    /// </summary>
    private const int MaxBodyChars = 2_000_000;
    private const int MaxAttachmentChars = 1_000_000;
    private const int MaxAttachmentBytesForExtraction = 30 * 1024 * 1024;

    /// <summary>
    /// Registering the code-pages provider lets Encoding.GetEncoding in DecodeText resolve legacy
    /// charsets such as windows-1252 instead of throwing and falling back to UTF-8.
    /// </summary>
    static MessageIndexer()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static IndexedMessage Index(MimeMessage msg)
    {
        var attNames = new List<string>();
        var attText = new StringBuilder();
        // Names are collected for every attachment, but text extraction stops once the gathered
        // text reaches MaxAttachmentChars, and each new piece is cut to the room left: with
        // 999,990 characters already stored, a 50-character text adds only 10.
        foreach (var a in msg.Attachments)
        {
            var name = a is MimePart mp ? mp.FileName : (a as MessagePart)?.Message?.Subject;
            if (!string.IsNullOrWhiteSpace(name)) attNames.Add(name);
            if (attText.Length < MaxAttachmentChars)
            {
                // A failure in one attachment, such as a corrupt PDF or zip, is swallowed so the
                // rest of the message still gets indexed.
                try
                {
                    var t = ExtractAttachmentText(a);
                    if (!string.IsNullOrWhiteSpace(t))
                        attText.AppendLine(Truncate(t, MaxAttachmentChars - attText.Length));
                }
                catch { /* unreadable attachment - skip it */ }
            }
        }

        // Plain text wins; the HTML part is converted only when the text part is missing or blank.
        var body = msg.TextBody;
        if (string.IsNullOrWhiteSpace(body))
        {
            var html = msg.HtmlBody;
            if (html != null) body = HtmlToText(html);
        }

        // A Date equal to MinValue falls back to the time of indexing. Priority reads the Priority
        // header first and consults Importance only when Priority is neither Urgent nor NonUrgent,
        // so a Normal priority with Low importance gives 5.
        return new IndexedMessage
        {
            MessageId = NormalizeMessageId(msg.MessageId),
            DateUtc = msg.Date == DateTimeOffset.MinValue ? DateTime.UtcNow : msg.Date.UtcDateTime,
            From = FormatAddresses(msg.From),
            To = FormatAddresses(msg.To),
            Cc = FormatAddresses(msg.Cc),
            Bcc = FormatAddresses(msg.Bcc),
            Subject = msg.Subject ?? "",
            Priority = msg.Priority switch
            {
                MessagePriority.Urgent => 1,
                MessagePriority.NonUrgent => 5,
                _ => msg.Importance switch
                {
                    MessageImportance.High => 1,
                    MessageImportance.Low => 5,
                    _ => 3,
                },
            },
            HasAttachments = attNames.Count > 0 || msg.Attachments.Any(),
            Body = Truncate(body ?? "", MaxBodyChars),
            AttachmentNames = string.Join(" ", attNames),
            AttachmentContent = attText.ToString(),
        };
    }

    public static string FormatAddresses(InternetAddressList list) =>
        string.Join(", ", list.Mailboxes.Select(m =>
            string.IsNullOrWhiteSpace(m.Name) ? m.Address : $"{m.Name} <{m.Address}>"));

    /// <summary>Normalizes the Message-ID for the deduplication key: without angle brackets, lower case.</summary>
    private static string? NormalizeMessageId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        return id.Trim().Trim('<', '>').ToLowerInvariant();
    }

    /// <summary>
    /// Stable fingerprint of the headers. Included in the deduplication key so that copies of a message
    /// without a Message-ID but with different content are NOT merged, while one message sent to
    /// different mailboxes does not produce "variants" either.
    /// </summary>
    public static string ComputeHeaderHash(HeaderList headers, long size)
    {
        static string H(HeaderList h, HeaderId id) =>
            Regex.Replace(h[id] ?? "", @"\s+", " ").Trim();

        // Each header is whitespace-collapsed and trimmed so that refolded copies hash the same;
        // only the Message-ID is lower-cased, and its angle brackets are kept, unlike in
        // NormalizeMessageId.
        var mid = H(headers, HeaderId.MessageId);
        var sb = new StringBuilder()
            .Append("mid:").Append(mid.ToLowerInvariant()).Append('\n')
            .Append("date:").Append(H(headers, HeaderId.Date)).Append('\n')
            .Append("from:").Append(H(headers, HeaderId.From)).Append('\n')
            .Append("to:").Append(H(headers, HeaderId.To)).Append('\n')
            .Append("cc:").Append(H(headers, HeaderId.Cc)).Append('\n')
            .Append("subject:").Append(H(headers, HeaderId.Subject)).Append('\n');
        // When there is a Message-ID it is enough; without one we add the size so that
        // different messages with empty fields (e.g. bounces) are not treated as identical.
        if (mid.Length == 0) sb.Append("size:").Append(size);
        // With no Message-ID and a size of 1234, the hashed text ends in "size:1234", so two
        // bounces with identical empty headers but different sizes get different lowercase hex
        // digests.
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// Order matters: script, style and head blocks go first so their contents are not left behind
    /// as text, and block tags become newlines before all other tags become spaces. Entities are
    /// decoded only after stripping, so a decoded '&lt;' is not taken for a tag. SpaceRegex leaves
    /// '\n' alone, and runs of blank lines then collapse to one newline.
    /// </summary>
    public static string HtmlToText(string html)
    {
        var t = ScriptStyleRegex().Replace(html, " ");
        t = BlockTagRegex().Replace(t, "\n");
        t = TagRegex().Replace(t, " ");
        t = WebUtility.HtmlDecode(t);
        t = SpaceRegex().Replace(t, " ");
        t = MultiNewlineRegex().Replace(t, "\n");
        return t.Trim();
    }

    private static string? ExtractAttachmentText(MimeEntity entity)
    {
        // Embedded message - index its headers and text
        if (entity is MessagePart mp && mp.Message is { } inner)
        {
            var indexed = Index(inner);
            return indexed.Subject + "\n" + indexed.From + "\n" + indexed.Body + "\n" + indexed.AttachmentContent;
        }
        if (entity is not MimePart part || part.Content == null) return null;

        // Decoding the transfer encoding into memory gives the real byte size, and empty or
        // over-cap parts are never parsed.
        using var ms = new MemoryStream();
        part.Content.DecodeTo(ms);
        if (ms.Length == 0 || ms.Length > MaxAttachmentBytesForExtraction) return null;
        var bytes = ms.ToArray();

        var fileName = part.FileName ?? "";
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        var mime = part.ContentType.MimeType.ToLowerInvariant();

        // PDF is chosen by MIME type or extension, the zip-based office formats only by extension,
        // and HTML is tested before the general text/ rule; anything unmatched returns null and
        // adds no text.
        if (mime == "application/pdf" || ext == ".pdf")
            return ExtractPdf(bytes);
        if (ext is ".docx" or ".xlsx" or ".pptx" or ".odt" or ".ods" or ".odp")
            return ExtractOfficeXml(bytes);
        if (mime == "text/html" || ext is ".html" or ".htm")
            return HtmlToText(DecodeText(part, bytes));
        if (mime.StartsWith("text/") || ext is ".txt" or ".csv" or ".log"
            or ".xml" or ".ics" or ".vcf" or ".md" or ".json")
            return DecodeText(part, bytes);
        return null;
    }

    private static string DecodeText(MimePart part, byte[] bytes)
    {
        var charset = part.ContentType.Charset;
        Encoding enc;
        // A missing charset means UTF-8, and a name that GetEncoding rejects also falls back to
        // UTF-8.
        try { enc = charset != null ? Encoding.GetEncoding(charset) : Encoding.UTF8; }
        catch { enc = Encoding.UTF8; }
        return enc.GetString(bytes);
    }

    private static string ExtractPdf(byte[] bytes)
    {
        var sb = new StringBuilder();
        using var doc = PdfDocument.Open(bytes);
        foreach (var page in doc.GetPages())
        {
            sb.AppendLine(page.Text);
            // The check runs only after a whole page, so the result can pass the cap by one page;
            // Index truncates it afterwards.
            if (sb.Length > MaxAttachmentChars) break;
        }
        return sb.ToString();
    }

    private static string ExtractOfficeXml(byte[] bytes)
    {
        using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        var sb = new StringBuilder();
        foreach (var e in zip.Entries)
        {
            var n = e.FullName;
            // Only entries that hold visible text are read: the Word document body, ODF
            // content.xml, Excel shared strings and PowerPoint slide files. Entries over 20 MB
            // uncompressed are skipped.
            var isText = n == "word/document.xml" || n == "content.xml"
                || n == "xl/sharedStrings.xml" || (n.StartsWith("ppt/slides/slide") && n.EndsWith(".xml"));
            if (!isText || e.Length > 20 * 1024 * 1024) continue;
            using var sr = new StreamReader(e.Open(), Encoding.UTF8);
            var xml = sr.ReadToEnd();
            // Closing paragraph and shared-string tags become newlines before the remaining tags
            // are replaced, so paragraphs and cells stay apart in the output.
            xml = Regex.Replace(xml, @"</(w:p|a:p|text:p|si)>", "\n");
            sb.AppendLine(WebUtility.HtmlDecode(TagRegex().Replace(xml, " ")));
            if (sb.Length > MaxAttachmentChars) break;
        }
        return SpaceRegex().Replace(sb.ToString(), " ");
    }

    /// <summary>
    /// Math.Max turns a negative limit into an empty result instead of a range exception.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length > max ? s[..Math.Max(0, max)] : s;

    [GeneratedRegex(@"<(script|style|head)[^>]*>.*?</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex ScriptStyleRegex();
    [GeneratedRegex(@"<(br|/p|/div|/tr|/li|/h[1-6])[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex BlockTagRegex();
    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex TagRegex();
    [GeneratedRegex(@"[ \t\r\f\v\u00A0]+")]
    private static partial Regex SpaceRegex();
    [GeneratedRegex(@"\n\s*\n+")]
    private static partial Regex MultiNewlineRegex();
}
