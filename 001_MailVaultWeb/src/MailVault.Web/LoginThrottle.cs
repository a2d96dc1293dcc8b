namespace MailVault.Web;

/// <summary>
/// Slows password guessing: after <see cref="MaxFailures"/> failed sign-ins within <see cref="Window"/>
/// from one address, or for one user name, further attempts are refused for <see cref="Lockout"/>.
/// </summary>
public sealed class LoginThrottle
{
    private const int MaxFailures = 5;
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan Lockout = TimeSpan.FromMinutes(5);

    private readonly Dictionary<string, (int Failures, DateTime LastUtc, DateTime LockedUntilUtc)> _entries = new();

    /// <summary>The time left of a lockout of the address or the user; null when none.</summary>
    public TimeSpan? GetLockout(string ip, string userName)
    {
        lock (_entries)
        {
            var until = Keys(ip, userName).Max(k => _entries.TryGetValue(k, out var e) ? e.LockedUntilUtc : default);
            var left = until - DateTime.UtcNow;
            return left > TimeSpan.Zero ? left : null;
        }
    }

    public void RegisterFailure(string ip, string userName)
    {
        lock (_entries)
        {
            var now = DateTime.UtcNow;
            foreach (var key in Keys(ip, userName))
            {
                _entries.TryGetValue(key, out var e);
                var failures = now - e.LastUtc > Window ? 1 : e.Failures + 1;
                _entries[key] = failures >= MaxFailures ? (0, now, now + Lockout) : (failures, now, e.LockedUntilUtc);
            }
        }
    }

    public void RegisterSuccess(string ip, string userName)
    {
        lock (_entries)
            foreach (var key in Keys(ip, userName))
                _entries.Remove(key);
    }

    private static string[] Keys(string ip, string userName) => ["ip:" + ip, "user:" + userName.ToLowerInvariant()];
}
