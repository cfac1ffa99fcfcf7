/*
 * Checks that the PC's speakers are muted during a streaming session and restored afterwards,
 * driving SessionJobHost and PcAudioMuteService against TestSpeakers, an in-memory set of render
 * endpoints. The fake keeps mute flags and the default id in a list. Tests move the default
 * through ChangeDefault, which raises the change event the service listens to. They flip the
 * localaudio setting through MoonlightSettingsStore, and the tests expect those updates to take
 * effect while a session is still running.
 */
using System.Text.Json;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Services;
using Xunit;

namespace TvGameLauncher.Tests.SessionJobs;

/// <summary>The PC's render endpoints: a default device, mute states and default-device changes.</summary>
sealed class TestSpeakers : IPcAudioEndpointSystem
{
    private readonly List<AudioEndpointInfo> _endpoints = new();
    public string DefaultId { get; private set; }
    public event Action<AudioEndpointInfo>? DefaultRenderEndpointChanged;

    public TestSpeakers(params AudioEndpointInfo[] endpoints)
    {
        _endpoints.AddRange(endpoints);
        // The first endpoint starts as the default, so an empty argument list throws here.
        DefaultId = endpoints[0].Id;
    }

    /// <summary>
    /// Single throws when the id is unknown or appears twice, so a test asking about a missing
    /// device fails instead of reading false.
    /// </summary>
    public bool IsMuted(string id) => _endpoints.Single(e => e.Id == id).IsMuted;
    public AudioEndpointInfo? GetDefaultRenderEndpoint() => _endpoints.FirstOrDefault(e => e.Id == DefaultId);
    /// <summary>
    /// Returns a copy, so a caller enumerating it is not disturbed when SetEndpointMute replaces an
    /// entry.
    /// </summary>
    public IReadOnlyList<AudioEndpointInfo> GetActiveRenderEndpoints() => _endpoints.ToList();

    public bool SetDefaultRenderEndpoint(string id)
    {
        // An unknown id leaves the default unchanged and reports failure.
        if (_endpoints.All(e => e.Id != id)) return false;
        DefaultId = id;
        return true;
    }

    public bool SetEndpointMute(string id, bool mute)
    {
        int i = _endpoints.FindIndex(e => e.Id == id);
        if (i < 0) return false;
        // Entries are replaced by a copy made with with, rather than changed in place.
        _endpoints[i] = _endpoints[i] with { IsMuted = mute };
        return true;
    }

    /// <summary>The user (or Steam) picks another default device; Windows reports it.</summary>
    public void ChangeDefault(string id)
    {
        // The event is raised only here and not by SetDefaultRenderEndpoint, so when the service
        // restores a default itself it gets no echo of its own change. If the id is unknown, the
        // default stays and the event repeats the current one.
        SetDefaultRenderEndpoint(id);
        DefaultRenderEndpointChanged?.Invoke(GetDefaultRenderEndpoint()!);
    }

    public void Dispose() { }
}

public sealed class PcAudioMuteTests
{
    /// <summary>
    /// "spk" is the starting default. headsetMuted lets a test begin with a device the user had
    /// already muted.
    /// </summary>
    private static TestSpeakers Speakers(bool headsetMuted = false) => new(
        new AudioEndpointInfo("spk", "Speakers (Realtek)", false),
        new AudioEndpointInfo("hs", "Headset", headsetMuted),
        new AudioEndpointInfo("steam", "Speakers (Steam Streaming Speakers)", false));

    private static JsonElement J(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public async Task Speakers_are_muted_while_a_game_session_runs_and_restored_when_it_stops()
    {
        var speakers = Speakers();
        using var host = new SessionJobHost(speakers);

        // Launching a game starts a session, which must mute the default "spk".
        await host.LaunchGameAsync();
        Assert.True(speakers.IsMuted("spk"));

        await host.Coordinator.StopSessionAsync(closeGame: true, keepDisplay: false, reason: "test");
        Assert.False(speakers.IsMuted("spk"));
        Assert.False(host.Processes.GameAlive);
    }

    [Fact]
    public void A_default_changed_mid_session_is_muted_and_a_left_over_steam_default_goes_back_to_it()
    {
        var speakers = Speakers();
        using var dir = new TempDir();
        using var audio = new PcAudioMuteService(speakers, new NullLog(), new MoonlightSettingsStore(dir.File("s.json"), new FixedClock()));

        audio.OnSessionStarted();
        // Moving the default to "hs" mid-session gets it muted too, while moving it to "steam"
        // leaves that endpoint unmuted.
        speakers.ChangeDefault("hs");
        Assert.True(speakers.IsMuted("hs"));
        speakers.ChangeDefault("steam");
        Assert.False(speakers.IsMuted("steam"));

        // Ending the session unmutes both devices it muted and moves the default off "steam" back
        // to "hs", the default chosen before it.
        audio.OnSessionEnded();
        Assert.False(speakers.IsMuted("spk"));
        Assert.False(speakers.IsMuted("hs"));
        Assert.Equal("hs", speakers.DefaultId);

        // Out of a session a default change mutes nothing.
        speakers.ChangeDefault("spk");
        Assert.False(speakers.IsMuted("spk"));
    }

    [Fact]
    public void Localaudio_setting_decides_muting_and_a_device_the_user_muted_stays_muted()
    {
        var speakers = Speakers(headsetMuted: true);
        using var dir = new TempDir();
        var settings = new MoonlightSettingsStore(dir.File("s.json"), new FixedClock());
        settings.Update(new Dictionary<string, JsonElement> { ["localaudio"] = J("true") });
        using var audio = new PcAudioMuteService(speakers, new NullLog(), settings);

        // With localaudio true, the session starts without muting anything.
        audio.OnSessionStarted();
        Assert.False(speakers.IsMuted("spk"));

        // Turning localaudio off mid-session mutes the default at once, without a restart.
        settings.Update(new Dictionary<string, JsonElement> { ["localaudio"] = J("false") });
        Assert.True(speakers.IsMuted("spk"));
        speakers.ChangeDefault("hs");
        // Turning localaudio back on unmutes only "spk", which the service muted. "hs" was muted
        // before the session began, so it stays muted both here and after the session ends.
        settings.Update(new Dictionary<string, JsonElement> { ["localaudio"] = J("true") });
        Assert.False(speakers.IsMuted("spk"));
        Assert.True(speakers.IsMuted("hs"));

        audio.OnSessionEnded();
        Assert.True(speakers.IsMuted("hs"));
    }
}
