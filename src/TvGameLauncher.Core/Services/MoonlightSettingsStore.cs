/*
 * Keeps launcher streaming settings as one flat JSON object in a file and checks each value
 * against a schema embedded in the assembly, which is loaded once when the type is first used.
 * Update reads the stored values under a lock and runs each incoming value through
 * TryNormalizeValue. It then stamps updated_at, writes the whole object atomically and raises
 * SettingsChanged after releasing the lock. Read and the typed getters swallow errors and fall
 * back to defaults. Reads use the optional fallback path only when the primary file does not
 * exist, but writes always target the primary path.
 */
using System.Text.Json;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Library.Artwork;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// One setting's schema; Min, Max and Step are null when the schema omits them or gives a value
/// that is not a 32-bit integer, and a null bound means no limit on that side.
/// </summary>
public sealed record MoonlightSettingSchemaEntry(
    string Key,
    string Type,
    string Control,
    JsonElement DefaultValue,
    int? Min,
    int? Max,
    int? Step,
    string? Unit,
    IReadOnlyList<JsonElement>? Options);

/// <summary>
/// .NET side settings store.
///
/// Loads the generated SSOT schema from this assembly's embedded resource
/// 'TvGameLauncher.Core.moonlight-schema.json' at static-init.
/// Normalize incoming values against the SSOT using the loaded entry's type/min/max/options.
/// Unknown keys are dropped silently (forward-compatible).
/// </summary>
public sealed class MoonlightSettingsStore
{
    private const string SchemaResourceName = "TvGameLauncher.Core.moonlight-schema.json";

    /// <summary>
    /// A missing or malformed resource throws during type initialization, so the class becomes
    /// unusable rather than running without a schema.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, MoonlightSettingSchemaEntry> Schema = LoadSchema();

    private static IReadOnlyDictionary<string, MoonlightSettingSchemaEntry> LoadSchema()
    {
        using var stream = typeof(MoonlightSettingsStore).Assembly.GetManifestResourceStream(SchemaResourceName)
            ?? throw new InvalidOperationException($"Missing embedded SSOT resource '{SchemaResourceName}'.");
        using var doc = JsonDocument.Parse(stream);
        // The root must be an object whose "settings" property maps each setting key to its
        // definition object.
        if (!doc.RootElement.TryGetProperty("settings", out var settingsElement) || settingsElement.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException($"Invalid SSOT schema '{SchemaResourceName}': missing 'settings' object.");

        var dict = new Dictionary<string, MoonlightSettingSchemaEntry>(StringComparer.Ordinal);
        foreach (var prop in settingsElement.EnumerateObject())
        {
            var v = prop.Value;
            // A missing "type" or "control" property throws from GetProperty; the explicit throw
            // covers only a JSON null value.
            var type = v.GetProperty("type").GetString() ?? throw new InvalidOperationException($"Setting '{prop.Name}' missing 'type'.");
            var control = v.GetProperty("control").GetString() ?? throw new InvalidOperationException($"Setting '{prop.Name}' missing 'control'.");
            // Cloned because the JsonDocument is disposed when this method returns, which would
            // invalidate elements still tied to it.
            var def = v.GetProperty("default").Clone();

            // A fractional or too-large min, max or step is dropped to null instead of failing the
            // load.
            int? min = v.TryGetProperty("min", out var minEl) && minEl.TryGetInt32(out var minVal) ? minVal : null;
            int? max = v.TryGetProperty("max", out var maxEl) && maxEl.TryGetInt32(out var maxVal) ? maxVal : null;
            int? step = v.TryGetProperty("step", out var stepEl) && stepEl.TryGetInt32(out var stepVal) ? stepVal : null;
            string? unit = v.TryGetProperty("unit", out var unitEl) && unitEl.ValueKind == JsonValueKind.String ? unitEl.GetString() : null;
            IReadOnlyList<JsonElement>? options = null;
            if (v.TryGetProperty("options", out var optsEl) && optsEl.ValueKind == JsonValueKind.Array)
            {
                var opts = new List<JsonElement>();
                foreach (var o in optsEl.EnumerateArray()) opts.Add(o.Clone());
                options = opts;
            }

            // The indexer is used, so a repeated setting name keeps its last definition.
            dict[prop.Name] = new MoonlightSettingSchemaEntry(prop.Name, type, control, def, min, max, step, unit, options);
        }
        return dict;
    }

    private static readonly System.Text.UTF8Encoding Utf8NoBom = new(false);

    public event Action<Dictionary<string, JsonElement>>? SettingsChanged;

    private static readonly JsonSerializerOptions WriteOpts = new() { WriteIndented = true };
    /// <summary>
    /// Default values taken from the schema; the store itself never writes them into the file.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, JsonElement> Defaults =
        Schema.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.DefaultValue, StringComparer.Ordinal);

