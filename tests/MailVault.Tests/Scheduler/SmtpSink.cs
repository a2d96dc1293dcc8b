using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeKit;

namespace MailVault.Tests.Scheduler;

/// <summary>Receives mail on 127.0.0.1: just enough SMTP (220, EHLO, MAIL, RCPT, DATA, QUIT) for MailKit's client.</summary>
internal sealed class SmtpSink : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which Port reads back.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public List<(List<string> To, MimeMessage Message)> Received { get; } = [];
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public SmtpSink()
    {
        _listener.Start();
        // The accept loop runs in the background until Stop makes the accept call throw.
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                using var client = await _listener.AcceptTcpClientAsync();
                // A client that drops the connection only ends its session; the loop goes on to
                // the next client.
                try { await ServeAsync(client.GetStream()); } catch (IOException) { }
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    private async Task ServeAsync(NetworkStream stream)
    {
        // Latin1 maps every byte to one char and back, so the message bytes come through
        // unchanged.
        var reader = new StreamReader(stream, Encoding.Latin1);
        var writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
        await writer.WriteLineAsync("220 sink ESMTP");
        var to = new List<string>();
        while (await reader.ReadLineAsync() is { } line)
        {
            var verb = line.Split(' ')[0].ToUpperInvariant();
            // Only the address between the angle brackets is kept.
            if (verb == "RCPT") to.Add(line[(line.IndexOf('<') + 1)..line.IndexOf('>')]);
            if (verb == "DATA")
            {
                await writer.WriteLineAsync("354 end with .");
                var data = new StringBuilder();
                while (await reader.ReadLineAsync() is { } l && l != ".")
                    data.Append(l.StartsWith('.') ? l[1..] : l).Append("\r\n");
                // The test thread reads Received while this loop adds to it.
                lock (Received) Received.Add((to, MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(data.ToString())))));
                // A fresh list, since the stored tuple keeps the old one.
                to = [];
            }
            await writer.WriteLineAsync(verb switch { "DATA" => "250 queued", "QUIT" => "221 bye", _ => "250 ok" });
            if (verb == "QUIT") return;
        }
    }

    /// <summary>A port on 127.0.0.1 where nobody listens.</summary>
    public static int ClosedPort()
    {
        // The port was bound and is released on dispose, so nothing listens on it afterwards.
        using var sink = new SmtpSink();
        return sink.Port;
    }

    public void Dispose() => _listener.Stop();
}
