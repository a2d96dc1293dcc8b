using System.Text;
using MailVault.Core.Localization;

namespace MailVault.Core;

/// <summary>Export of archived messages as raw .eml files, an .mbox file, or a PDF each.</summary>
public enum ExportFormat { Eml, Mbox, Pdf }

public static class Exporter
{
    /// <summary>
    /// Exports the given message ids. <paramref name="target"/> is a directory when
    /// <paramref name="keepStructure"/> is true (mbox: folder tree of .mbox files), otherwise the
    /// path of a single .mbox file. EML files carry their raw bytes untouched. PDF requires
    /// <paramref name="pdf"/> (messages are rendered from the archive, not from raw bytes).
    /// </summary>
    public static async Task<int> ExportAsync(
        MailArchive archive, IReadOnlyList<long> messageIds, string target,
        ExportFormat format, bool keepStructure, IProgress<ProgressInfo>? progress,
        CancellationToken ct, IMessagePdfWriter? pdf = null)
    {
        if (format == ExportFormat.Pdf && pdf is null)
            throw new ArgumentNullException(nameof(pdf));
        Directory.CreateDirectory(format == ExportFormat.Mbox && !keepStructure
            ? Path.GetDirectoryName(Path.GetFullPath(target))! // file export: parent dir
            : target);

        var mboxWriters = new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase);
        int exported = 0;
        try
        {
            for (int i = 0; i < messageIds.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var summary = archive.GetSummary(messageIds[i]);
                if (summary is null) continue;
                var raw = format == ExportFormat.Pdf ? Array.Empty<byte>() : archive.GetRawMessage(summary.Id);
                var folders = summary.FolderPath.Split('/').Select(p => SafeName(p)).ToArray();

                if (format is ExportFormat.Eml or ExportFormat.Pdf)
                {
                    // One file per message, in the folder tree.
                    var dir = keepStructure ? Path.Combine(new[] { target }.Concat(folders).ToArray()) : target;
                    Directory.CreateDirectory(dir);
                    var baseName = $"{summary.DateUtc.ToLocalTime():yyyy-MM-dd HHmm} {SafeName(summary.Subject, 80)}";
                    if (format == ExportFormat.Pdf)
                        await pdf!.WriteAsync(summary.Id, UniquePath(dir, baseName, ".pdf"), ct);
                    else
                        await File.WriteAllBytesAsync(UniquePath(dir, baseName, ".eml"), raw, ct);
                }
                else
                {
                    // mbox: one file per folder (with structure) or one merged file.
                    var filePath = keepStructure
                        ? Path.Combine(new[] { target }.Concat(folders.SkipLast(1)).Append(folders[^1] + ".mbox").ToArray())
                        : (target.EndsWith(".mbox", StringComparison.OrdinalIgnoreCase) ? target : target + ".mbox");
                    if (!mboxWriters.TryGetValue(filePath, out var stream))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
                        stream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                        mboxWriters[filePath] = stream;
                    }
                    await WriteMboxEntryAsync(stream, raw, summary.DateUtc, ct);
                }

                exported++;
                if (i % 20 == 0 || i == messageIds.Count - 1)
                    progress?.Report(new ProgressInfo(CoreText.F("Export_Progress", exported, messageIds.Count), i + 1, messageIds.Count));
            }
        }
        finally
        {
            foreach (var s in mboxWriters.Values) await s.DisposeAsync();
        }
        return exported;
    }

    /// <summary>mboxrd: "From " separator line + message with ">From " lines quoted. Messages always end with a blank line.</summary>
    public static async Task WriteMboxEntryAsync(Stream s, byte[] raw, DateTime dateUtc, CancellationToken ct)
    {
        var sep = Encoding.ASCII.GetBytes("From MAILER-DAEMON " + dateUtc.ToString("ddd MMM dd HH:mm:ss yyyy", System.Globalization.CultureInfo.InvariantCulture) + "\n");
        await s.WriteAsync(sep, ct);

        // Quote lines starting with ">*From " (mboxrd); line endings stay as found.
        using var ms = new MemoryStream(raw.Length + 256);
        int p = 0;
        while (p < raw.Length)
        {
            int nl = Array.IndexOf(raw, (byte)'\n', p);
            int end = nl < 0 ? raw.Length : nl + 1;
            // Count leading '>' (line may start with any number).
            int q = p;
            while (q < end && raw[q] == '>') q++;
            bool quote = end - q >= 5 && raw[q] == 'F' && raw[q + 1] == 'r' && raw[q + 2] == 'o' && raw[q + 3] == 'm' && raw[q + 4] == ' ';
            if (quote) ms.WriteByte((byte)'>');
            ms.Write(raw, p, end - p);
            p = end;
        }
        if (raw.Length == 0 || raw[^1] != (byte)'\n') ms.WriteByte((byte)'\n');
        ms.WriteByte((byte)'\n'); // blank line as separator
        ms.Position = 0;
        await ms.CopyToAsync(s, ct);
    }

    public static string SafeName(string name) => SafeName(name, 120);

    public static string SafeName(string name, int max)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
            sb.Append(invalid.Contains(c) || char.IsControl(c) ? '_' : c);
        var s = sb.ToString().Trim().TrimEnd('.');
        if (s.Length == 0) s = CoreText.T("Export_NoSubject");
        return s.Length <= max ? s : s[..max].TrimEnd();
    }

    private static string UniquePath(string dir, string baseName, string ext)
    {
        var path = Path.Combine(dir, baseName + ext);
        int n = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(dir, $"{baseName} ({n}){ext}");
            n++;
        }
        return path;
    }
}