    /// <summary>Generated SSOT key set — Core must not duplicate the list.</summary>
    public static readonly IReadOnlySet<string> AllowedKeys = new HashSet<string>(Schema.Keys, StringComparer.Ordinal);

    /// <summary>
    /// Returns false for an unknown key, for a value of the wrong JSON kind, for a value outside
    /// the options and for a schema type other than boolean, integer or string; only integers
    /// without options are corrected, by clamping.
    /// </summary>
    public static bool TryNormalizeValue(string key, JsonElement raw, out JsonElement normalized)
    {
        normalized = default;
        if (!Schema.TryGetValue(key, out var entry)) return false;

        switch (entry.Type)
        {
            case "boolean":
                if (raw.ValueKind is JsonValueKind.True or JsonValueKind.False) { normalized = raw.Clone(); return true; }
                return false;
            case "integer":
                // A non-integral number such as 3.5, or one beyond Int32 range, is rejected rather
                // than rounded.
                if (raw.ValueKind != JsonValueKind.Number || !raw.TryGetInt32(out var intVal)) return false;
                // When an options list exists it replaces min/max, so a value must match exactly
                // and is never clamped.
                if (entry.Options is { } opts)
                {
                    var any = opts.Any(o => o.ValueKind == JsonValueKind.Number && o.TryGetInt32(out var ov) && ov == intVal);
                    if (!any) return false;
                    normalized = raw.Clone(); return true;
                }
                var clamped = intVal;
                // With min 0 and max 100, a raw 150 becomes 100 and a raw -5 becomes 0.
                if (entry.Min is int lo && clamped < lo) clamped = lo;
                if (entry.Max is int hi && clamped > hi) clamped = hi;
                // A new element is built only when clamping changed the value; otherwise a clone
                // of the raw element is kept.
                normalized = clamped == intVal ? raw.Clone() : JsonSerializer.SerializeToElement(clamped);
                return true;
            case "string":
                if (raw.ValueKind != JsonValueKind.String) return false;
                var strVal = raw.GetString();
                if (strVal is null) return false;
                if (entry.Options is { } stringOpts)
                {
                    var any = stringOpts.Any(o => o.ValueKind == JsonValueKind.String && string.Equals(o.GetString(), strVal, StringComparison.Ordinal));
                    if (!any) return false;
                }
                normalized = raw.Clone(); return true;
        }
        return false;
    }

    private readonly string _primaryPath;
    private readonly string? _fallbackReadPath;
    private readonly object _lock = new();
    private readonly IClock _clock;

    public MoonlightSettingsStore(string primaryPath, IClock clock, string? fallbackReadPath = null)
    {
        _primaryPath = primaryPath;
        _clock = clock;
        _fallbackReadPath = fallbackReadPath;
    }

    /// <summary>Read current stored values; returns empty when none present.</summary>
    public Dictionary<string, JsonElement> Read()
    {
        // Shares the lock with Update, so a read never overlaps a write by this instance.
        lock (_lock)
        {
            try
            {
                return ReadUnlocked(throwOnError: false);
            }
            catch
            {
                // ReadUnlocked already absorbs read and parse failures here, so this catch handles
                // any other exception.
                return new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            }
        }
    }

    /// <summary>
    /// Merge incoming with existing, normalize, persist atomically, return the merged dict.
    /// </summary>
    public Dictionary<string, JsonElement> Update(IDictionary<string, JsonElement> incoming)
    {
        Dictionary<string, JsonElement> mergedSnapshot;
        lock (_lock)
        {
            // Throws on a corrupt or unreadable file, so the Update stops instead of replacing the
            // stored settings with only the incoming ones.
            var existing = ReadUnlocked(throwOnError: true);
            foreach (var (key, raw) in incoming)
            {
                // Rejected values are dropped without error, and stored keys are kept as they are
                // without being validated again.
                if (TryNormalizeValue(key, raw, out var norm)) existing[key] = norm;
            }
            // Written after the incoming loop, so it overrides any incoming updated_at; the "o"
            // format gives a round-trip ISO 8601 timestamp.
            existing["updated_at"] = JsonSerializer.SerializeToElement(_clock.UtcNow.ToString("o"));
            // Even when the values were read from the fallback path, the result goes to the
            // primary path, and later reads use it.
            AtomicFileWriter.WriteText(_primaryPath, JsonSerializer.Serialize(existing, WriteOpts));
            // The copy is taken inside the lock and shared by the event and the return value.
            mergedSnapshot = new Dictionary<string, JsonElement>(existing, StringComparer.Ordinal);
        }
        // Raised outside the lock, so handlers do not hold up other threads' reads and updates.
        SettingsChanged?.Invoke(mergedSnapshot);
        return mergedSnapshot;
    }

