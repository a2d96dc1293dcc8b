/*
 * Immutable record carrying an answer's text, referenced ids and usage counts.
 */
namespace MailVault.Core.Ai;

public sealed record AiAnswer(
    string Text,
    IReadOnlyList<long> ReferencedIds,
    long InputTokens,
    long OutputTokens,
    int ToolCalls,
    int EmailsRead);
