/*
 * Minimal HTTP file server for the update tests. The constructor starts a loopback listener on a
 * free port and a background loop that answers one request per connection and then closes it.
 * Dispose stops the listener, and the loop then ends through the caught exception.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MailVault.Tests.Updates;

/// <summary>Test helper: serves the files of a folder over HTTP on 127.0.0.1 (port 0), 404 for the rest.</summary>
public sealed class FileServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly string _root;

    public FileServer(string root)
    {
        _root = root;
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>
    /// The real port is only known after Start, because port 0 asks the system for a free one.
    /// </summary>
    public string Url => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";

    private async Task ServeAsync()
    {
        try
        {
            while (true)
            {
                using var client = await _listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                // Takes the path from a request line such as "GET /p.zip HTTP/1.1", which gives
                // "p.zip". A connection that closes before sending a line gives an empty path,
                // which resolves to the root folder and therefore to 404.
                var path = (await reader.ReadLineAsync())?.Split(' ')[1].TrimStart('/') ?? "";
                // Header lines are read and dropped up to the blank line, so the reply is sent
                // only after the whole request.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                var file = Path.Combine(_root, Uri.UnescapeDataString(path));
                var body = File.Exists(file) ? await File.ReadAllBytesAsync(file) : [];
                var head = $"HTTP/1.1 {(File.Exists(file) ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(body).ToArray());
            }
        }
        catch (Exception e) when (e is ObjectDisposedException or SocketException) { }
    }

    public void Dispose() => _listener.Stop();
}
