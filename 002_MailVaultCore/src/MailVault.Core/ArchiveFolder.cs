namespace MailVault.Core;

public sealed class ArchiveFolder
{
    public long Id { get; init; }
    public long? ParentId { get; init; }
    public string Name { get; set; } = "";
    public long MessageCount { get; set; }   // messages directly in this folder
    public long TotalCount { get; set; }     // including all subfolders
    /// <summary>
    /// Getter-only, so callers fill this list in place and never replace it.
    /// </summary>
    public List<ArchiveFolder> Children { get; } = new();
}
