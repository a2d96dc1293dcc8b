namespace MailVault.Web;

/// <summary>One web account of an archive. Admins see all folders, other users only their allowed folders and below.</summary>
public sealed class WebUser
{
    public string UserName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public bool IsAdmin { get; set; }
    public bool Enabled { get; set; } = true;
    public List<long> AllowedFolderIds { get; set; } = [];
    public DateTime? LastLoginUtc { get; set; }

    public WebUser Clone()
    {
        var copy = (WebUser)MemberwiseClone();
        copy.AllowedFolderIds = [.. AllowedFolderIds];
        return copy;
    }
}
