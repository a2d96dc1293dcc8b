using System.Text;
using System.Text.Json;
using MailVault.Core.Localization;

namespace MailVault.Core;

/// <summary>
/// Text for the emergency sheet: the caller's intro text plus a base64-encoded copy of the
/// key file between markers — so recovery needs nothing but text reading.
/// </summary>
public static class EmergencySheet
{
    private const string Begin = "-----BEGIN MAILVAULT KEYFILE-----";
    private const string End = "-----END MAILVAULT KEYFILE-----";

    public static string Build(string intro, KeyVault.KeyFile kf) =>
        intro.TrimEnd() + Environment.NewLine
        + Environment.NewLine
        + Begin + Environment.NewLine
        + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(kf)), Base64FormattingOptions.InsertLineBreaks)
        + Environment.NewLine + End + Environment.NewLine;

    /// <summary>Extracts and decodes the key file embedded between the markers; if there are no markers, the text is treated as raw key file JSON.</summary>
    public static KeyVault.KeyFile ReadKeyFile(string text)
    {
        const StringComparison ordinal = StringComparison.Ordinal; // exact markers, not culture-dependent
        int a = text.IndexOf(Begin, ordinal);
        int b = text.IndexOf(End, ordinal);
        if (a >= 0 && b > a)
        {
            var base64 = new string(text.Substring(a + Begin.Length, b - a - Begin.Length).Where(c => !char.IsWhiteSpace(c)).ToArray());
            try { return KeyVault.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(base64))); }
            catch (FormatException ex) { throw new InvalidDataException(CoreText.T("Key_Corrupt"), ex); }
        }
        return KeyVault.Parse(text);
    }
}

/// <summary>
/// Thrown when an account's key file is missing.
/// </summary>
public sealed class KeyFileMissingException(string message) : IOException(message);
