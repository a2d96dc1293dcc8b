using System.Collections.Generic;
using System.Linq;
using MailVault.Core.Localization;

namespace MailVault.Core.Ai;

/// <summary>A prompt category with its prompts.</summary>
public record AiPromptCategory(string Name, string Icon, IReadOnlyList<AiPrompt> Prompts);

/// <summary>
/// A built-in library of prompts, grouped into categories.
/// Category names, prompt titles and texts come from the localization (CoreText).
/// </summary>
public static class AiPromptLibrary
{
    // Slug (key part) + number of prompts per category. Titles/texts are in the localization.
    private static readonly (string Slug, int Count)[] Layout =
    {
        ("Find", 5),
        ("Money", 7),
        ("Deadlines", 4),
        ("Connections", 5),
        ("Analysis", 6),
        ("Security", 4)
    };

    public static IReadOnlyList<AiPromptCategory> Categories =>
        Layout.Select(c => new AiPromptCategory(
            CoreText.T("AiCat_" + c.Slug), "",
            Enumerable.Range(1, c.Count)
                .Select(i => new AiPrompt(
                    CoreText.T($"AiP_{c.Slug}_{i}_Title"),
                    CoreText.T($"AiP_{c.Slug}_{i}_Text")))
                .ToList())).ToList();
}
