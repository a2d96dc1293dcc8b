/*
 * Builds a PDF of one archived message. WriteAsync loads the message and its folder path, then
 * Build runs on a worker thread and lays out the subject, header lines, attachment names, a rule
 * and the body through PageWriter. The resulting bytes are written to the path. PageWriter keeps
 * the current page and a y position falling from the top margin, and every drawn line passes
 * through EnsureRoom, which opens a new A4 page when the line would fall below the bottom margin.
 */
using MailVault.App.Localization;
using MailVault.Core;
using MimeKit;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace MailVault.App.Services;

/// <summary>
/// A message from the archive as a PDF (PdfPig's document builder): headers, the text, the names of
/// the attachments. One instance writes many messages; it keeps the font file it read.
/// </summary>
public sealed class PdfExport : IMessagePdfWriter, IDisposable
{
    /// <summary>
    /// Sizes are in PDF points. A line's height is its size times Leading, so a body line takes 10
    /// × 1.35 = 13.5 pt.
    /// </summary>
    private const double Margin = 50, TextSize = 10, TitleSize = 15, Leading = 1.35;
    private byte[]? _fontBytes;
    /// <summary>
    /// Kept apart from _fontBytes so that, when Arial is missing, later messages do not look for
    /// the file again.
    /// </summary>
    private bool _fontRead;

    public async Task WriteAsync(long messageId, string path, CancellationToken ct)
    {
        var msg = AppState.Archive.LoadMessage(messageId);
        var folder = AppState.Archive.GetSummary(messageId)?.FolderPath ?? "";
        var bytes = await Task.Run(() => Build(msg, folder), ct);
        await File.WriteAllBytesAsync(path, bytes, ct);
    }

    private byte[] Build(MimeMessage msg, string folder)
    {
        using var doc = new PdfDocumentBuilder();
        doc.DocumentInformation.Title = msg.Subject ?? "";
        var font = Font(doc);
        var writer = new PageWriter(doc, font);

        writer.Paragraph(string.IsNullOrWhiteSpace(msg.Subject) ? L.T("Common_NoSubject") : msg.Subject, TitleSize);
        writer.Gap();
        writer.Paragraph(L.F("Pdf_From", MessageIndexer.FormatAddresses(msg.From)), TextSize);
        writer.Paragraph(L.F("Pdf_To", MessageIndexer.FormatAddresses(msg.To)), TextSize);
        if (msg.Cc.Count > 0) writer.Paragraph(L.F("Pdf_Cc", MessageIndexer.FormatAddresses(msg.Cc)), TextSize);
        // MinValue stands for a message without a usable date; the date line is then left out.
        if (msg.Date != DateTimeOffset.MinValue) writer.Paragraph(L.F("Pdf_Date", msg.Date.LocalDateTime), TextSize);
        if (folder.Length > 0) writer.Paragraph(L.F("Pdf_Folder", folder), TextSize);
        // File parts are listed by file name and attached messages by subject plus ".eml"; blank
        // names are dropped.
        var attachments = msg.Attachments
            .Select(a => a is MimePart p ? p.FileName : (a as MessagePart)?.Message?.Subject + ".eml")
            .Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        if (attachments.Count > 0) writer.Paragraph(L.F("Pdf_Attachments", string.Join(", ", attachments)), TextSize);
        writer.Rule();

        // Prefers the plain-text body, otherwise converts the HTML body, otherwise uses empty
        // text.
        var body = msg.TextBody ?? MessageIndexer.HtmlToText(msg.HtmlBody ?? "");
        foreach (var line in body.Replace("\r\n", "\n").Split('\n'))
            writer.Paragraph(line.TrimEnd(), TextSize);
        return doc.Build();
    }

    /// <summary>Arial from Windows (Unicode text); Helvetica when it can't be had.</summary>
    private PdfDocumentBuilder.AddedFont Font(PdfDocumentBuilder doc)
    {
        if (!_fontRead)
        {
            _fontRead = true;
            var arial = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf");
            if (File.Exists(arial)) _fontBytes = File.ReadAllBytes(arial);
        }
        // The font is added to each new document, because an AddedFont belongs to the builder that
        // made it.
        return _fontBytes != null ? doc.AddTrueTypeFont(_fontBytes) : doc.AddStandard14Font(Standard14Font.Helvetica);
    }

