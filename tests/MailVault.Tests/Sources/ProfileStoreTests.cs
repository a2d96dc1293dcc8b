/*
 * Checks that ProfileStore keeps profiles in the given folder and reloads them from there. It also
 * checks that All hands out copies, that Update returns null for an unknown id, and that Changed
 * fires once per successful write.
 */
using MailVault.Core;

namespace MailVault.Tests.Sources;

public class ProfileStoreTests
{
    [Fact]
    public void Profiles_are_kept_in_the_archive_folder_and_handed_out_as_copies()
    {
        using var dir = new TempDir();
        var store = new ProfileStore(dir.Path);
        var changes = 0;
        store.Changed += () => changes++;
        var p = new ArchiveProfile { Name = "Box", Type = ProfileType.Imap, Schedule = ScheduleKind.Daily, ExcludeFolders = ["Junk"] };
        store.Save(p);
        store.Save(new ArchiveProfile { Name = "Other" });
        // This edits a copy only, so the Update below still returns the name "Box".
        store.All[0].Name = "changed outside";

        var updated = store.Update(p.Id, x => x.LastError = "failed");
        Assert.Equal(("Box", "failed"), (updated!.Name, updated.LastError));
        Assert.Null(store.Update("gone", x => x.Name = "x"));
        store.Delete(store.All.Single(x => x.Name == "Other").Id);
        // Two saves, one update and one delete make four events; the Update on the missing id
        // "gone" adds none.
        Assert.Equal(4, changes);

        var reloaded = new ProfileStore(dir.Path).All.Single();
        Assert.Equal((p.Id, "Box", ScheduleKind.Daily, "failed", "Junk"),
            (reloaded.Id, reloaded.Name, reloaded.Schedule, reloaded.LastError, reloaded.ExcludeFolders.Single()));
    }
}
