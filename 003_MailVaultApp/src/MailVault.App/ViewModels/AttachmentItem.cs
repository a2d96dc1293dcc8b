/*
 * Pairs an attachment's name and size with its MIME entity and extracts the attachment's bytes on
 * demand.
 */
using MailVault.App.Services;
using MimeKit;

namespace MailVault.App.ViewModels;

public sealed record AttachmentItem(string FileName, long Size, MimeEntity Entity)
{
    public string Display => $"{FileName} ({Ui.FormatSize(Size)})";

    public byte[] GetContent()
    {
        using var outStream = new MemoryStream();
        // Other entity kinds, or missing content, give an empty array.
        if (Entity is MimePart part)
            part.Content?.DecodeTo(outStream);
        else if (Entity is MessagePart msgPart)
            msgPart.Message?.WriteTo(outStream);
        return outStream.ToArray();
    }
}
