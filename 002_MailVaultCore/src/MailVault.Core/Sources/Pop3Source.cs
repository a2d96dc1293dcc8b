/*
 * Reads a POP3 mailbox as an IMailSource. ConnectAsync must run first, since it connects and
 * authenticates the shared client. EnumerateAsync then reads each message's headers by index and
 * yields a SourceMessage whose loader fetches the full message later on that same client. INBOX is
 * the only folder reported and the only one passed to the filter. DisposeAsync disconnects and
 * releases the client.
 */
using MailKit;
using MailKit.Net.Pop3;
using MimeKit;

namespace MailVault.Core.Sources;

/// <summary>
/// POP3 connector. POP3 has no folders or anchors – every message in the mailbox is enumerated by its sequential index.
/// The folder is always "INBOX".
/// </summary>
public sealed class Pop3Source : IMailSource
{
    private readonly ArchiveProfile _p;
    private readonly Pop3Client _client = new();

    public Pop3Source(ArchiveProfile profile) { _p = profile; }

    public string DisplayName => $"POP3 {_p.UserName}@{_p.Host}";

    public async Task ConnectAsync(CancellationToken ct)
    {
        // The certificate callback has to be set before ConnectAsync, because the TLS handshake
        // runs during connect.
        if (_p.AcceptInvalidCertificates)
            _client.ServerCertificateValidationCallback = (_, _, _, _) => true;

        // The defaults 995 and 110 go to ServerHelpers.Resolve as the SSL and plain ports, and it
        // returns the port and security option used for connect.
        var (port, sec) = ServerHelpers.Resolve(_p, sslPort: 995, plainPort: 110);
        await _client.ConnectAsync(_p.Host, port, sec, ct);
        await ServerHelpers.AuthenticateAsync(_client, _p, ct);
    }

    public Task<IReadOnlyList<IReadOnlyList<string>>> ListFoldersAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<IReadOnlyList<string>>>(new[] { new[] { "INBOX" } });

    public async IAsyncEnumerable<SourceMessage> EnumerateAsync(
        Func<IReadOnlyList<string>, bool> folderFilter,
        IProgress<ProgressInfo>? progress,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        string[] folder = new[] { "INBOX" };
        if (!folderFilter(folder)) yield break;

        // Count is read from the connected client; when it is zero the loop is skipped and no size
        // request is sent.
        int count = _client.Count;

        // Fetch the sizes before we start.
        IList<int> sizes = count > 0 ? await _client.GetMessageSizesAsync(ct) : new List<int>();

        for (int i = 0; i < count; i++)
        {
            HeaderList headers;
            using (var s = await _client.GetStreamAsync(i, headersOnly: true, ct))
            {
                headers = await HeaderList.LoadAsync(s, ct);
            }
            string? d = headers[HeaderId.Date];
            // capture i
            int index = i;
            // Size falls back to 0 when the size list is shorter than the index, and Date stays
            // null when the header is missing or does not parse.
            yield return new SourceMessage
            {
                FolderPath = folder,
                Headers = headers,
                Size = sizes.Count > i ? sizes[i] : 0,
                Date = d is not null && MimeKit.Utils.DateUtils.TryParse(d, out var p) ? p : null,
                LoadRawAsync = async t =>
                {
                    // The full message is fetched only when LoadRawAsync is called, using the
                    // shared client, so the connection must still be open at that point.
                    using var s = await _client.GetStreamAsync(index, headersOnly: false, t);
                    return await ServerHelpers.ToBytesAsync(s, t);
                },
            };
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Disconnect errors are swallowed so that Dispose still runs.
        try { if (_client.IsConnected) await _client.DisconnectAsync(quit: true); }
        catch { }
        _client.Dispose();
    }
}
