/*
 * Builds test messages in memory with MimeKit and returns their serialized bytes. It also produces
 * repeatable random byte arrays for use as content.
 */
using MimeKit;
using MimeKit.Utils;

namespace MailVault.Tests;

/// <summary>Raw bytes of a test message, built with MimeKit.</summary>
public static class TestMail
{
    public static byte[] Raw(string subject, string body = "Hello", string from = "Alice <alice@example.com>",
        string to = "bob@example.com", DateTimeOffset? date = null, string? id = null, params (string Name, byte[] Data)[] attachments)
    {
        var b = new BodyBuilder { TextBody = body };
        foreach (var (name, data) in attachments) b.Attachments.Add(name, data);
        // The fixed default date keeps stored dates predictable. Without an explicit id, each call
        // generates a fresh Message-Id, so two messages with the same subject still differ.
        var m = new MimeMessage
        {
            Subject = subject,
            Date = date ?? new DateTimeOffset(2024, 1, 1, 10, 0, 0, TimeSpan.Zero),
            MessageId = id ?? MimeUtils.GenerateMessageId(),
            Body = b.ToMessageBody(),
        };
        m.From.Add(InternetAddress.Parse(from));
        m.To.AddRange(InternetAddressList.Parse(to));
        using var ms = new MemoryStream();
        m.WriteTo(ms);
        return ms.ToArray();
    }

    /// <summary>Incompressible bytes, the same for the same seed.</summary>
    public static byte[] Bytes(int length, int seed = 1)
    {
        var data = new byte[length];
        // The same seed and length produce the same bytes, so a test can rebuild the expected
        // content.
        new Random(seed).NextBytes(data);
        return data;
    }
}
