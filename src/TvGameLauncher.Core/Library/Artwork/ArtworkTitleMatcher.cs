using System;
using System.Linq;

namespace TvGameLauncher.Core.Library.Artwork;

/// Normalizes a game title into a form suitable for cross-source matching
/// (strips non-alphanumeric characters, lowercases). Used by artwork
/// resolvers that match a local title against third-party database entries.
internal static class ArtworkTitleMatcher
{
    public static string NormalizeTitle(string title)
    {
        // Example: "Halo: Reach!" becomes "haloreach". Spacing and punctuation differences do not
        // block a match.
        return new string(title.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }

    /// True when the normalized candidate exactly equals the normalized
    /// target.
    public static bool IsExactMatch(string candidate, string target)
    {
        var normalizedTarget = NormalizeTitle(target);
        // A target with no letters or digits never matches, even an equally empty candidate.
        if (string.IsNullOrEmpty(normalizedTarget))
            return false;

        return string.Equals(NormalizeTitle(candidate), normalizedTarget, StringComparison.Ordinal);
    }
}
