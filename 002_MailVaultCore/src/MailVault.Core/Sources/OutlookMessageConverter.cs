using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using MimeKit.Cryptography;
using XstReader;
using XstReader.ElementProperties;

namespace MailVault.Core.Sources;

/// <summary>
/// Converts an Outlook message read from an .ost/PST (XstMessage) into
/// a MimeKit message, so that the normal import/sorting path applies as for
/// any other source. Pure function without DB or IO access, except
/// <see cref="ToMime"/> (builds a MimeMessage in memory).
/// </summary>
internal static partial class OutlookMessageConverter
{
    // Content and MIME headers describe the body; they are not taken over from the
    // transport headers, since the body is rebuilt.
    private static readonly HeaderId[] ContentHeaders =
    {
        HeaderId.ContentType, HeaderId.ContentTransferEncoding, HeaderId.ContentDisposition,
        HeaderId.ContentId, HeaderId.ContentDescription, HeaderId.ContentLanguage,
        HeaderId.ContentLocation, HeaderId.ContentMd5, HeaderId.MimeVersion
    };

    public static DateTimeOffset? DateOf(XstMessage m)
    {
        // Preference order: submitted, then received, then the item's Date. Null when all are
        // missing.
        var d = m.SubmittedTime ?? m.ReceivedTime ?? m.Date;
        if (d == null) return null;
        DateTime u = d.Value;
        // Local times are converted to UTC, unspecified ones are treated as UTC.
        if (u.Kind == DateTimeKind.Local) u = u.ToUniversalTime();
        else if (u.Kind == DateTimeKind.Unspecified) u = DateTime.SpecifyKind(u, DateTimeKind.Utc);
        // After the adjustment above the DateTime is UTC, so the offset is zero.
        return new DateTimeOffset(u);
    }

    /// <summary>
    /// The size property may be stored as int or long. Anything else gives 0.
    /// </summary>
    public static long SizeOf(XstMessage m) =>
        m.PropertyValue(PropertyCanonicalName.PidTagMessageSize) is int s ? s
            : m.PropertyValue(PropertyCanonicalName.PidTagMessageSize) is long l ? l : 0L;

    public static HeaderList BuildHeaders(XstMessage m)
    {
        if (m.PropertyValue(PropertyCanonicalName.PidTagTransportMessageHeaders) is string raw && !string.IsNullOrWhiteSpace(raw))
        {
            try
            {
                // TrimEnd and a blank line close the header block, so HeaderList.Load stops at the
                // end of the text.
                var parsed = HeaderList.Load(new MemoryStream(Encoding.UTF8.GetBytes(raw.TrimEnd() + "\r\n\r\n")));
                // Plausibility check: only use transport headers with From or Message-ID;
                // if the headers are garbled or incomplete, falling back to the headers
                // built from the Outlook properties is better.
                if (parsed[HeaderId.From] != null || parsed[HeaderId.MessageId] != null)
                {
                    // The body is rebuilt by ToMime, so content headers from transport would
                    // describe the wrong body.
                    foreach (var h in ContentHeaders) parsed.RemoveAll(h);
                    return parsed;
                }
            }
            catch (FormatException) { /* transport headers damaged → synthesize headers */ }
        }
        return Synthesize(m);
    }

    private static HeaderList Synthesize(XstMessage m)
    {
        // Start without headers: new MimeMessage() invents a Message-Id and Date that the item does not have.
        var mime = new MimeMessage(Enumerable.Empty<Header>());
        var from = Sender(m);
        if (from != null) mime.From.Add(from);
        AddRecipients(mime.To, m.Recipients.To, m.To);
        AddRecipients(mime.Cc, m.Recipients.Cc, m.Cc);
        AddRecipients(mime.Bcc, m.Recipients.Bcc, m.Bcc);
        mime.Subject = m.Subject ?? "";
        DateTimeOffset? when = DateOf(m);
        if (when != null) mime.Date = when.Value;
        // The brackets are stripped because MimeKit's MessageId takes the bare id.
        if (!string.IsNullOrWhiteSpace(m.InternetMessageId))
            mime.MessageId = m.InternetMessageId.Trim().Trim('<', '>');
        // Any value other than 0 or 2, including 1, maps to Normal.
        if (m.PropertyValue(PropertyCanonicalName.PidTagImportance) is int imp)
            mime.Importance = imp switch { 0 => MessageImportance.Low, 2 => MessageImportance.High, _ => MessageImportance.Normal };
        // Only synthesized headers carry this marker; transport headers never do.
        mime.Headers.Add("X-MailVault-Source", "Outlook");
        var result = new HeaderList();
        // The same filter as on transport headers, so neither path passes content headers on.
        foreach (var h in mime.Headers)
            if (!ContentHeaders.Contains(h.Id)) result.Add(h);
        return result;
    }

