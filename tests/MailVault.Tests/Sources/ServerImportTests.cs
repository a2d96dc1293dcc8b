/*
 * Imports from the shared IMAP and POP3 test servers into a fresh archive and compares the stored
 * "folder:subject" list. Each profile's TargetFolder is its type name, so the stored paths start
 * with "Imap/" or "Pop3/". The wrong-password case checks both the exception type and the
 * user-facing text.
 */
using MailKit.Security;
using MailVault.Core;
using MailVault.Core.Localization;

namespace MailVault.Tests.Sources;

[Collection("mail servers")]
public class ServerImportTests(MailServers servers)
{
    /// <summary>
    /// Both protocols share host, user and plain connection. Only the port and the target folder
    /// depend on the type, and the password can be overridden to force a sign-in failure.
    /// </summary>
    private ArchiveProfile Profile(ProfileType type, string password = MailServers.Password) => new()
    {
        Type = type, Host = "127.0.0.1", Port = type == ProfileType.Imap ? servers.ImapPort : servers.Pop3Port,
        Security = ConnectionSecurity.None, UserName = MailServers.User, Password = password, TargetFolder = type.ToString(),
    };

    [Fact]
    public async Task Imap_import_keeps_folder_paths_skips_special_folders_and_adds_nothing_twice()
    {
        using var dir = new TempDir();
        using var a = MailArchive.Open(dir.Path);
        await ImportJob.RunAsync(a, Profile(ProfileType.Imap), null, default);
        // Special folders on the server are absent from the result, while the nested path
        // Projects/2024 is kept below the target folder.
        Assert.Equal("Imap/INBOX:Mail 1 | Imap/INBOX:Mail 2 | Imap/Projects/2024:Mail 3", FileImportTests.Stored(a));

        // A second run over the same server archives nothing new and counts all three messages as
        // already archived.
        var again = await ImportJob.RunAsync(a, Profile(ProfileType.Imap), null, default);
        Assert.Equal((0, 3), (again.Archived, again.AlreadyArchived));
    }

    [Fact]
    public async Task Pop3_import_reads_the_inbox()
    {
        using var dir = new TempDir();
        using var a = MailArchive.Open(dir.Path);
        var result = await ImportJob.RunAsync(a, Profile(ProfileType.Pop3), null, default);
        Assert.Equal("Pop3/INBOX:Mail 1 | Pop3/INBOX:Mail 2", FileImportTests.Stored(a));
        Assert.Equal(0, result.Errors);
    }

    [Theory]
    [InlineData(ProfileType.Imap)]
    [InlineData(ProfileType.Pop3)]
    public async Task Wrong_password_ends_in_the_sign_in_message(ProfileType type)
    {
        using var dir = new TempDir();
        using var a = MailArchive.Open(dir.Path);
        var ex = await Assert.ThrowsAsync<AuthenticationException>(() => ImportJob.RunAsync(a, Profile(type, "wrong"), null, default));
        // The authentication exception comes out of ImportJob unchanged, and ErrorText.Describe
        // turns it into text that begins with the localised sign-in failure message.
        Assert.StartsWith(CoreText.T("Err_AuthFailed"), ErrorText.Describe(ex));
    }
}
