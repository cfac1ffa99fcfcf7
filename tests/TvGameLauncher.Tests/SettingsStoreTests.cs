/*
 * Tests the settings layer on disk. For MoonlightSettingsStore it covers the per-key schema,
 * update, reload and change event, and the backdrop style choice; it also covers the prompt icon
 * lookup. For ConsoleConfigStore it covers save, load, pairing and the handling of an unreadable
 * file. TempDir gives each test its own folder and FixedClock a constant time, so a store can be
 * reopened on the same path to check what was persisted.
 */
using System.Text.Json;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Library.Artwork;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;
using Xunit;

namespace TvGameLauncher.Tests;

public sealed class TempDir : IDisposable
{
    /// <summary>
    /// Unique per instance, and deleted along with everything in it on Dispose.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("tvgl-tests-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

sealed class FixedClock : IClock
{
    /// <summary>
    /// The time is constant and delays finish at once, so nothing in a store waits or varies
    /// between runs.
    /// </summary>
    public DateTime UtcNow => new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
    public Task DelayAsync(TimeSpan delay, CancellationToken ct = default) => Task.CompletedTask;
}

public class MoonlightSettingsStoreTests
{
    static JsonElement J(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Returns the normalised value as raw JSON text. result carries nothing meaningful when
    /// normalisation fails.
    /// </summary>
    static bool Normalize(string key, string json, out string result)
    {
        var ok = MoonlightSettingsStore.TryNormalizeValue(key, J(json), out var el);
        result = ok ? el.GetRawText() : "";
        return ok;
    }

    /// <summary>
    /// Out-of-range sizes are clamped rather than refused: width 9000 becomes 7680 and height 100
    /// becomes 720.
    /// </summary>
    [Theory]
    [InlineData("width", "1920", "1920")]
    [InlineData("width", "9000", "7680")]
    [InlineData("height", "100", "720")]
    [InlineData("codec", "\"hevc\"", "\"hevc\"")]
    [InlineData("localaudio", "true", "true")]
    public void Schema_keeps_or_clamps_valid_values(string key, string raw, string expected)
    {
        Assert.True(Normalize(key, raw, out var result));
        Assert.Equal(expected, result);
    }

    /// <summary>
    /// These are refused rather than clamped: fps 61, a fractional width, a codec outside the
    /// allowed set, an hdr given as a string, and any unknown key.
    /// </summary>
    [Theory]
    [InlineData("fps", "61")]
    [InlineData("width", "1920.5")]
    [InlineData("codec", "\"mpeg2\"")]
    [InlineData("hdr", "\"yes\"")]
    [InlineData("no_such_key", "1")]
    public void Schema_refuses_invalid_values(string key, string raw)
    {
        Assert.False(Normalize(key, raw, out _));
    }

    [Fact]
    public void Update_persists_normalised_values_that_the_getters_read()
    {
        using var dir = new TempDir();
        var path = dir.File("moonlight_settings.json");
        var store = new MoonlightSettingsStore(path, new FixedClock());
        Dictionary<string, JsonElement>? changed = null;
        store.SettingsChanged += s => changed = s;

        // The unknown "bogus" key is dropped. The rest are normalised, saved and announced through
        // SettingsChanged.
        store.Update(new Dictionary<string, JsonElement>
        {
            ["backdrop_style"] = J("\"soft_dark\""),
            ["width"] = J("1920"),
            ["height"] = J("1080"),
            ["localaudio"] = J("true"),
            ["language"] = J("\"pl\""),
            ["bogus"] = J("1"),
        });

        // A second store on the same path proves the values were written to disk, not just held in
        // memory.
        var reloaded = new MoonlightSettingsStore(path, new FixedClock());
        Assert.Equal(BackdropStyle.SoftDark, reloaded.GetBackdropStyle());
        Assert.Equal(new Resolution(1920, 1080), reloaded.GetTargetResolution());
        Assert.True(reloaded.GetBoolSetting("localaudio"));
        Assert.Equal("pl", reloaded.GetLanguageSetting());
        Assert.False(reloaded.Read().ContainsKey("bogus"));
        Assert.NotNull(changed);
        // The event hands over the stored map, with localaudio as a JSON boolean.
        Assert.True(changed!["localaudio"].GetBoolean());
    }

    [Fact]
    public void Deprecated_backdrop_flag_still_selects_v2()
    {
        using var dir = new TempDir();
        var store = new MoonlightSettingsStore(dir.File("s.json"), new FixedClock());
        // With nothing stored the style is Legacy, and the old ff_backdrop_v2 flag alone switches
        // it to AmbientV2.
        Assert.Equal(BackdropStyle.Legacy, store.GetBackdropStyle());

        store.Update(new Dictionary<string, JsonElement> { ["ff_backdrop_v2"] = J("true") });
        Assert.Equal(BackdropStyle.AmbientV2, store.GetBackdropStyle());
    }

    [Fact]
    public void Prompt_icons_resolve_glyphs_and_signals()
    {
        // Actions map to gamepad button masks, and each controller family, or "remote", maps an
        // action to the glyph it shows.
        Assert.Equal((ushort)GamepadButtons.A, PromptIconRegistry.GetSignal("confirm").XinputMask);
        Assert.Equal((ushort)GamepadButtons.Guide, PromptIconRegistry.GetSignal("home").XinputMask);
        Assert.Equal("Cross", PromptIconRegistry.GetSpec("PlayStation", "confirm").Glyph);
        Assert.Equal("X", PromptIconRegistry.GetSpec("remote", "backspace").Glyph);
    }
}

public class ConsoleConfigStoreTests
{
    [Fact]
    public void Saved_config_loads_back_and_bad_ports_are_repaired()
    {
        using var dir = new TempDir();
        var path = dir.File("config.json");
        var store = new ConsoleConfigStore(path, []);
        var cfg = store.Current;
        cfg.ServerName = "Living room";
        // 48000 is not kept: after the reload the port reads 48098, as the assertion below
        // expects.
        cfg.DiscoveryPort = 48000;
        cfg.TvPowerShortcut.GuideHoldMs = 900;
        store.Save(cfg);
        // AddPairedClient saves on its own and trims the spaces around the name.
        var client = store.AddPairedClient("  LG C3 ", DateTime.UtcNow);

        var loaded = new ConsoleConfigStore(path, []).Current;
        Assert.Equal("Living room", loaded.ServerName);
        Assert.Equal(48098, loaded.DiscoveryPort);
        Assert.Equal(900, loaded.TvPowerShortcut.GuideHoldMs);
        var paired = Assert.Single(loaded.PairedClients);
        Assert.Equal((client.ClientId, "LG C3"), (paired.ClientId, paired.Name));

        // Removal is saved too, so a fresh store on the same file sees no clients.
        Assert.True(new ConsoleConfigStore(path, []).RemovePairedClient(client.ClientId));
        Assert.Empty(new ConsoleConfigStore(path, []).Current.PairedClients);

        // A file that fails to load (here one field of the wrong type) is not overwritten with defaults.
        store.AddPairedClient("LG C3", DateTime.UtcNow);
        // Relies on the saved file containing this exact text. If the formatting changed, Replace
        // would find nothing, the file would still load, and the Empty assertion below would fail.
        var unreadable = File.ReadAllText(path).Replace("\"tv_perf_diagnostics\": false", "\"tv_perf_diagnostics\": \"yes\"");
        File.WriteAllText(path, unreadable);
        // A store over the broken file shows no paired clients and leaves the file exactly as it
        // was.
        Assert.Empty(new ConsoleConfigStore(path, []).Current.PairedClients);
        Assert.Equal(unreadable, File.ReadAllText(path));
    }
}