    public void Dispose() => _fontBytes = null;

    /// <summary>Lays text out top-down over as many A4 pages as it needs, wrapping at word boundaries.</summary>
    private sealed class PageWriter(PdfDocumentBuilder doc, PdfDocumentBuilder.AddedFont font)
    {
        /// <summary>
        /// Null until the first EnsureRoom creates the first page.
        /// </summary>
        private PdfPageBuilder _page = null!;
        private double _y;
        /// <summary>
        /// Per character, whether the font can draw it; built up once per document.
        /// </summary>
        private readonly Dictionary<char, bool> _drawable = new();

        private double Width => _page.PageSize.Width - 2 * Margin;

        public void Paragraph(string text, double size)
        {
            text = Drawable(text);
            // Empty text still moves down one line, which keeps blank lines.
            if (text.Length == 0) { Line("", size); return; }
            var line = "";
            foreach (var word in text.Split(' '))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                // Greedy wrapping: words are added while the line fits Width, which is the A4
                // width minus 100 pt; otherwise the line is drawn and the word starts a new one.
                if (line.Length > 0 && Measure(candidate, size) > Width)
                {
                    Line(line, size);
                    candidate = word;
                }
                // a single word wider than the page is cut into pieces
                while (candidate.Length > 1 && Measure(candidate, size) > Width)
                {
                    var n = candidate.Length - 1;
                    while (n > 1 && Measure(candidate[..n], size) > Width) n--;
                    Line(candidate[..n], size);
                    candidate = candidate[n..];
                }
                line = candidate;
            }
            Line(line, size);
        }

        /// <summary>
        /// Half a body line: 10 × 1.35 / 2 = 6.75 pt.
        /// </summary>
        public void Gap() => _y -= TextSize * Leading / 2;

        public void Rule()
        {
            Gap();
            EnsureRoom(TextSize);
            _page.DrawLine(new PdfPoint(Margin, _y), new PdfPoint(Margin + Width, _y), 0.5);
            Gap();
            Gap();
        }

        private void Line(string text, double size)
        {
            // Room is checked before y moves down, so the first baseline on a page lies one line
            // height below the top margin, for example at 842 − 50 − 13.5 pt on A4.
            EnsureRoom(size * Leading);
            _y -= size * Leading;
            if (text.Length > 0) _page.AddText(text, size, new PdfPoint(Margin, _y), font);
        }

        private void EnsureRoom(double height)
        {
            if (_page != null && _y - height >= Margin) return;
            _page = doc.AddPage(PageSize.A4);
            _y = _page.PageSize.Height - Margin;
        }

        private double Measure(string text, double size)
        {
            // MeasureText needs a page, so measuring before anything is drawn already opens the
            // first page.
            EnsureRoom(0);
            var letters = _page.MeasureText(text, size, new PdfPoint(0, 0), font);
            // Width runs from the first glyph's start to the last glyph's end on the baseline;
            // empty text measures 0.
            return letters.Count == 0 ? 0 : letters[^1].EndBaseLine.X - letters[0].StartBaseLine.X;
        }

        /// <summary>Characters the font has no glyph for (emoji, other scripts) become '?'; tabs become spaces.</summary>
        private string Drawable(string text)
        {
            var chars = text.Replace('\t', ' ').ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                var c = chars[i];
                if (!_drawable.TryGetValue(c, out var ok))
                {
                    // Control characters are never drawn. Otherwise a character counts as drawable
                    // when measuring it does not throw, since any measured width is at least 0.
                    try { ok = char.IsControl(c) ? false : Measure(c.ToString(), TextSize) >= 0; }
                    catch (Exception) { ok = false; }
                    _drawable[c] = ok;
                }
                if (!ok) chars[i] = '?';
            }
            return new string(chars);
        }
    }
}
