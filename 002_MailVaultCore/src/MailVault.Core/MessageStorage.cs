using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using MimeKit;
using MailVault.Core.Localization;
using ZstdSharp;

namespace MailVault.Core;

/// <summary>Splits RFC822 messages into a skeleton and decoded base64 parts and rebuilds them byte-exactly.</summary>
/// <remarks>
/// Uses MIME structure and transfer-encoding to locate base64 leaves; no dictionaries are needed for the split.
/// Each leaf is only replaced when its original base64 textual layout (line length, EOL style, trailing EOLs) can be recreated byte-exactly; otherwise it stays verbatim.
/// Large non-text parts are stored by SHA-256 hash so identical attachments across messages dedupe.
/// </remarks>
internal static class MessageStorage
{
    public const int FormatLegacy = 1, FormatBrotliSkeleton = 2, FormatZstdSkeleton = 3;
    /// <summary>
    /// Codec ids returned by PackPart and read back by UnpackPart. Changing a value breaks reading
    /// parts packed under the old one.
    /// </summary>
    public const int PartRaw = 0, PartBrotli = 1, PartZstd = 2;

    /// <summary>
    /// Each skeleton segment starts with one of these tag bytes and Assemble dispatches on it, so
    /// the values must stay distinct and unchanged.
    /// </summary>
    private const byte SegLiteral = 0, PartRef = 1, PartInline = 2;

    /// <summary>
    /// Leaves whose encoded body spans under 256 bytes are not considered. Decoded parts under 8 KB
    /// are inlined instead of stored by hash.
    /// </summary>
    private const int MinPartBytes = 256, MinExternalBytes = 8 * 1024;

    /// <summary>
    /// Static and writable: a change affects every later compression. Decompression does not depend
    /// on these levels.
    /// </summary>
    public static int SkeletonLevel = 9, PartLevel = 9;

    /// <summary>part = (hash, decoded bytes); skeleton = other segments + regeneration markers.</summary>
    public sealed record Part(byte[] Hash, byte[] Decoded);
    public sealed record Encoded(byte[] Skeleton, IReadOnlyList<Part> Parts);

    /// <summary>
    /// LineLength is the length of every line but the last. Crlf picks "\r\n" over "\n".
    /// TrailingEols counts the line ends after the last line.
    /// </summary>
    private readonly record struct Base64Layout(int LineLength, bool Crlf, int TrailingEols);

    /// <summary>
    /// The skeleton is a run of segments: literal (tag, 7-bit length, bytes), inline (tag, 7-bit
    /// length, decoded bytes, layout) and ref (tag, 32-byte hash, layout). Parts can hold the same
    /// hash twice when one message repeats an attachment.
    /// </summary>
    public static Encoded Encode(byte[] raw)
    {
        var parts = new List<Part>();
        using var ms = new MemoryStream(raw.Length / 2);
        var w = new BinaryWriter(ms);
        int segStart = 0;
        // Locate base64 leaves via the MIME structure.
        foreach (var (start, end, text) in FindBase64Leaves(raw))
        {
            // segStart is not moved here, so a leaf that cannot be rebuilt exactly ends up inside
            // the next literal.
            if (!TryCanonicalBase64(raw.AsSpan(start, end - start), out var decoded, out var layout)) continue;
            WriteLiteral(w, raw, segStart, start - segStart);
            // Text parts and small parts stay inline in the skeleton instead of being stored as shared parts.
            if (text || decoded.Length < MinExternalBytes) { w.Write(PartInline); w.Write7BitEncodedInt(decoded.Length); w.Write(decoded); }
            else { var hash = SHA256.HashData(decoded); w.Write(PartRef); w.Write(hash); parts.Add(new Part(hash, decoded)); }
            // The layout follows the payload for both inline and ref, in the order Assemble reads
            // it back.
            w.Write7BitEncodedInt(layout.LineLength); w.Write(layout.Crlf); w.Write7BitEncodedInt(layout.TrailingEols);
            segStart = end;
        }
        // An empty message writes nothing here and gives an empty skeleton.
        WriteLiteral(w, raw, segStart, raw.Length - segStart);
        w.Flush();
        return new Encoded(ms.ToArray(), parts);
    }

