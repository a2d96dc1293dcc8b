using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace MailVault.Web;

/// <summary>Signed-in browsers: a random cookie token per session, held in memory only.</summary>
public sealed class SessionStore
{
    /// <summary>The password hash at sign-in: a changed password ends the session.</summary>
    public sealed record Session(string UserName, string PasswordHash);

    private readonly ConcurrentDictionary<string, Session> _sessions = new();

    public string Create(string userName, string passwordHash)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _sessions[token] = new Session(userName, passwordHash);
        return token;
    }

    public Session? Get(string? token) => token is not null && _sessions.TryGetValue(token, out var s) ? s : null;

    public void Remove(string? token)
    {
        if (token is not null)
            _sessions.TryRemove(token, out _);
    }

    public void RemoveUser(string userName)
    {
        foreach (var (token, s) in _sessions)
            if (string.Equals(s.UserName, userName, StringComparison.OrdinalIgnoreCase))
                _sessions.TryRemove(token, out _);
    }

    public void Clear() => _sessions.Clear();
}