    // Sender resolution: the SMTP address fields first. With Exchange the e-mail address fields
    // often hold just a `/o=…/ou=…/cn=…` X.500 DN, which MimeKit rejects as an invalid
    // address; they are therefore only used when they carry an SMTP address.
    private static MailboxAddress Sender(XstMessage m)
    {
        // A property that is not a string counts as missing.
        string? Str(PropertyCanonicalName n) => m.PropertyValue(n) as string;

        // Name order: representing name, then sender name, then m.From.
        string? name = Str(PropertyCanonicalName.PidTagSentRepresentingName) ?? Str(PropertyCanonicalName.PidTagSenderName) ?? m.From;
        string? address = Str(PropertyCanonicalName.PidTagSentRepresentingSmtpAddress) ?? Str(PropertyCanonicalName.PidTagSenderSmtpAddress);
        // The SMTP address properties are tried first. The general address properties count only
        // when they look like SMTP.
        if (!IsSmtp(address))
        {
            string? representing = Str(PropertyCanonicalName.PidTagSentRepresentingEmailAddress), sender = Str(PropertyCanonicalName.PidTagSenderEmailAddress);
            address = IsSmtp(representing) ? representing : IsSmtp(sender) ? sender : null;
        }
        // Null only when there is neither a name nor an address. Synthesize then adds no From.
        if (name == null && address == null) return null;
        return Mailbox(name, address);
    }

