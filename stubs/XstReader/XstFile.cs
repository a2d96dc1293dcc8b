// Stand-in for XstReader (reader of Outlook .pst/.ost files), written from MailVault's two callers
// (OutlookPstSource, OutlookMessageConverter) only. It reads a small plain JSON file in place of a
// real .pst: the root folder object with "name", "folders" and "messages" (format: README).
using System.Text;
using System.Text.Json;
using XstReader.ElementProperties;

namespace XstReader;

/// <summary>An opened data file; the folder tree is read on the first access to RootFolder.</summary>
public class XstFile : IDisposable
{
    private readonly FileStream _ReadStream;
    private XstFolder? _root;

    public XstFile(string fileName) =>
        _ReadStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);

    public XstFolder RootFolder => _root ??= new XstFolder(JsonDocument.Parse(_ReadStream).RootElement);

    public void Dispose() => _ReadStream.Dispose();
}

/// <summary>A folder, message, recipient or attachment: one JSON object, MAPI properties under "properties".</summary>
public abstract class XstElement
{
    private protected readonly JsonElement Json;

    private protected XstElement(JsonElement json) => Json = json;

    public object? PropertyValue(PropertyCanonicalName name)
    {
        if (!Json.TryGetProperty("properties", out var props) || props.ValueKind != JsonValueKind.Object) return null;
        foreach (var p in props.EnumerateObject())
            if (Enum.TryParse<PropertyCanonicalName>(p.Name, out var n) && n == name)
                return p.Value.ValueKind switch
                {
                    JsonValueKind.String => p.Value.GetString(),
                    JsonValueKind.Number => p.Value.TryGetInt32(out var i) ? (object)i : p.Value.GetInt64(),
                    JsonValueKind.True or JsonValueKind.False => p.Value.GetBoolean(),
                    _ => null,
                };
        return null;
    }

    private protected string? Str(string key) =>
        Json.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private protected IEnumerable<JsonElement> Items(string key) =>
        Json.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : [];
}

public class XstFolder : XstElement
{
    private List<XstFolder>? _folders;
    private List<XstMessage>? _messages;

    internal XstFolder(JsonElement json) : base(json) { }

    public string? DisplayName => Str("name");
    public IEnumerable<XstFolder> Folders => _folders ??= Items("folders").Select(f => new XstFolder(f)).ToList();
    public IEnumerable<XstMessage> Messages => _messages ??= Items("messages").Select(m => new XstMessage(m)).ToList();
    public int ContentCount => Items("messages").Count();

    /// <summary>Drops the loaded messages; they are read again on the next access.</summary>
    public void ClearContents() => _messages = null;
}

public class XstMessage : XstElement
{
    private XstMessageBody? _body;
    private List<XstAttachment>? _attachments;

    internal XstMessage(JsonElement json) : base(json) { }

    public string? Subject => Str("subject");
    public string? From => Str("from");
    public string? To => Str("to");
    public string? Cc => Str("cc");
    public string? Bcc => Str("bcc");
    public string? InternetMessageId => Str("messageId");
    public DateTime? SubmittedTime => Time("submitted");
    public DateTime? ReceivedTime => Time("received");
    public DateTime? Date => Time("date");
    public Encoding? Encoding => Str("encoding") is { } name ? Encoding.GetEncoding(name) : null;
    public XstRecipients Recipients => new(Items("recipients").Select(r => new XstRecipient(r)).ToList());
    public XstMessageBody? Body => _body ??= Json.TryGetProperty("body", out var b) ? new XstMessageBody(b) : null;
    public IEnumerable<XstAttachment> Attachments => _attachments ??= Items("attachments").Select(a => new XstAttachment(a)).ToList();

    public void ClearContents() => (_body, _attachments) = (null, null);

    private DateTime? Time(string key) => Json.TryGetProperty(key, out var v) && v.TryGetDateTime(out var d) ? d : null;
}

/// <summary>The recipients of a message by their "type" (To, Cc or Bcc; To when missing).</summary>
public class XstRecipients(List<XstRecipient> all)
{
    public IEnumerable<XstRecipient> To => all.Where(r => r.Type == "To");
    public IEnumerable<XstRecipient> Cc => all.Where(r => r.Type == "Cc");
    public IEnumerable<XstRecipient> Bcc => all.Where(r => r.Type == "Bcc");
}

public class XstRecipient : XstElement
{
    internal XstRecipient(JsonElement json) : base(json) { }

    public string? DisplayName => Str("name");
    public string? Address => Str("address");
    internal string Type => Str("type") ?? "To";
}

public enum XstMessageBodyFormat { PlainText, Html, Rtf }

/// <summary>The body as text ("text") or as bytes ("bytes", base64).</summary>
public class XstMessageBody
{
    internal XstMessageBody(JsonElement json)
    {
        Format = Enum.Parse<XstMessageBodyFormat>(json.GetProperty("format").GetString()!);
        Text = json.TryGetProperty("text", out var t) ? t.GetString() : null;
        Bytes = json.TryGetProperty("bytes", out var b) ? b.GetBytesFromBase64() : null;
    }

    public XstMessageBodyFormat Format { get; }
    public string? Text { get; }
    public byte[]? Bytes { get; }
}

/// <summary>A file ("data", base64) or an attached message ("message").</summary>
public class XstAttachment : XstElement
{
    internal XstAttachment(JsonElement json) : base(json) { }

    public string? FileName => Str("fileName");
    public string? LongFileName => Str("longFileName");
    public string? DisplayName => Str("displayName");
    public string? ContentId => Str("contentId");
    public bool HasContentId => !string.IsNullOrEmpty(ContentId);
    public bool IsFile => Json.TryGetProperty("data", out _);
    public bool IsEmail => Json.TryGetProperty("message", out _);
    public XstMessage? AttachedEmailMessage => Json.TryGetProperty("message", out var m) ? new XstMessage(m) : null;

    public void SaveToStream(Stream s) => s.Write(Json.GetProperty("data").GetBytesFromBase64());
}
