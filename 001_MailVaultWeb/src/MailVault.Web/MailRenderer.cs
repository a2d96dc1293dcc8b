/*
 * Prepares a MimeMessage for display in a web view. It lists, names and extracts attachments, and
 * gives plain text or a standalone HTML document for the body. GetAttachments and
 * DescribeAttachments both read msg.Attachments in the same order, so an AttachmentInfo.Index is a
 * position in the list GetAttachments returns. BuildHtml either cleans an HTML body or escapes the
 * text body, then puts a fixed header and style in front of it. BodyCsp builds a sandboxing
 * Content-Security-Policy string.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MailVault.Core;
using MailVault.Core.Localization;
using MimeKit;

namespace MailVault.Web;

internal static class MailRenderer
{
    internal sealed record AttachmentInfo(int Index, string Name, long Size, string ContentType);

    public static List<MimeEntity> GetAttachments(MimeMessage msg) => msg.Attachments.ToList();

    /// <summary>
    /// An embedded message is named after its subject, so "Invoice" gives "Invoice.eml". Any blank
    /// result falls back to the localized generic name.
    /// </summary>
    public static string AttachmentName(MimeEntity a)
    {
        var n = a switch
        {
            MimePart p => p.FileName,
            MessagePart mp => (string.IsNullOrWhiteSpace(mp.Message?.Subject)
                                  ? CoreText.T("Web_MessageFileName")
                                  : mp.Message!.Subject) + ".eml",
            _ => null
        };
        return !string.IsNullOrWhiteSpace(n) ? n! : CoreText.T("Web_AttachmentFileName");
    }

    public static IReadOnlyList<AttachmentInfo> DescribeAttachments(MimeMessage msg)
        => GetAttachments(msg)
            .Select((a, i) => new AttachmentInfo(i, AttachmentName(a), EstimateSize(a), a.ContentType.MimeType))
            .ToList();

    /// <summary>
    /// Base64 content is scaled by 3/4, so 4000 encoded bytes report 3000. Anything that is not a
    /// MimePart with content reports 0.
    /// </summary>
    private static long EstimateSize(MimeEntity a)
    {
        if (a is MimePart part && part.Content?.Stream is { } s)
            return part.ContentTransferEncoding == ContentEncoding.Base64 ? s.Length * 3 / 4 : s.Length;
        return 0;
    }

    /// <summary>
    /// An entity that is neither kind, or has no content, yields an empty array rather than null.
    /// </summary>
    public static byte[]? GetAttachmentContent(MimeEntity entity)
    {
        using var ms = new MemoryStream();
        if (entity is MimePart part && part.Content is { } content)
            content.DecodeTo(ms);
        else if (entity is MessagePart mp && mp.Message is { } msg)
            msg.WriteTo(ms);
        return ms.ToArray();
    }

    public static string PlainText(MimeMessage msg)
        => msg.TextBody ?? MessageIndexer.HtmlToText(msg.HtmlBody ?? "");

    /// <summary>
    /// With allowExternal, " https: http:" is appended to the image, style, font and media sources.
    /// default-src 'none' still blocks scripts and every other resource type.
    /// </summary>
    public static string BodyCsp(bool allowExternal)
    {
        var ext = allowExternal ? " https: http:" : "";
        return "sandbox allow-popups allow-popups-to-escape-sandbox; default-src 'none'; " +
               $"img-src data:{ext}; style-src 'unsafe-inline'{ext}; font-src data:{ext}; media-src data:{ext}; " +
               "form-action 'none'; frame-ancestors 'self'";
    }

    // Dangerous tags (including ones smuggled in from outside) removed, cid: references turned into
    // inline data URIs, and nothing else in the mail changed.
    private static readonly Regex DangerousTags = new(
        @"<(script|iframe|object|embed|frame|frameset|base|form|link)\b[^>]*>(.*?</\1\s*>)?|</?(script|iframe|object|embed|frame|frameset|form)\b[^>]*>|<meta[^>]+http-equiv[^>]*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    /// <summary>
    /// The capture stops at a quote, whitespace, ')' or '&gt;', so it ends where an attribute or a
    /// CSS url() ends.
    /// </summary>
    private static readonly Regex CidRef = new(@"cid:([^""'\s\)>]+)", RegexOptions.IgnoreCase);
    private static readonly Regex UrlRegex = new(@"(https?://(?:[^\s<>&""]|&amp;)+)"); // after HTML encoding: "&" stands as "&amp;"

    public static string BuildHtml(MimeMessage msg)
    {
        string bodyHtml;
        if (msg.HtmlBody is { } html)
        {
            // Iteratively, because "<scr<script>ript>" would survive a single pass.
            for (int i = 0; i < 8; i++)
            {
                var stripped = DangerousTags.Replace(html, "");
                // Replacing with "" can only shorten the text, so an unchanged length means
                // nothing matched. At most 8 passes run.
                if (stripped.Length == html.Length) break;
                html = stripped;
            }
            // Content-IDs are keyed without angle brackets and case-insensitively. Only image
            // parts count, and for duplicate IDs the first part wins.
            var cids = msg.BodyParts.OfType<MimePart>()
                            .Where(p => !string.IsNullOrEmpty(p.ContentId) && p.ContentType.MediaType.Equals("image", StringComparison.OrdinalIgnoreCase))
                            .GroupBy(p => p.ContentId.Trim('<', '>'), StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            html = CidRef.Replace(html, m =>
            {
                // The reference is URL-decoded first, so cid:logo%40x finds Content-ID <logo@x>.
                // Unknown references stay as they were.
                if (!cids.TryGetValue(WebUtility.UrlDecode(m.Groups[1].Value), out var part) || part.Content == null)
                    return m.Value;
                using var ms = new MemoryStream();
                part.Content.DecodeTo(ms);
                // Images over 5 MiB (5,242,880 bytes) after decoding keep their cid: reference.
                if (ms.Length > 5 * 1024 * 1024) return m.Value;
                // Only a plain image/subtype value goes into the data URI; anything else becomes
                // application/octet-stream.
                var mime = Regex.IsMatch(part.ContentType.MimeType, @"^image/[\w.+-]+$")
                    ? part.ContentType.MimeType : "application/octet-stream";
                // GetBuffer may be longer than the data written, so only ms.Length bytes are
                // encoded.
                return $"data:{mime};base64,{Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length)}";
            });
            bodyHtml = html;
        }
        else
        {
            // Encoding happens before linkifying, so the inserted anchors are the only markup.
            var esc = WebUtility.HtmlEncode(msg.TextBody ?? "");
            esc = UrlRegex.Replace(esc, m => $"<a href=\"{m.Value}\" rel=\"noopener noreferrer\">{m.Value}</a>");
            bodyHtml = $"<pre>{esc}</pre>";
        }
        // The base target makes links open in a new window, and no-referrer keeps the viewer's URL
        // from being sent on.
        return new StringBuilder()
          .Append("<!DOCTYPE html><meta charset=\"utf-8\"><meta name=\"referrer\" content=\"no-referrer\">")
          .Append("<base target=\"_blank\"><meta name=\"color-scheme\" content=\"light\"><style>")
          .Append(BaseStyle)
          .Append("</style>")
          .Append(bodyHtml)
          .ToString();
    }

    /// <summary>
    /// The background is forced to white in light mode whatever the user's colour scheme.
    /// </summary>
    private const string BaseStyle =
        "html{background:#fff;color-scheme:light}" +
        "body{background:#fff;font-family:'Segoe UI',system-ui,sans-serif;font-size:14px;" +
        "margin:14px;color:#1e2329;word-wrap:break-word;overflow-wrap:anywhere}" +
        "img{max-width:100%;height:auto}pre{white-space:pre-wrap;word-wrap:break-word;font-family:inherit;margin:0}";
}