    /// <summary>Rebuild original RFC822 bytes from skeleton + parts.</summary>
    public static byte[] Assemble(byte[] skeleton, Func<byte[], byte[]> loadPart)
    {
        // loadPart must return the decoded bytes stored under a ref segment's hash.
        var r = new BinaryReader(new MemoryStream(skeleton));
        using var ms = new MemoryStream(skeleton.Length * 2);
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            var seg = r.ReadByte();
            if (seg == SegLiteral)
            {
                var n = r.Read7BitEncodedInt();
                // Literal bytes are copied straight from the skeleton array, so the stream
                // position has to be advanced by hand.
                ms.Write(skeleton, (int)r.BaseStream.Position, n);
                r.BaseStream.Position += n;
            }
            else if (seg == PartRef)
            {
                // 32 bytes is the SHA-256 size written by Encode.
                var hash = r.ReadBytes(32);
                var layout = new Base64Layout(r.Read7BitEncodedInt(), r.ReadBoolean(), r.Read7BitEncodedInt());
                WriteBase64(ms, loadPart(hash), layout);
            }
            else if (seg == PartInline)
            {
                var n = r.Read7BitEncodedInt();
                var inline = r.ReadBytes(n);
                var layout = new Base64Layout(r.Read7BitEncodedInt(), r.ReadBoolean(), r.Read7BitEncodedInt());
                WriteBase64(ms, inline, layout);
            }
            else throw new InvalidDataException(CoreText.T("Storage_UnknownSegment"));
        }
        return ms.ToArray();
    }

    private static void WriteLiteral(BinaryWriter w, byte[] raw, int offset, int count)
    {
        // No zero-length literal is written, so adjacent leaves leave no empty segment between
        // them.
        if (count <= 0) return;
        w.Write(SegLiteral); w.Write7BitEncodedInt(count);
        w.Write(raw, offset, count);
    }

    /// <summary>Enumerate MIME leaf parts coded as base64: (beginning, end, whether it is text).</summary>
    private static List<(int Start, int End, bool Text)> FindBase64Leaves(byte[] raw)
    {
        var parts = new List<(int Start, int End, bool Text)>();
        try
        {
            var parser = new MimeParser(new MemoryStream(raw, writable: false), MimeFormat.Entity, persistent: false);
            parser.MimeEntityEnd += (_, e) =>
            {
                // Only MimePart leaves qualify, never multiparts. The span from the end of the
                // headers to the end of the entity must reach MinPartBytes.
                if (e.Entity is MimePart { ContentTransferEncoding: ContentEncoding.Base64 } &&
                    e.EndOffset - e.HeadersEndOffset >= MinPartBytes)
                {
                    // Text leaves that are attachments count as non-text, so they can become
                    // shared parts.
                    var isText = e.Entity.ContentType.IsMimeType("text", "*") && !e.Entity.IsAttachment;
                    parts.Add(((int)e.HeadersEndOffset, (int)e.EndOffset, isText));
                }
            };
            // When MimeKit cannot parse the message there are no leaves, and Encode stores the
            // whole message as one literal.
            parser.ParseEntity();
        }
        catch (FormatException) { return []; }
        // Tuples sort by start and then by end, so the earliest-starting leaf wins on overlap.
        parts.Sort();
        // MIME parts don't overlap within sub-spans, but when there's overlap keep the first only.
        var result = new List<(int, int, bool)>();
        int next = 0;
        foreach (var (s, e, t) in parts)
        {
            // Skips spans that overlap the last kept leaf, run past the buffer or are empty. next
            // is the end of the last kept leaf.
            if (s < next || e > raw.Length || e <= s) continue;
            result.Add((s, e, t)); next = e;
        }
        return result;
    }

    /// <summary>
    /// Decodes a base64 body and records the layout that rebuilds its original text;
    /// returns false unless the rebuilt bytes match the original exactly.
    /// </summary>
    private static bool TryCanonicalBase64(ReadOnlySpan<byte> s, out byte[] decoded, out Base64Layout layout)
    {
        decoded = [];
        layout = default;
        // A single CRLF anywhere selects CRLF. A body with mixed line ends then fails the exact
        // rebuild check at the end.
        bool crlf = s.IndexOf("\r\n"u8) >= 0;
        var eol = crlf ? "\r\n"u8 : "\n"u8;
        // strip trailing EOLs
        int end = s.Length, trailing = 0;
        // Example: "QUJD\r\n\r\n" gives end 4 and trailing 2.
        while (end >= eol.Length && s[(end - eol.Length)..end].SequenceEqual(eol)) { end -= eol.Length; trailing++; }
        var body = s[..end];
        if (body.Length == 0) return false;
        int ls = body.IndexOf(eol);
        // With only one line, the whole body is that line.
        int lineLength = ls < 0 ? body.Length : ls;
        // Multi-line bodies need a line length that is a multiple of 4, because WriteBase64 cuts
        // the re-encoded text at exactly that length.
        if (lineLength == 0 || (ls >= 0 && lineLength % 4 != 0)) return false; // MIME drafting usually 76 chars

        var clean = ArrayPool<byte>.Shared.Rent(body.Length);
        try
        {
            int n = 0;
            var rest = body;
            while (true)
            {
                int i = rest.IndexOf(eol);
                var line = i < 0 ? rest : rest[..i];
                if (i >= 0 && line.Length != lineLength) return false; // all lines except last must have equal length
                // The last line must be non-empty and no longer than the others.
                if (i < 0 && (line.Length == 0 || line.Length > lineLength)) return false;
                foreach (var c in line)
                    if (!(c is (>= (byte)'A' and <= (byte)'Z') or (>= (byte)'a' and <= (byte)'z') or
                          (>= (byte)'0' and <= (byte)'9') or (byte)'+' or (byte)'/' or (byte)'='))
                        return false;
                line.CopyTo(clean.AsSpan(n)); n += line.Length;
                if (i < 0) break;
                rest = rest[(i + eol.Length)..];
            }
            if (n % 4 != 0) return false;
            string text = System.Text.Encoding.ASCII.GetString(clean, 0, n);
            try { decoded = Convert.FromBase64String(text); } catch (FormatException) { return false; }
            // Example: "QR==" decodes to one byte but re-encodes as "QQ==", so such text stays
            // verbatim.
            if (Convert.ToBase64String(decoded) != text) return false; // non-canonical padding → fallback
        }
        finally { ArrayPool<byte>.Shared.Return(clean); }

        layout = new Base64Layout(lineLength, crlf, trailing);
        // Last proof: reconstruct original bytes once ourselves; we keep path only if byte-exact.
        using var check = new MemoryStream(s.Length);
        // This catches any layout the checks above let through but WriteBase64 would not
        // reproduce.
        WriteBase64(check, decoded, layout);
        // GetBuffer can be longer than the written data, so only the first s.Length bytes are
        // compared.
        return check.Length == s.Length &&
               check.GetBuffer().AsSpan(0, s.Length).SequenceEqual(s);
    }

    private static void WriteBase64(Stream output, byte[] decoded, Base64Layout layout)
    {
        // Line ends go only between lines plus the trailing count. Empty decoded data writes only
        // the trailing line ends.
        var text = System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(decoded));
        var eol = layout.Crlf ? "\r\n"u8 : "\n"u8;
        for (int i = 0; i < text.Length; i += layout.LineLength)
        {
            if (i > 0) output.Write(eol);
            output.Write(text, i, Math.Min(layout.LineLength, text.Length - i));
        }
        for (int i = 0; i < layout.TrailingEols; i++) output.Write(eol);
    }

    /// <summary>Format 3 skeleton: dictionary id followed by zstd data, optionally using a per-store dictionary.</summary>
    public static byte[] CompressSkeleton(byte[] skeleton, int dictId, byte[]? dict)
    {
        // The caller must pass the dictionary that matches dictId. DecompressSkeleton loads it
        // only when the id is non-zero.
        using var c = new ZstdSharp.Compressor(SkeletonLevel);
        if (dict != null) c.LoadDictionary(dict);
        var compressed = c.Wrap(skeleton);
        // The 7-bit encoded id of an int takes at most 5 bytes.
        using var ms = new MemoryStream(compressed.Length + 5);
        var w = new BinaryWriter(ms);
        w.Write7BitEncodedInt(dictId);
        w.Write(compressed);
        return ms.ToArray();
    }

    public static byte[] DecompressSkeleton(byte[] stored, Func<int, byte[]?> getDict)
    {
        var r = new BinaryReader(new MemoryStream(stored));
        int dictId = r.Read7BitEncodedInt();
        int dataStart = (int)r.BaseStream.Position;
        using var d = new ZstdSharp.Decompressor();
        // getDict must return the same dictionary that was used to compress.
        if (dictId != 0) d.LoadDictionary(getDict(dictId)!);
        return d.Unwrap(stored.AsSpan(dataStart), int.MaxValue).ToArray();
    }

    /// <summary>Dict id used to compress a format 3 skeleton (0 = no dictionary).</summary>
    public static int SkeletonDictId(byte[] stored)
        => new BinaryReader(new MemoryStream(stored)).Read7BitEncodedInt();

    /// <summary>Trains a zstd dictionary from stored skeletons; null when there is too little sample data.</summary>
    public static byte[]? TrainDictionary(IReadOnlyList<byte[]> samples)
    {
        var total = samples.Sum(s => (long)s.Length);
        // Example: 1,048,576 bytes of samples give a 52,428-byte dictionary. The 114,688-byte cap
        // is reached at 2,293,760 bytes.
        int size = (int)Math.Min(112 * 1024, total / 20);   // ~5% of data, at most 112 KB
        // At least 50 samples and 163,840 bytes in total are needed for size to reach 8 KB.
        if (samples.Count < 50 || size < 8 * 1024) return null;
        // A failed training counts the same as too little data.
        try { return ZstdSharp.DictBuilder.TrainFromBuffer(samples, size).ToArray(); }
        catch (ZstdException) { return null; }
    }

    /// <summary>Packs a decoded part: incompressible data is stored raw, the rest with zstd.</summary>
    public static (byte[] Data, int Codec) PackPart(byte[] decoded)
    {
        // Probe with zstd-1 on the first 64 KB: if the sample is incompressible (PDF-like material), store raw.
        var sample = decoded.AsSpan(0, Math.Min(decoded.Length, 64 * 1024));
        using (var probe = new ZstdSharp.Compressor(1))
        {
            // Example: a 64 KB sample must shrink below 60,293 bytes, or the part is stored raw
            // without a full compression.
            if (probe.Wrap(sample).Length > sample.Length * 0.92) return (decoded, PartRaw);
        }
        using var compressor = new ZstdSharp.Compressor(PartLevel);
        var c = compressor.Wrap(decoded).ToArray();
        // The full result is kept only if it is under 95% of the original.
        return c.Length < decoded.Length * 0.95 ? (c, PartZstd) : (decoded, PartRaw);
    }

    /// <summary>
    /// PackPart never produces PartBrotli. It is only read here.
    /// </summary>
    public static byte[] UnpackPart(byte[] data, int codec) => codec switch
    {
        PartRaw => data,
        PartBrotli => Unbrotli(data),
        PartZstd => Unzstd(data),
        _ => throw new InvalidDataException(CoreText.T("Storage_UnknownCompression")),
    };

    private static byte[] Unzstd(byte[] data)
    {
        using var d = new ZstdSharp.Decompressor();
        return d.Unwrap(data, int.MaxValue).ToArray();
    }

    /// <summary>Decompresses brotli-compressed data.</summary>
    public static byte[] Unbrotli(byte[] data)
    {
        using var br = new BrotliStream(new MemoryStream(data), CompressionMode.Decompress);
        using var output = new MemoryStream(data.Length * 4);
        br.CopyTo(output);
        return output.ToArray();
    }
}
