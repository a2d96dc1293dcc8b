namespace MailVault.Core.Ai;

/// <summary>Access to the AI model: API key and model name (the desktop keeps it in its settings).</summary>
public sealed record AiSettings
{
    public string ApiKey { get; set; } = "";
    public string Model { get; set; } = "claude-sonnet-5-5";
}
