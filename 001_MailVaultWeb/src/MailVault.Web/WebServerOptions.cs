/*
 * Mutable settings holder whose properties start with default values.
 */
namespace MailVault.Web;

public sealed class WebServerOptions
{
    public int Port { get; set; } = 8025;
    public bool LanAccess { get; set; } = true;
    public bool BlockExternalContent { get; set; } = true;
    /// <summary>
    /// Null unless a callback is assigned.
    /// </summary>
    public Action<string>? Log { get; set; }
}
