/*
 * Holds a prompt's title and text as an immutable value.
 */
namespace MailVault.Core.Ai;

public sealed record AiPrompt(string Title, string Prompt);
