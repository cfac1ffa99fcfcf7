/*
 * Turns an Epic catalog cache, raw JSON or base64-encoded JSON, into per-item cover and background
 * URLs chosen from each item's keyImages. ParseIndex decodes and walks the array once;
 * EpicCatalogIndex.FindImages then serves lookups by catalog id, falling back to an exact title
 * match. ExtractCatalogItemId pulls the id out of a launch URI for those lookups.
 * ParseCatalogImages chains parsing and one lookup, so it re-parses the cache on every call.
 */
using System.Text;
using System.Text.Json;

namespace TvGameLauncher.Core.Library.Artwork;

/// <summary>Parses Epic catalog library cache (base64 or JSON) for keyImages artwork.</summary>
public static class EpicCatalogCacheParser
{
    /// <summary>
    /// Size floors applied only when an image reports both width and height.
    /// </summary>
    private const int MinLandscapeWidth = 1000;
    private const int MinPortraitWidth = 200;

    /// <summary>
    /// Earlier names rank higher; an image whose type is in neither list can still be chosen by
    /// size, ranked after every listed type.
    /// </summary>
    private static readonly string[] LandscapeTypePriority =
    [
        "DieselGameBox",
        "OfferImageWide",
        "DieselStoreFrontWide",
        "FeaturedMedia",
    ];

    private static readonly string[] PortraitTypePriority =
    [
        "DieselGameBoxTall",
        "OfferImageTall",
        "DieselStoreFrontTall",
        "Thumbnail",
    ];

    /// <summary>
    /// Example: "…://apps/ns%3Aitem%3Aapp?action=launch" drops the query, unescapes to
    /// "ns:item:app" and returns "item"; fewer than three colon-separated parts gives null.
    /// </summary>
    public static string? ExtractCatalogItemId(string? launchUri)
    {
        if (string.IsNullOrWhiteSpace(launchUri)) return null;
        var marker = "://apps/";
        var idx = launchUri.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;

        var tail = launchUri[(idx + marker.Length)..];
        var queryStart = tail.IndexOf('?');
        if (queryStart >= 0) tail = tail[..queryStart];

        var parts = Uri.UnescapeDataString(tail).Trim().Split(':', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3) return null;

        var itemId = parts[1].Trim();
        return string.IsNullOrWhiteSpace(itemId) ? null : itemId;
    }

    /// <summary>Parsed catalog cache entries, looked up by catalog id or by title.</summary>
    public sealed class EpicCatalogIndex
    {
        private readonly Dictionary<string, CatalogArtworkEntry> _byId;
        private readonly List<CatalogArtworkEntry> _entries;

        internal EpicCatalogIndex(
            Dictionary<string, CatalogArtworkEntry> byId,
            List<CatalogArtworkEntry> entries)
        {
            _byId = byId;
            _entries = entries;
        }

        public (string? CoverUrl, string? BgUrl) FindImages(string? catalogItemId, string? gameTitle)
        {
            // An id hit wins even if one of its URLs is null; only without one does the title scan
            // run, in cache order, returning the first exact match.
            if (!string.IsNullOrWhiteSpace(catalogItemId)
                && _byId.TryGetValue(catalogItemId.Trim(), out var byId))
                return (byId.CoverUrl, byId.BgUrl);

            if (!string.IsNullOrWhiteSpace(gameTitle))
            {
                foreach (var entry in _entries)
                {
                    if (string.IsNullOrWhiteSpace(entry.Title)) continue;
                    if (Library.Artwork.ArtworkTitleMatcher.IsExactMatch(entry.Title, gameTitle))
                        return (entry.CoverUrl, entry.BgUrl);
                }
            }

            return (null, null);
        }
    }

    public sealed record CatalogArtworkEntry(
        string? Id,
        string? Title,
        string? CoverUrl,
        string? BgUrl);

    public static EpicCatalogIndex? ParseIndex(string? rawCatCacheContent)
    {
        var json = DecodeToJson(rawCatCacheContent);
        if (string.IsNullOrWhiteSpace(json)) return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Array) return null;

            // Ids match case-insensitively.
            var byId = new Dictionary<string, CatalogArtworkEntry>(StringComparer.OrdinalIgnoreCase);
            var entries = new List<CatalogArtworkEntry>();
            foreach (var item in root.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;

                var (coverUrl, bgUrl) = ExtractBestImages(item);
                // Items with no usable image are dropped, so they match neither by id nor by
                // title.
                if (coverUrl is null && bgUrl is null) continue;

                var id = item.TryGetProperty("id", out var idProp) && idProp.ValueKind == JsonValueKind.String
                    ? idProp.GetString()?.Trim()
                    : null;

                var title = item.TryGetProperty("title", out var titleProp) && titleProp.ValueKind == JsonValueKind.String
                    ? titleProp.GetString()?.Trim()
                    : null;

                var entry = new CatalogArtworkEntry(id, title, coverUrl, bgUrl);
                entries.Add(entry);
                // On duplicate ids the first entry keeps the id slot, but every entry stays in the
                // title list.
                if (!string.IsNullOrWhiteSpace(id) && !byId.ContainsKey(id))
                    byId[id] = entry;
            }

