using System.Runtime.CompilerServices;
using MimeKit;

namespace MailVault.Core.Sources;

/// <summary>One mbox file; its messages get <paramref name="folderPath"/> (none: the target folder itself).</summary>
public sealed class MboxSource(string path, IReadOnlyList<string> folderPath) : IMailSource
{
    /// <summary>
    /// An empty folder path puts the messages into the target folder itself.
    /// </summary>
    public MboxSource(string path) : this(path, []) { }

    public string DisplayName => path;

    public Task ConnectAsync(CancellationToken ct) =>
        File.Exists(path) ? Task.CompletedTask : throw new FileNotFoundException(null, path);

    public Task<IReadOnlyList<IReadOnlyList<string>>> ListFoldersAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<IReadOnlyList<string>>>([folderPath]);

    /// <summary>Reads the file message by message; a damaged file ends in MimeKit's FormatException.</summary>
    public async IAsyncEnumerable<SourceMessage> EnumerateAsync(
        Func<IReadOnlyList<string>, bool> folderFilter, IProgress<ProgressInfo>? progress,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // The file has a single folder, so a rejected filter reads nothing.
        if (!folderFilter(folderPath)) yield break;
        await using var stream = File.OpenRead(path);
        var parser = new MimeParser(stream, MimeFormat.Mbox);
        while (!parser.IsEndOfStream)
        {
            var msg = await parser.ParseMessageAsync(ct);
            // raw is the output of MimeKit's writer, not a slice of the file.
            using var ms = new MemoryStream();
            await msg.WriteToAsync(ms, ct);
            var raw = ms.ToArray();
            // MimeKit keeps the blank line before the end of the file in the last message (the others
            // lose theirs to the next "From " line): drop it, so that the last is stored as exactly.
            if (parser.IsEndOfStream)
                raw = raw.AsSpan().EndsWith("\r\n\r\n"u8) ? raw[..^2] : raw.AsSpan().EndsWith("\n\n"u8) ? raw[..^1] : raw;
            // MimeKit's MinValue means no usable Date and becomes null. LoadRawAsync hands back
            // the bytes already built.
            yield return new SourceMessage
            {
                FolderPath = folderPath,
                Headers = msg.Headers,
                Size = raw.Length,
                Date = msg.Date == DateTimeOffset.MinValue ? null : msg.Date,
                LoadRawAsync = _ => Task.FromResult(raw),
            };
        }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
