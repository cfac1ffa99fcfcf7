using System.Text.Json;

namespace TvGameLauncher.Core.Library.Artwork;

/// <summary>
/// Parses Lutris API responses to extract optimal Windows-compatible cover artwork.
/// </summary>
public static class LutrisArtworkParser
{
    /// <summary>
    /// Parses Lutris API response to extract best Windows cover URL.
    /// Prioritizes exact name matches that support Windows platform.
    /// Returns null if no suitable match is found.
    /// </summary>
    public static string? ParseBestWindowsCoverUrl(string json, string targetName)
    {
        // Malformed JSON throws to the caller here, unlike the Steam appdetails parser, which
        // swallows it.
        using var doc = JsonDocument.Parse(json);

        if (!doc.RootElement.TryGetProperty("results", out var results) ||
            results.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // Holds only the first exact-name match that lacks Windows. Later non-Windows matches
        // never replace it.
        string? fallback = null;

        foreach (var item in results.EnumerateArray())
        {
            var coverUrl = GetHttpsUrl(item, "coverart");
            // The URL is checked before the name, so an exact-name entry without a usable http(s)
            // cover is skipped entirely.
            if (string.IsNullOrWhiteSpace(coverUrl)) continue;

            // Check if name matches exactly
            var name = item.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String
                ? nameEl.GetString() ?? ""
                : "";

            // Only exact title matches count. A near-miss with valid art is never used, even as a
            // fallback.
            if (!ArtworkTitleMatcher.IsExactMatch(name, targetName))
            {
                continue;
            }

            // Prefer Windows-compatible games
            if (HasWindowsPlatform(item))
            {
                // Result order decides ties. The first exact Windows match wins over any later
                // one.
                return coverUrl; // Exact match + Windows - return immediately
            }

            // Non-Windows exact match - remember as fallback
            fallback ??= coverUrl;
        }

        // No exact Windows match, but we have a non-Windows exact match
        return fallback;
    }

    /// <summary>
    /// Checks if an item lists Windows platform support.
    /// Items may have a platforms array like [{"name": "Windows"}, {"name": "Mac"}].
    /// </summary>
    private static bool HasWindowsPlatform(JsonElement item)
    {
        // A missing or non-array "platforms" field means the item is treated as non-Windows, not
        // unknown.
        if (!item.TryGetProperty("platforms", out var platformsEl) ||
            platformsEl.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        foreach (var platform in platformsEl.EnumerateArray())
        {
            if (platform.TryGetProperty("name", out var nameEl) &&
                nameEl.ValueKind == JsonValueKind.String &&
                string.Equals(nameEl.GetString(), "Windows", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string? GetHttpsUrl(JsonElement item, string prop)
    {
        if (!item.TryGetProperty(prop, out var el) || el.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var url = el.GetString()?.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        // Filter out non-http/https protocols
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return url;
    }
}
