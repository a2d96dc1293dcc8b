namespace MailVault.Core.Ai;

/// <summary>A contact's node in the correspondence graph — one e-mail address.</summary>
public sealed record ContactNode(string Address, string Name, int FromThem, int ToThem, int Total,
    System.DateTime FirstUtc, System.DateTime LastUtc, bool IsOwner)
{
    /// <summary>Domain of the address (part after @).</summary>
    public string Domain => Address.Contains('@') ? Address[(Address.IndexOf('@') + 1)..] : "";
    /// <summary>What to display: the display name, otherwise the address.</summary>
    public string Label => string.IsNullOrWhiteSpace(Name) ? Address : Name;
}

/// <summary>An edge of the graph: two contacts in one thread. Weight — how many threads they share.</summary>
public sealed record ContactEdge(string A, string B, int Weight);
