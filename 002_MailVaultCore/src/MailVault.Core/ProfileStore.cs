using System.Text.Json;
using System.Text.Json.Serialization;

namespace MailVault.Core;

/// <summary>
/// The profiles of an archive, kept as profiles.json in its folder. Passwords are written only
/// through <see cref="Secret"/>. Callers get copies; every call is safe from any thread.
/// </summary>
public sealed class ProfileStore
{
    private const string Purpose = "ProfilePassword";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private readonly string _file;
    private readonly object _lock = new();
    private readonly List<ArchiveProfile> _profiles;

    /// <summary>Raised after a profile was saved, updated or deleted.</summary>
    public event Action? Changed;

    public ProfileStore(string dataDirectory)
    {
        _file = Path.Combine(dataDirectory, "profiles.json");
        var data = File.Exists(_file) ? JsonSerializer.Deserialize<StoredProfiles>(File.ReadAllText(_file), Json) : null;
        _profiles = data?.Profiles ?? [];
        foreach (var p in _profiles)
            p.Password = Secret.Unprotect(data!.Passwords.GetValueOrDefault(p.Id), Purpose);
    }

    public IReadOnlyList<ArchiveProfile> All
    {
        get { lock (_lock) return _profiles.Select(p => p.Clone()).ToList(); }
    }

    public ArchiveProfile? Get(string id)
    {
        lock (_lock) return _profiles.FirstOrDefault(p => p.Id == id)?.Clone();
    }

    /// <summary>Adds the profile or replaces the one with its id.</summary>
    public void Save(ArchiveProfile profile)
    {
        lock (_lock)
        {
            var i = _profiles.FindIndex(p => p.Id == profile.Id);
            if (i >= 0) _profiles[i] = profile.Clone();
            else _profiles.Add(profile.Clone());
            Write();
        }
        Changed?.Invoke();
    }

    /// <summary>Changes the stored profile in place; returns the result, or null when the profile is gone.</summary>
    public ArchiveProfile? Update(string id, Action<ArchiveProfile> change)
    {
        ArchiveProfile result;
        lock (_lock)
        {
            if (_profiles.FirstOrDefault(p => p.Id == id) is not { } stored) return null;
            change(stored);
            Write();
            result = stored.Clone();
        }
        Changed?.Invoke();
        return result;
    }

    public void Delete(string id)
    {
        lock (_lock)
        {
            if (_profiles.RemoveAll(p => p.Id == id) == 0) return;
            Write();
        }
        Changed?.Invoke();
    }

    private void Write()
    {
        var passwords = _profiles.Where(p => p.Password.Length > 0)
            .ToDictionary(p => p.Id, p => Secret.Protect(p.Password, Purpose)!);
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(new StoredProfiles(_profiles, passwords), Json));
        File.Move(tmp, _file, overwrite: true);
    }

    private sealed record StoredProfiles(List<ArchiveProfile> Profiles, Dictionary<string, string> Passwords);
}
