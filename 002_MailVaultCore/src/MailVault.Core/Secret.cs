using System.Security.Cryptography;
using System.Text;

namespace MailVault.Core;

/// <summary>
/// Protects small secrets before they are written to disk,
/// using the Windows Data Protection API (DPAPI). The bytes can only be read
/// again by the same Windows user on the same machine.
/// </summary>
public static class Secret
{
    /// <param name="purpose">Keeps protected values from different places apart.</param>
    public static string? Protect(string? value, string purpose)
    {
        if (string.IsNullOrEmpty(value)) return null;

        var data = Encoding.UTF8.GetBytes(value);
        var protectedBytes = ProtectedData.Protect(data, Entropy(purpose), DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    /// <summary>
    /// Restores a protected value. Returns an empty string when the value was
    /// produced by another user, another machine, or is otherwise damaged.
    /// </summary>
    public static string Unprotect(string? stored, string purpose)
    {
        if (string.IsNullOrEmpty(stored)) return "";

        try
        {
            var encrypted = Convert.FromBase64String(stored);
            var data = ProtectedData.Unprotect(encrypted, Entropy(purpose), DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return "";
        }
    }

    private static byte[] Entropy(string purpose) => Encoding.UTF8.GetBytes("MailVault." + purpose + ".v1");
}
