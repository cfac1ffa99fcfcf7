using System.Text.Json;

namespace TvGameLauncher.Core.Library.Artwork;

/// <summary>
/// Parser for GOG Galaxy product API response containing artwork URLs.
/// Parses the images.logo and images.background fields with protocol normalization.
/// </summary>
public static class GogArtworkParser
{
    /// <summary>
    /// Parses a GOG Galaxy product response to extract logo and background image URLs.
    /// Normalizes protocol-relative URLs to https. Filters out non-http/https URLs.
    /// </summary>
    /// <param name="json">The JSON response from the GOG products API.</param>
    /// <returns>
    /// A tuple of (logoUrl, backgroundUrl). Each value is null if not found or invalid.
    /// Example: ("https://galaxy-cdn.gog.com/logo.png", "https://galaxy-cdn.gog.com/bg.jpg")
    /// </returns>
    public static (string? logoUrl, string? backgroundUrl) ParseProductImages(string json)
    {
        // JsonDocument.Parse throws JsonException on malformed input, and nothing here catches it,
        // so callers must handle bad JSON.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // An "images" value that is missing or not an object means no artwork. Both slots come
        // back null rather than throwing.
        if (!root.TryGetProperty("images", out var imagesElement) ||
            imagesElement.ValueKind != JsonValueKind.Object)
        {
            return (null, null);
        }

        // Prefer logo2x (high-res) then fall back to logo
        var logoUrl = NormalizeGogUrl(GetString(imagesElement, "logo2x"))
                   ?? NormalizeGogUrl(GetString(imagesElement, "logo"));
        // Background has no high-res variant to prefer. It goes through the same protocol filter
        // as the logo.
        var backgroundUrl = NormalizeGogUrl(GetString(imagesElement, "background"));

        return (logoUrl, backgroundUrl);
    }

    /// <summary>
    /// Extracts bare GOG product ID from full id format.
    /// Converts "gog-1234567890" to "1234567890" for API lookup.
    /// </summary>
    /// <param name="gameId">Game ID in format "gog-{productId}"</param>
    /// <returns>Bare product ID, or null if format invalid</returns>
    public static string? ExtractGogGameId(string gameId)
    {
        if (string.IsNullOrWhiteSpace(gameId)) return null;
        if (!gameId.StartsWith("gog-", StringComparison.OrdinalIgnoreCase)) return null;
        // The prefix check ignores case, so "GOG-42" also yields "42". Whitespace after the prefix
        // is trimmed before the digit test.
        var bare = gameId["gog-".Length..].Trim();
        // An empty remainder is rejected, and so is any non-digit. char.IsDigit also accepts
        // non-ASCII Unicode digits.
        return bare.Length > 0 && bare.All(char.IsDigit) ? bare : null;
    }

    private static string? GetString(JsonElement obj, string prop)
    {
        // Non-string values, such as numbers or null, count as absent, so a wrong-typed field
        // falls through to the next candidate.
        return obj.TryGetProperty(prop, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;
    }

    /// <summary>
    /// Normalizes GOG URL: converts protocol-relative URLs (//domain) to https and filters by protocol.
    /// NOTE: Filters out non-http/https protocols AFTER normalization.
    /// </summary>
    private static string? NormalizeGogUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var trimmed = raw.Trim();

        // Normalize protocol-relative URLs (//...) to https
        if (trimmed.StartsWith("//", StringComparison.Ordinal))
        {
            return "https:" + trimmed;
        }

        // Only accept http/https after normalization
        if (trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        // Filter out other protocols (data:, javascript:, ftp:, etc.)
        return null;
    }
}
