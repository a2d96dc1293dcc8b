using MailVault.Core;
using MailVault.Core.Localization;

namespace MailVault.Tests.Core;

public class ArchiveTests
{
    [Fact]
    public void Texts_come_from_the_resource()
    {
        Assert.Equal("Done.", CoreText.T("Import_Done"));
    }

    [Fact]
    public void Create_and_store()
    {
        using var dir = new TempDir();
        using var a = MailArchive.Open(dir.Path);
        var f = a.EnsureFolderPath(["Inbox"]);
        var raw = "From: a@example.com\r\nTo: b@example.com\r\nSubject: Hi\r\nMessage-ID: <1@x>\r\nDate: Mon, 1 Jan 2024 10:00:00 +0000\r\n\r\nHello\r\n"u8.ToArray();
        Assert.NotNull(a.StoreMessage(f, raw));
        Assert.Equal(raw, a.GetRawMessage(a.GetMessages(f).Single().Id));
    }
}