    private static void AddRecipients(InternetAddressList list, IEnumerable<XstRecipient> recipients, string? fallbackDisplay)
    {
        foreach (var r in recipients)
        {
            // The recipient's SMTP property is tried first, then its address. Failing both,
            // Mailbox invents a placeholder.
            string? smtp = r.PropertyValue(PropertyCanonicalName.PidTagSmtpAddress) as string;
            if (!IsSmtp(smtp)) smtp = IsSmtp(r.Address) ? r.Address : null;
            list.Add(Mailbox(r.DisplayName, smtp));
        }
        // Fall back to the "*To" display name only when the PST's recipient index is empty
        // (e.g. very old exports) — still as a parseable substitute, not as a literal header.
        if (list.Count == 0 && !string.IsNullOrWhiteSpace(fallbackDisplay))
            foreach (var part in fallbackDisplay.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                list.Add(InternetAddress.TryParse(part, out var ia) && ia is MailboxAddress ma && IsSmtp(ma.Address) ? ia : Mailbox(part, null));
    }

    /// <summary>
    /// Needs '@' and no leading '/', which rules out X.500 DNs. It is not a full syntax check.
    /// </summary>
    private static bool IsSmtp(string? a) => !string.IsNullOrWhiteSpace(a) && a.Contains('@') && !a.StartsWith('/');

    // Stable placeholder address when nothing usable is available at all — consistent
    // for To/Cc/From, so that the same person maps to the same invented address in every field.
    private static MailboxAddress Mailbox(string? name, string? address)
    {
        string? label = string.IsNullOrWhiteSpace(name) ? null : name.Trim().Trim('\'', '"');
        if (IsSmtp(address)) return new MailboxAddress(label, address!.Trim());
        string slug = Regex.Replace((label ?? "unbekannt").ToLowerInvariant(), @"[^a-z0-9._-]+", ".").Trim('.');
        // The reserved .invalid domain keeps invented addresses from ever routing.
        return new MailboxAddress(label, (slug.Length == 0 ? "unbekannt" : slug) + "@outlook.invalid");
    }

    /// <summary>Builds the MIME message and then clears the entry's XstReader cache data.</summary>
    public static byte[] ToMime(XstMessage m, HeaderList headers)
    {
        var body = BuildBody(m, 0);
        // Cloned so the caller's HeaderList is not taken over by the new message.
        var mime = new MimeMessage(headers.Select(h => h.Clone()));
        mime.Body = body;
        using var ms = new MemoryStream();
        mime.WriteTo(FormatOptions.Default, ms);
        // Cleared only after the bytes exist. Not reached if building or writing throws.
        m.ClearContents();
        return ms.ToArray();
    }

    private static MimeEntity BuildBody(XstMessage m, int depth)
    {
        // A missing class becomes "" so the S/MIME test fails.
        string msgClass = m.PropertyValue(PropertyCanonicalName.PidTagMessageClass) as string ?? "";
        List<XstAttachment> atts = SafeAttachments(m);

        // S/MIME message: the content is the only attachment. For multipart/signed
        // that is the complete MIME structure, otherwise a pkcs7-mime container.
        if (msgClass.StartsWith("IPM.Note.SMIME", StringComparison.OrdinalIgnoreCase) &&
            atts.Count == 1 && atts[0].IsFile)
        {
            byte[] p7 = Content(atts[0]);
            if (msgClass.Contains("MultipartSigned", StringComparison.OrdinalIgnoreCase))
            {
                // A signed attachment that will not parse falls through to the pkcs7-mime wrapper.
                try { return MimeEntity.Load(new MemoryStream(p7)); }
                catch (FormatException) { /* garbled signature → store as a pkcs7-mime stopgap */ }
            }
            return new ApplicationPkcs7Mime(SecureMimeType.EnvelopedData, new MemoryStream(p7));
        }

        var builder = new BodyBuilder();
        XstMessageBody? body = SafeBody(m);
        // With no body or an unknown format no text is set, but attachments are still added.
        switch (body?.Format)
        {
            case XstMessageBodyFormat.Html:
                builder.HtmlBody = body.Text ?? DecodeBytes(body.Bytes, m.Encoding);
                break;
            case XstMessageBodyFormat.Rtf:
                // RTF is decoded as Latin-1 regardless of m.Encoding, matching how RtfToText
                // decodes hex escapes.
                builder.TextBody = RtfToText(body.Text ?? DecodeBytes(body.Bytes, Encoding.Latin1));
                break;
            case XstMessageBodyFormat.PlainText:
                builder.TextBody = body.Text ?? DecodeBytes(body.Bytes, m.Encoding);
                break;
        }

        foreach (var att in atts)
        {
            try
            {
                if (att.IsEmail)
                {
                    XstMessage? sub = att.AttachedEmailMessage;
                    // Depth 0 is the top item, so at most five nested message levels are embedded.
                    // Deeper ones are dropped.
                    if (sub != null && depth < 5)
                    {
                        var subMime = new MimeMessage(BuildHeaders(sub).Select(h => h.Clone()));
                        subMime.Body = BuildBody(sub, depth + 1);
                        builder.Attachments.Add(new MessagePart { Message = subMime, ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) });
                    }
                }
                else if (att.IsFile)
                {
                    string name = att.LongFileName ?? att.FileName ?? att.DisplayName ?? "Anhang";
                    byte[] data = Content(att);
                    // The MIME tag property is used first, then a guess from the file name.
                    // Anything unparseable becomes application/octet-stream.
                    ContentType ct = ContentType.TryParse(
                        att.PropertyValue(PropertyCanonicalName.PidTagAttachMimeTag) as string ?? MimeTypes.GetMimeType(name),
                        out var parsed) ? parsed : new ContentType("application", "octet-stream");
                    // Inline only when the HTML body contains the content id as a substring.
                    // Otherwise it is a regular attachment.
                    bool inline = att.HasContentId && builder.HtmlBody != null &&
                                  builder.HtmlBody.Contains(att.ContentId!, StringComparison.OrdinalIgnoreCase);
                    MimeEntity entity = inline ? builder.LinkedResources.Add(name, data, ct) : builder.Attachments.Add(name, data, ct);
                    if (inline) entity.ContentId = att.ContentId;
                }
            }
            catch { /* a damaged attachment is skipped without aborting the others */ }
        }

        // If the builder yields nothing, an empty text/plain part keeps the message writable.
        return builder.ToMessageBody() ?? new TextPart("plain") { Text = "" };
    }

