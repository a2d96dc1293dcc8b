/*
 * Pairs an optional folder id with the text shown for it.
 */
namespace MailVault.App.ViewModels;

public sealed record ScopeChoice(long? FolderId, string Display);
