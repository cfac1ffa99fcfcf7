using System.Text.Json;

namespace TvGameLauncher.Core.Library.Artwork;

/// <summary>
/// Parser for Steam Store search responses and URL construction for artwork.
/// Handles normalization of game names and matching against search results.
/// </summary>
public static class SteamStoreArtworkParser
{
    private const string CdnBase = "https://shared.fastly.steamstatic.com/store_item_assets/steam/apps";

    /// <summary>
    /// Parses Steam Store search response to find exact match by name.
    /// Returns app ID if an exact match is found, null otherwise.
    /// Normalizes store item names before comparison.
    /// Requires positive numeric IDs (id > 0).
    /// </summary>
    public static string? ParseBestAppId(string json, string targetName)
    {
        // Malformed JSON propagates as JsonException from this method.
        using var doc = JsonDocument.Parse(json);

        if (!doc.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var item in items.EnumerateArray())
        {
            // Require numeric ID (> 0)
            if (!item.TryGetProperty("id", out var idEl) || !idEl.TryGetInt64(out long id) || id <= 0)
            {
                continue;
            }

            if (!item.TryGetProperty("name", out var nameEl) || nameEl.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            // Candidates are taken in response order. The first exact normalized match wins, even
            // if a later item also matches.
            var itemName = nameEl.GetString() ?? "";

            // Exact normalized match required - no fuzzy/substring matching
            if (ArtworkTitleMatcher.IsExactMatch(itemName, targetName))
            {
                // The ID is re-emitted as invariant digits, for example 620 becomes "620", ready
                // for the CDN paths below.
                return id.ToString();
            }
        }

        return null;
    }

    /// <summary>
    /// Generates candidate Steam CDN URLs for portrait cover artwork.
    /// Tries multiple variants in order: high-res -> standard res.
    /// </summary>
    public static string[] BuildCoverCandidateUrls(string appId)
    {
        // The appId is inserted unchecked, so callers must pass the digits-only value from
        // ParseBestAppId. The 2x file comes first so a caller probing in order gets the sharper
        // image.
        return new string[]
        {
            $"{CdnBase}/{appId}/library_600x900_2x.jpg",
            $"{CdnBase}/{appId}/library_600x900.jpg"
        };
    }

    /// <summary>
    /// Generates candidate Steam CDN URLs for hero/background artwork.
    /// Tries multiple variants in order: high-res -> standard res.
    /// </summary>
    public static string[] BuildHeroCandidateUrls(string appId)
    {
        return new string[]
        {
            $"{CdnBase}/{appId}/library_hero_2x.jpg",
            $"{CdnBase}/{appId}/library_hero.jpg"
        };
    }

    /// <summary>
    /// Parses Steam appdetails one-game response for best backdrop candidates.
    /// Prefers background_raw, falls back to first valid screenshots[*].path_full.
    /// </summary>
    public static string[] ParseAppDetailsBackdropCandidateUrls(string json, string appId)
    {
        // Empty input yields an empty array, not null. Callers can always enumerate the result.
        if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(appId))
        {
            return Array.Empty<string>();
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            // The root is keyed by the requested appId. A response for another ID, or "success"
            // not literally true, gives no candidates.
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty(appId, out var appNode) ||
                appNode.ValueKind != JsonValueKind.Object ||
                !appNode.TryGetProperty("success", out var successEl) || successEl.ValueKind != JsonValueKind.True ||
                !appNode.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            {
                return Array.Empty<string>();
            }

            // At most two entries: background_raw first, then one screenshot. Unlike the other
            // parsers, the URL scheme is not filtered.
            var candidates = new List<string>(2);

            if (data.TryGetProperty("background_raw", out var backgroundRaw) &&
                backgroundRaw.ValueKind == JsonValueKind.String)
            {
                var value = backgroundRaw.GetString()?.Trim();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    candidates.Add(value);
                }
            }

            if (data.TryGetProperty("screenshots", out var screenshots) &&
                screenshots.ValueKind == JsonValueKind.Array)
            {
                foreach (var screenshot in screenshots.EnumerateArray())
                {
                    if (screenshot.ValueKind != JsonValueKind.Object ||
                        !screenshot.TryGetProperty("path_full", out var pathFull) ||
                        pathFull.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }

                    var value = pathFull.GetString()?.Trim();
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        continue;
                    }

                    candidates.Add(value);
                    // Only the first usable screenshot is kept. Earlier entries without path_full
                    // are skipped, not counted.
                    break;
                }
            }

            return candidates.ToArray();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }
}
