using System.Text;
using System.Text.Json;
using MailVault.Core;
using MailVault.Core.Localization;
using Microsoft.AspNetCore.Identity;

namespace MailVault.Web;

/// <summary>
/// The web accounts of one archive, kept in <see cref="FileName"/> in the archive folder.
/// Passwords are stored only as salted PBKDF2 hashes (ASP.NET Core Identity's PasswordHasher).
/// </summary>
public sealed class WebUserStore
{
    public const string FileName = "webusers.json";
    private const int MinPasswordLength = 8;

    private static readonly PasswordHasher<WebUser> Hasher = new();
    private readonly string _path;
    private readonly object _sync = new();
    private readonly List<WebUser> _users;

    public WebUserStore(string dataDirectory)
    {
        _path = Path.Combine(dataDirectory, FileName);
        _users = File.Exists(_path) ? JsonSerializer.Deserialize<List<WebUser>>(File.ReadAllText(_path)) ?? [] : [];
    }

    public IReadOnlyList<WebUser> All
    {
        get { lock (_sync) return [.. _users]; }
    }

    public WebUser? Find(string userName)
    {
        lock (_sync) return _users.Find(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The enabled user with this name and password, with the login recorded; otherwise null.</summary>
    public WebUser? Verify(string userName, string password)
    {
        var user = Find(userName);
        if (user is null || !user.Enabled
            || Hasher.VerifyHashedPassword(user, user.PasswordHash, password) == PasswordVerificationResult.Failed)
            return null;
        lock (_sync)
        {
            user.LastLoginUtc = DateTime.UtcNow;
            Save();
        }
        return user;
    }

    /// <summary>Adds or replaces the user of that name; a null password keeps the stored one.</summary>
    public void Upsert(WebUser user, string? newPassword)
    {
        var name = user.UserName;
        if (name.Length is 0 or > 64 || name != name.Trim() || name.Any(char.IsControl))
            throw new ArgumentException(CoreText.T("Web_BadUserName"));
        if (newPassword is null ? user.PasswordHash.Length == 0 : newPassword.Length < MinPasswordLength)
            throw new ArgumentException(CoreText.F("Web_PasswordTooShort", MinPasswordLength));
        if (newPassword is not null)
            user.PasswordHash = Hasher.HashPassword(user, newPassword);
        lock (_sync)
        {
            _users.RemoveAll(u => string.Equals(u.UserName, name, StringComparison.OrdinalIgnoreCase));
            _users.Add(user);
            Save();
        }
    }

    public void Delete(string userName)
    {
        lock (_sync)
        {
            _users.RemoveAll(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));
            Save();
        }
    }

    /// <summary>The folders the user may see (allowed folders with their subfolders); null = all (admins).</summary>
    public static HashSet<long>? GetAllowedFolderIds(WebUser user, IEnumerable<ArchiveFolder> tree)
    {
        if (user.IsAdmin)
            return null;
        var result = new HashSet<long>();
        void Walk(ArchiveFolder f, bool inside)
        {
            inside |= user.AllowedFolderIds.Contains(f.Id);
            if (inside) result.Add(f.Id);
            foreach (var c in f.Children) Walk(c, inside);
        }
        foreach (var f in tree) Walk(f, false);
        return result;
    }

    public static bool CanAccessFolder(WebUser user, long folderId, MailArchive archive)
        => user.IsAdmin || archive.GetFolderIdsWithDescendants(user.AllowedFolderIds).Contains(folderId);

    // Temp file + rename, so a crash never leaves half a file.
    private void Save()
    {
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_users, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        File.Move(tmp, _path, overwrite: true);
    }
}
