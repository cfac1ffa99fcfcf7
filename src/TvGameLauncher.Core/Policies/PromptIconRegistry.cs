using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace TvGameLauncher.Core.Policies;

/// <summary>
/// Prompt-symbol registry backing the on-screen help. Resolves the glyph for each
/// action in the detected input mode (Xbox, PlayStation or remote) and the input
/// signal encoding for each action.
/// </summary>
/// <remarks>
/// Data lives in <c>prompt_icons.json</c>, embedded as an assembly resource; there is
/// no fallback file. A missing embedded resource throws on first use.
/// The only mutable global is the <see cref="Data"/> lazy cache.
/// </remarks>
public static class PromptIconRegistry {
    private const string ResourceName = "TvGameLauncher.Core.prompt_icons.json";

    /// <summary>
    /// Lazy defaults to thread-safe execution, so the JSON is parsed once; if Load throws, the same
    /// exception is rethrown on every later access.
    /// </summary>
    private static readonly Lazy<RegistryData> Data = new(Load);

    private sealed record RegistryData(
        Dictionary<(string Mode, string Action), PromptGlyphSpec> Modes,
        Dictionary<string, PromptSignalSpec> Signals);

    /// <summary>
    /// Resolves the glyph spec for <paramref name="mode"/>/<paramref name="action"/>.
    /// If the normalized mode has no entry for <paramref name="action"/>, the
    /// <c>xbox</c> spec is used; an action unknown there too yields a neutral
    /// <c>?</c>-glyph. Never returns null.
    /// </summary>
    public static PromptGlyphSpec GetSpec(string? mode, string action) {
        var normalized = NormalizeMode(mode);
        // Lookup keys are case-sensitive tuples, so the mode is normalized first and the action
        // must match the JSON key exactly.
        if (Data.Value.Modes.TryGetValue((normalized, action), out var spec)) {
            return spec;
        }
        // Remote or PlayStation entries missing for an action fall back to the Xbox glyph rather
        // than to the neutral placeholder.
        if (Data.Value.Modes.TryGetValue(("xbox", action), out var fallback)) {
            return fallback;
        }
        return new PromptGlyphSpec("?", IsPua: false, Accent: "#e5e5e5", Highlight: "#ffffff", IsPill: false);
    }

    /// <summary>Returns the signal encoding for <paramref name="action"/>, or an empty spec if unknown.</summary>
    public static PromptSignalSpec GetSignal(string action) {
        if (Data.Value.Signals.TryGetValue(action, out var spec)) {
            return spec;
        }
        // A zero mask, empty SDL name, index -1 and no remote keys together mean the action has no
        // signal mapping.
        return new PromptSignalSpec(0, string.Empty, -1, Array.Empty<string>());
    }

    /// <summary>
    /// Maps a raw/unknown mode string to one of the three supported modes; anything other
    /// than <c>playstation</c> or <c>remote</c> (including null) is Xbox.
    /// </summary>
    public static string NormalizeMode(string? mode) {
        if (string.Equals(mode, "playstation", StringComparison.OrdinalIgnoreCase)) {
            return "playstation";
        }
        if (string.Equals(mode, "remote", StringComparison.OrdinalIgnoreCase)) {
            return "remote";
        }
        return "xbox";
    }

    private static RegistryData Load() {
        using var stream = typeof(PromptIconRegistry).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Missing embedded resource '{ResourceName}'.");
        using var doc = JsonDocument.Parse(stream);
        var modes = new Dictionary<(string Mode, string Action), PromptGlyphSpec>();
        // Signal lookups ignore case, unlike glyph lookups, which compare action names exactly.
        var signals = new Dictionary<string, PromptSignalSpec>(StringComparer.OrdinalIgnoreCase);
        foreach (var action in doc.RootElement.GetProperty("actions").EnumerateObject()) {
            var signalEl = action.Value.GetProperty("signals");
            // A null mask string parses as zero, meaning no XInput buttons.
            var xinputHex = signalEl.GetProperty("xinputMask").GetString() ?? "0x0";
            // NumberStyles.HexNumber does not accept a "0x" prefix, so it is stripped first.
            var xinputHexDigits = xinputHex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? xinputHex[2..]
                : xinputHex;
            // A later action whose name differs only in case overwrites the earlier signal entry.
            signals[action.Name] = new PromptSignalSpec(
                ushort.Parse(xinputHexDigits, NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                signalEl.GetProperty("sdlButton").GetString() ?? string.Empty,
                signalEl.GetProperty("w3cIndex").GetInt32(),
                signalEl.GetProperty("remoteKeys")
                    .EnumerateArray()
                    .Select(k => k.GetString())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Select(s => s!)
                    .ToArray());
            var spec = action.Value;
            var modesEl = spec.GetProperty("modes");
            foreach (var mode in modesEl.EnumerateObject()) {
                // A spec may omit the codepoint and carry only a label; with neither
                // the glyph is empty.
                var codepointHex = mode.Value.TryGetProperty("codepoint", out var cpEl)
                    ? cpEl.GetString()
                    : null;
                var label = mode.Value.TryGetProperty("label", out var lblEl)
                    ? lblEl.GetString()
                    : null;
                // A present codepoint always wins over the label; the label is used only when the
                // codepoint is missing or empty.
                var isPua = !string.IsNullOrEmpty(codepointHex);
                // Strip the "0x" prefix before the hex parse, as for the xinput mask above.
                var codepointDigits = codepointHex is not null && codepointHex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? codepointHex[2..]
                    : codepointHex;
                var glyph = isPua
                    ? char.ConvertFromUtf32(int.Parse(codepointDigits!, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                    : label ?? string.Empty;
                // Accent, highlight and shape are required properties, and a missing one throws;
                // only a JSON null falls back to the default colours.
                var accent = mode.Value.GetProperty("accent").GetString() ?? "#e5e5e5";
                var highlight = mode.Value.GetProperty("highlight").GetString() ?? "#ffffff";
                // Any shape other than "pill" is treated as the default rectangle.
                var isPill = string.Equals(mode.Value.GetProperty("shape").GetString(), "pill", StringComparison.OrdinalIgnoreCase);
                modes[(mode.Name, action.Name)] = new PromptGlyphSpec(glyph, isPua, accent, highlight, isPill);
            }
        }
        return new RegistryData(modes, signals);
    }
}