            return new EpicCatalogIndex(byId, entries);
        }
        catch
        {
            // Malformed JSON or any other failure while parsing yields null rather than a partial
            // index.
            return null;
        }
    }

    public static (string? CoverUrl, string? BgUrl) ParseCatalogImages(
        string? rawCatCacheContent,
        string? catalogItemId,
        string? gameTitle)
    {
        var index = ParseIndex(rawCatCacheContent);
        return index?.FindImages(catalogItemId, gameTitle) ?? (null, null);
    }

    private static string? DecodeToJson(string? rawContent)
    {
        if (string.IsNullOrWhiteSpace(rawContent)) return null;

        var trimmed = rawContent.Trim();
        // Content starting with a bracket or brace is taken as JSON; anything else must be valid
        // base64 of UTF-8 text, or the result is null.
        if (trimmed.StartsWith('[') || trimmed.StartsWith('{')) return trimmed;

        try
        {
            var raw = Convert.FromBase64String(trimmed);
            return Encoding.UTF8.GetString(raw);
        }
        catch
        {
            return null;
        }
    }

    private static (string? CoverUrl, string? BgUrl) ExtractBestImages(JsonElement item)
    {
        if (!item.TryGetProperty("keyImages", out var keyImages) || keyImages.ValueKind != JsonValueKind.Array)
            return (null, null);

        string? bestLandscapeUrl = null;
        var bestLandscapePriority = int.MaxValue;
        // Areas start at -1 so the first qualifying image of an unlisted type, whose priority
        // equals the starting int.MaxValue, still wins the tie-break.
        long bestLandscapeArea = -1;

        string? bestPortraitUrl = null;
        var bestPortraitPriority = int.MaxValue;
        long bestPortraitArea = -1;

        foreach (var image in keyImages.EnumerateArray())
        {
            if (image.ValueKind != JsonValueKind.Object) continue;

            var url = GetHttpUrl(image, "url");
            if (string.IsNullOrWhiteSpace(url)) continue;

            var type = image.TryGetProperty("type", out var typeProp) && typeProp.ValueKind == JsonValueKind.String
                ? typeProp.GetString()?.Trim() ?? ""
                : "";

            var w = GetInt(image, "width");
            var h = GetInt(image, "height");
            var area = (long)Math.Max(0, w) * Math.Max(0, h);

            var landscapePriority = GetPriority(LandscapeTypePriority, type);
            // With both dimensions known, shape and width decide eligibility; without them only a
            // listed type qualifies. Example: a DieselGameBox at 2560x1440 beats an OfferImageWide
            // at 3840x2160 on priority, and among equal priorities the larger area wins.
            var landscapeDimOk = w > 0 && h > 0
                ? w > h && w >= MinLandscapeWidth
                : landscapePriority < int.MaxValue;

            if (landscapeDimOk)
            {
                if (landscapePriority < bestLandscapePriority ||
                    (landscapePriority == bestLandscapePriority && area > bestLandscapeArea))
                {
                    bestLandscapePriority = landscapePriority;
                    bestLandscapeArea = area;
                    bestLandscapeUrl = url;
                }
            }

            var portraitPriority = GetPriority(PortraitTypePriority, type);
            // Mirror of the landscape test; an image qualifies for at most one side, since known
            // sizes need w > h or h > w and the two type lists share no name.
            var portraitDimOk = w > 0 && h > 0
                ? h > w && w >= MinPortraitWidth
                : portraitPriority < int.MaxValue;

            if (portraitDimOk)
            {
                if (portraitPriority < bestPortraitPriority ||
                    (portraitPriority == bestPortraitPriority && area > bestPortraitArea))
                {
                    bestPortraitPriority = portraitPriority;
                    bestPortraitArea = area;
                    bestPortraitUrl = url;
                }
            }
        }

        // Portrait becomes the cover and landscape the background.
        return (bestPortraitUrl, bestLandscapeUrl);
    }

    private static int GetPriority(string[] orderedTypes, string type)
    {
        for (var i = 0; i < orderedTypes.Length; i++)
        {
            if (string.Equals(orderedTypes[i], type, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        // Unlisted types rank after every listed one.
        return int.MaxValue;
    }

    private static int GetInt(JsonElement obj, string prop)
    {
        if (!obj.TryGetProperty(prop, out var el)) return 0;
        // Missing, non-numeric or out-of-range values read as 0, which marks the size as unknown.
        return el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var n) ? n : 0;
    }

    private static string? GetHttpUrl(JsonElement obj, string prop)
    {
        if (!obj.TryGetProperty(prop, out var el) || el.ValueKind != JsonValueKind.String) return null;
        var url = el.GetString()?.Trim();
        if (string.IsNullOrWhiteSpace(url)) return null;
        // Only absolute http or https URLs, after trimming, are accepted.
        return url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
               url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            ? url
            : null;
    }
}