    private static List<XstAttachment> SafeAttachments(XstMessage m)
    {
        // XstReader errors on a damaged item give no attachments instead of failing the whole
        // message.
        try { return m.Attachments.ToList(); }
        catch { return new List<XstAttachment>(); }
    }

    private static XstMessageBody? SafeBody(XstMessage m)
    {
        // An unreadable body is treated as no body.
        try { return m.Body; }
        catch { return null; }
    }

    private static byte[] Content(XstAttachment a)
    {
        using var ms = new MemoryStream();
        a.SaveToStream(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// A null encoding means UTF-8, and null bytes give "".
    /// </summary>
    private static string DecodeBytes(byte[]? bytes, Encoding? enc) =>
        bytes == null ? "" : (enc ?? Encoding.UTF8).GetString(bytes);

    /// <summary>
    /// Minimal RTF-to-text converter: paragraphs, line breaks, tabs, hex and
    /// Unicode escapes are kept; font, color and style tables, pictures as well as
    /// headers and footers are left out. Not RTF → text unchanged.
    /// </summary>
    internal static string RtfToText(string rtf)
    {
        if (!rtf.StartsWith(@"{\rtf", StringComparison.Ordinal)) return rtf;
        var sb = new StringBuilder();
        // '{' pushes the current skip state and '}' restores it, so a skipped destination ends
        // with its group. An unmatched '}' clears skip.
        var skipStack = new Stack<bool>();
        bool skip = false;
        for (int i = 0; i < rtf.Length; i++)
        {
            char c = rtf[i];
            if (c == '{') { skipStack.Push(skip); continue; }
            if (c == '}') { skip = skipStack.Count > 0 && skipStack.Pop(); continue; }
            if (c == '\\')
            {
                // A lone backslash at the end stops the conversion.
                if (i + 1 >= rtf.Length) break;
                char n = rtf[i + 1];
                if (n is '\\' or '{' or '}') { if (!skip) sb.Append(n); i++; continue; }
                // Example: "\'e9" is byte 0xE9, which becomes "é" in Latin-1.
                if (n == '\'' && i + 3 < rtf.Length)
                {
                    if (!skip && byte.TryParse(rtf.AsSpan(i + 2, 2), System.Globalization.NumberStyles.HexNumber, null, out byte b))
                        sb.Append(Encoding.Latin1.GetString(new[] { b }));
                    i += 3; continue;
                }
                // "\*" marks an optional destination, and the rest of its group is skipped.
                if (n == '*') { skip = true; i++; continue; }

                // A control word is letters, then an optional signed number, then one delimiting
                // space that is consumed.
                int j = i + 1; while (j < rtf.Length && char.IsAsciiLetter(rtf[j])) j++;
                string word = rtf[(i + 1)..j];
                int k = j;
                if (k < rtf.Length && (rtf[k] == '-' || char.IsAsciiDigit(rtf[k])))
                {
                    k++; while (k < rtf.Length && char.IsAsciiDigit(rtf[k])) k++;
                }
                string arg = rtf[j..k];
                if (k < rtf.Length && rtf[k] == ' ') k++;
                // k - 1 because the for loop adds one.
                i = k - 1;
                switch (word)
                {
                    case "fonttbl": case "htmltag": case "colortbl": case "mhtmltag":
                    case "stylesheet": case "info": case "pict": case "header": case "footer":
                        skip = true; break;
                    case "par": case "line": case "row":
                        if (!skip) sb.Append('\n'); break;
                    case "cell": case "tab":
                        if (!skip) sb.Append('\t'); break;
                    case "u":
                        if (!skip && int.TryParse(arg, out int u))
                        {
                            sb.Append((char)(u < 0 ? u + 65536 : u));
                            if (i + 1 < rtf.Length && rtf[i + 1] == '?') i++; // skip the replacement character marker
                            else if (i + 4 < rtf.Length && rtf[i + 1] == '\\' && rtf[i + 2] == '\'') i += 4; // replacement character as a hex escape
                        }
                        break;
                }
            }
            else if (!skip && c is not '\r' and not '\n')
            {
                // CR and LF in the RTF source are layout only. Breaks come from \par, \line and
                // \row.
                sb.Append(c);
            }
        }
        // Runs of three or more newlines collapse to one blank line.
        return MultiNewline().Replace(sb.ToString(), "\n\n").Trim();
    }

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex MultiNewline();
}
