/*
 * Maps an archive profile's type to a concrete mail source; IMAP and POP3 sources receive the
 * whole profile, while file-based sources get only their path settings.
 */
namespace MailVault.Core.Sources;

/// <summary>
/// Creates the source matching the profile type.
/// </summary>
public static class SourceFactory
{
    /// <summary>
    /// A blank Thunderbird path becomes null, which makes that source search the installed profiles
    /// itself; an unknown type throws NotSupportedException.
    /// </summary>
    public static IMailSource Create(ArchiveProfile p) =>
        p.Type switch
        {
            ProfileType.Imap => new ImapSource(p),
            ProfileType.Pop3 => new Pop3Source(p),
            ProfileType.EmlFolder => new EmlFolderSource(p.Path, p.Recursive),
            ProfileType.Mbox => new MboxSource(p.Path),
            ProfileType.OutlookPst => new OutlookPstSource(p.Path),
            ProfileType.Thunderbird => new ThunderbirdSource(string.IsNullOrWhiteSpace(p.Path) ? null : p.Path),
            _ => throw new NotSupportedException(p.Type.ToString()),
        };
}
