namespace MailVault.Core.Updates;

/// <summary>
/// The answer of one look at the feed: the newer release (if any) with its notes,
/// or a <see cref="Problem"/> instead of a result.
/// </summary>
public sealed record UpdateCheck(string TargetVersion, ReleaseInfo? Release, IReadOnlyList<string> Changes, string? Problem = null)
{
    /// <summary>A release newer than the running build is offered.</summary>
    public bool Available => Release is not null;
}
