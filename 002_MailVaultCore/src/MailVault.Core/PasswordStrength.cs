/*
 * Scores a password by length band plus one point for three or more character classes. Any
 * password with three or fewer distinct characters rates VeryWeak.
 */
namespace MailVault.Core;

/// <summary>A rough rating of a new password, for the strength bar (0–4).</summary>
public static class PasswordStrength
{
    public enum Level { VeryWeak, Weak, Fair, Strong, VeryStrong }

    public static Level Rate(string password)
    {
        if (string.IsNullOrEmpty(password)) return Level.VeryWeak;
        var classes = new[]
        {
            password.Any(char.IsLower), password.Any(char.IsUpper),
            password.Any(char.IsDigit), password.Any(c => !char.IsLetterOrDigit(c)),
        }.Count(b => b);
        var distinct = password.Distinct().Count();
        // Example: "Tiger77pass!" has 12 characters, giving 2, and four classes, giving +1, so 3
        // is Strong.
        var score = password.Length switch { < 8 => 0, < 12 => 1, < 16 => 2, _ => 3 } + (classes >= 3 ? 1 : 0);
        if (distinct <= 3) score = 0; // "aaaaaaaaaaaa", "abababab"
        return (Level)Math.Clamp(score, 0, 4);
    }
}
