/*
 * Tests for the web user store: one test covers user name and password checks on Upsert, the
 * stored file never holding the plain password, and reloading from the same folder; the other
 * covers how allowed folders expand over the folder tree. Each test works in its own temporary
 * folder, so the tests share no state.
 */
using MailVault.Core;
using MailVault.Core.Localization;
using MailVault.Web;

namespace MailVault.Tests.Web;

public class WebUserStoreTests
{
    [Fact]
    public void Users_are_kept_in_the_archive_folder_with_hashed_passwords()
    {
        using var dir = new TempDir();
        var store = new WebUserStore(dir.Path);
        // A leading space makes the name invalid.
        Assert.Equal(CoreText.T("Web_BadUserName"), Assert.Throws<ArgumentException>(() => store.Upsert(new WebUser { UserName = " anna" }, "long enough")).Message);
        Assert.Equal(CoreText.F("Web_PasswordTooShort", 8), Assert.Throws<ArgumentException>(() => store.Upsert(new WebUser { UserName = "anna" }, "short")).Message);
        // A null password is refused here because "anna" does not exist yet.
        Assert.Throws<ArgumentException>(() => store.Upsert(new WebUser { UserName = "anna" }, null));
        store.Upsert(new WebUser { UserName = "anna", AllowedFolderIds = [7] }, "long enough");
        Assert.DoesNotContain("long enough", File.ReadAllText(Path.Combine(dir.Path, WebUserStore.FileName)));

        var again = new WebUserStore(dir.Path);
        Assert.Null(again.Verify("anna", "wrong password"));
        // Verify matches "Anna" against the stored "anna", so name lookup ignores case.
        var anna = again.Verify("Anna", "long enough")!;
        Assert.Equal([7L], anna.AllowedFolderIds);
        // Once the user exists, a null password is accepted and the old password still verifies
        // below.
        again.Upsert(anna.Clone(), null); // keeps the password
        Assert.NotNull(new WebUserStore(dir.Path).Verify("anna", "long enough"));
    }

    [Fact]
    public void Allowed_folders_include_subfolders()
    {
        using var dir = new TempDir();
        using var a = MailArchive.Open(dir.Path);
        var inbox = a.EnsureFolderPath(["Inbox"]);
        var sub = a.EnsureFolderPath(["Inbox", "Sub"]);
        var other = a.EnsureFolderPath(["Other"]);
        var user = new WebUser { UserName = "u", AllowedFolderIds = [inbox, 999] };
        // Id 999 names no folder and is dropped, while Sub is added under Inbox.
        Assert.Equal([inbox, sub], WebUserStore.GetAllowedFolderIds(user, a.GetFolderTree())!.Order());
        Assert.True(WebUserStore.CanAccessFolder(user, sub, a));
        Assert.False(WebUserStore.CanAccessFolder(user, other, a));
        // An admin gets null rather than a list of folders.
        Assert.Null(WebUserStore.GetAllowedFolderIds(new WebUser { UserName = "admin", IsAdmin = true }, a.GetFolderTree()));
    }
}