    /// <summary>
    /// Any stored value that is not a JSON boolean, or a missing key, yields defaultValue.
    /// </summary>
    public bool GetBoolSetting(string key, bool defaultValue = false)
    {
        try
        {
            var data = Read();
            if (data.TryGetValue(key, out var el))
            {
                if (el.ValueKind == JsonValueKind.True) return true;
                if (el.ValueKind == JsonValueKind.False) return false;
            }
        }
        catch { }
        return defaultValue;
    }

    /// <summary>Reads the stored backdrop_style setting.</summary>
    public BackdropStyle GetBackdropStyle()
    {
        try
        {
            var data = Read();
            // A string value is used even if it is not a known style; only a missing or non-string
            // value falls through to the legacy flag.
            if (data.TryGetValue("backdrop_style", out var el) && el.ValueKind == JsonValueKind.String)
                return BackdropImagePolicy.ParseStyle(el.GetString());
        }
        catch { }

        // Legacy: ff_backdrop_v2 is deprecated (kept for read compat only).
        return GetBoolSetting("ff_backdrop_v2", false) ? BackdropStyle.AmbientV2 : BackdropStyle.Legacy;
    }

    /// <summary>True when any non-legacy backdrop pipeline is active.</summary>
    public bool IsBackdropV2Enabled() => GetBackdropStyle() != BackdropStyle.Legacy;

    /// <summary>Shell UI language (SSOT audit enum).</summary>
    public string GetLanguageSetting()
    {
        try
        {
            var data = Read();
            if (data.TryGetValue("language", out var el) && el.ValueKind == JsonValueKind.String)
            {
                var s = el.GetString();
                // Returns the value trimmed, and an empty or whitespace-only value counts as
                // unset.
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
        }
        catch { }
        return "auto";
    }

    /// <summary>
    /// Resolution picker (width/height) from the stored settings. Invalid or out-of-range values yield Default.
    /// </summary>
    public Resolution GetTargetResolution()
    {
        try
        {
            var data = Read();
            // Both dimensions must be present and be 32-bit integers, or Default is returned.
            if (data.TryGetValue("width", out var wEl) && data.TryGetValue("height", out var hEl)
                && wEl.ValueKind == JsonValueKind.Number && hEl.ValueKind == JsonValueKind.Number
                && wEl.TryGetInt32(out var w) && hEl.TryGetInt32(out var h))
            {
                // If the schema lacks either key, the indexer throws, and the catch below turns
                // that into Default.
                var wSchema = Schema["width"];
                var hSchema = Schema["height"];
                // These bounds apply only when the schema gives no min/max; for example 1920x1080
                // passes, while 1024x768 returns Default instead of being clamped.
                var low = wSchema.Min ?? 1280;
                var high = wSchema.Max ?? 7680;
                var hLow = hSchema.Min ?? 720;
                var hHigh = hSchema.Max ?? 4320;
                if (w >= low && w <= high && h >= hLow && h <= hHigh) return new Resolution(w, h);
            }
        }
        catch { }
        return Resolution.Default;
    }

    private Dictionary<string, JsonElement> ReadUnlocked(bool throwOnError)
    {
        // The fallback path is read only when the primary file is missing, not when the primary
        // file is corrupt.
        var usePrimaryPath = File.Exists(_primaryPath);
        var path = usePrimaryPath
            ? _primaryPath
            : (!string.IsNullOrWhiteSpace(_fallbackReadPath) && File.Exists(_fallbackReadPath)
                ? _fallbackReadPath
                : null);
        if (path is null) return new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        try
        {
            var text = File.ReadAllText(path, System.Text.Encoding.UTF8);
            // A JSON null document yields an empty dictionary, while a root that is not an object
            // throws.
            var root = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(text);
            return root is not null ? new Dictionary<string, JsonElement>(root, StringComparer.Ordinal) : new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        }
        catch
        {
            if (throwOnError) throw;
            return new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        }
    }
}
