/*
 * Classifies folder paths as special by comparing them, lowercased, against a fixed list of
 * English and German folder names, including Gmail's prefixed forms.
 */
namespace MailVault.Core.Sources;

public static class SpecialFolders
{
    private static readonly string[] Names =
    [
        "trash", "deleted", "deleted items", "deleted messages", "papierkorb",
        "gelöschte objekte", "gelöschte elemente",
        "drafts", "draft", "entwürfe", "junk", "junk e-mail", "junk-e-mail",
        "spam", "bulk mail", "outbox", "postausgang", "[gmail]/papierkorb",
        "[gmail]/trash", "[gmail]/spam", "[gmail]/entwürfe", "[gmail]/drafts",
        "templates", "vorlagen",
    ];

    /// <summary>Recognizes trash, drafts, spam, outbox and templates.</summary>
    public static bool IsSpecial(IReadOnlyList<string> path)
    {
        // Both the joined path and the leaf are tested, so ["Archive", "Trash"] matches through
        // its leaf and ["[Gmail]", "Spam"] through "[gmail]/spam".
        var full = string.Join("/", path).ToLowerInvariant();
        var leaf = path.Count > 0 ? path[^1].ToLowerInvariant() : "";
        return Names.Contains(full) || Names.Contains(leaf);
    }
}
