/*
 * Covers gamepad input in two layers. Over the server host, the SSE endpoint is checked: each
 * role's stream gets only the actions published for it, and subscribers are counted in the
 * diagnostics export until they disconnect. With no controllers, the list is empty and a ping is
 * not found. GamepadBridgePolicy is then tested alone by feeding it snapshots at fixed millisecond
 * offsets and comparing the action lists it returns. These cover held-direction repeat timing,
 * press and release edges with baselining of buttons already held, and when a Guide tap opens the
 * stream overlay.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;
using Xunit;

namespace TvGameLauncher.Tests;

/// <summary>Job 18: gamepad actions to the TV UI and stream overlay, and the bridge policy's edges and repeats.</summary>
public sealed class GamepadNavigationTests : ServerHostTests
{
    /// <summary>
    /// Reads lines until one starts with "data:", skipping the retry line and blank separators. It
    /// then parses the JSON after the prefix and returns its Action string.
    /// </summary>
    private static async Task<string> NextData(StreamReader reader)
    {
        string? line;
        while ((line = await reader.ReadLineAsync()) is not null && !line.StartsWith("data:")) { }
        return JsonDocument.Parse(line!["data:".Length..]).RootElement.GetProperty("Action").GetString()!;
    }

    [Fact]
    public async Task Each_role_gets_only_its_actions_and_subscribers_are_counted_until_they_leave()
    {
        var hub = _host.GamepadHub;
        // ResponseHeadersRead makes GetAsync return once headers arrive instead of buffering a
        // response that never ends.
        var tvUi = await _host.Http.GetAsync("/api/gamepad/stream", HttpCompletionOption.ResponseHeadersRead);
        var stream = await _host.Http.GetAsync("/api/gamepad/stream?role=stream", HttpCompletionOption.ResponseHeadersRead);
        using var tvUiReader = new StreamReader(await tvUi.Content.ReadAsStreamAsync());
        using var streamReader = new StreamReader(await stream.Content.ReadAsStreamAsync());
        // Each stream opens with a reconnect hint before any event.
        Assert.Equal("retry: 2000", await tvUiReader.ReadLineAsync());
        Assert.Equal("retry: 2000", await streamReader.ReadLineAsync());

        var export = JsonDocument.Parse(await _host.Http.GetStringAsync("/api/diagnostics/export")).RootElement.GetProperty("gamepad");
        Assert.Equal(1, export.GetProperty("tv_ui_subscribers").GetInt32());
        Assert.Equal(1, export.GetProperty("stream_subscribers").GetInt32());

        // This action targets only the stream role, while the next Publish uses the default
        // target; each reader then sees only its own action.
        hub.Publish("open_overlay", targetRole: GamepadStreamRole.Stream);
        hub.Publish("down");
        Assert.Equal("open_overlay", await NextData(streamReader));
        Assert.Equal("down", await NextData(tvUiReader));
        hub.Publish("low_battery:1:10", "pc-battery", GamepadStreamRole.Stream);
        hub.Publish("confirm");
        Assert.Equal("low_battery:1:10", await NextData(streamReader));
        Assert.Equal("confirm", await NextData(tvUiReader));

        // Disposing the responses closes both connections. The server drops its subscribers
        // asynchronously, so the loop polls up to 50 times, 100 ms apart, for at most 5 s.
        tvUi.Dispose();
        stream.Dispose();
        for (var i = 0; i < 50 && (hub.HasSubscribers || hub.HasStreamSubscribers); i++) await Task.Delay(100);
        Assert.Equal(0, hub.SubscriberCount + hub.StreamSubscriberCount);
    }

    [Fact]
    public async Task With_no_pads_the_list_is_empty_and_a_ping_is_not_found()
    {
        var list = JsonDocument.Parse(await _host.Http.GetStringAsync("/api/gamepad/controllers")).RootElement;
        Assert.Equal(0, list.GetProperty("connected_count").GetInt32());
        Assert.Empty(list.GetProperty("controllers").EnumerateArray());
        // An id that matches no connected controller gives 404.
        var ping = await _host.Http.PostAsJsonAsync("/api/gamepad/ping", new { id = "xinput:0" });
        Assert.Equal(HttpStatusCode.NotFound, ping.StatusCode);
    }

    /// <summary>
    /// A fixed UTC base makes the millisecond offsets passed to the policy the only thing that
    /// changes between calls.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 1, 1, 20, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Every snapshot is marked connected; only buttons and stick axes vary.
    /// </summary>
    private static GamepadSnapshot Pad(GamepadButtons b = GamepadButtons.None, float x = 0, float y = 0) => new(true, b, x, y);

    [Fact]
    public void Held_direction_repeats_after_the_initial_delay_then_at_the_interval()
    {
        var policy = new GamepadBridgePolicy();
        IReadOnlyList<string> At(int ms, GamepadSnapshot pad) => policy.Update(T0.AddMilliseconds(ms), pad, hasTvSubscribers: true);
        Assert.Empty(At(0, Pad()));
        // The first press gives the direction plus any_button.
        Assert.Equal(["down", "any_button"], At(10, Pad(GamepadButtons.DpadDown)));
        Assert.Empty(At(369, Pad(GamepadButtons.DpadDown)));
        // The first repeat comes 360 ms after the press at 10 ms; 369 is still too early.
        Assert.Equal(["down"], At(370, Pad(GamepadButtons.DpadDown)));
        Assert.Empty(At(509, Pad(GamepadButtons.DpadDown)));
        // Later repeats come every 140 ms: 370 plus 140 is 510, and 509 gives nothing.
        Assert.Equal(["down"], At(510, Pad(GamepadButtons.DpadDown)));
        // Releasing at 520 ends the repeat and emits nothing.
        Assert.Empty(At(520, Pad()));
        // A stick y of 0.6 counts as up and, as a new press, adds any_button.
        Assert.Equal(["up", "any_button"], At(530, Pad(y: 0.6f)));
        // Moving the stick from up to left emits just "left", with no any_button.
        Assert.Equal(["left"], At(540, Pad(x: -0.6f)));
    }

    [Fact]
    public void Buttons_give_press_and_release_edges_and_held_ones_are_baselined()
    {
        var policy = new GamepadBridgePolicy();
        IReadOnlyList<string> At(int ms, GamepadButtons b, bool tvUi = true) => policy.Update(T0.AddMilliseconds(ms), Pad(b), tvUi);
        // A held at the very first sample is taken as the baseline, so no press is emitted at 0 or
        // 20.
        Assert.Empty(At(0, GamepadButtons.A));
        Assert.Empty(At(20, GamepadButtons.A));
        // Releasing a baselined button still gives its release edge.
        Assert.Equal(["confirm_up"], At(40, GamepadButtons.None));
        Assert.Equal(["confirm", "confirm_down", "any_button"], At(60, GamepadButtons.A));
        // Guide pressed while A is held gives only any_button, with no home_down.
        Assert.Equal(["any_button"], At(80, GamepadButtons.A | GamepadButtons.Guide));
        // Both releases are reported in one update.
        Assert.Equal(["confirm_up", "home_up"], At(100, GamepadButtons.None));
        Assert.Equal(["home_down", "any_button"], At(120, GamepadButtons.Guide));
        // With no TV UI subscriber nothing is emitted, and the Guide release at 140 is not
        // reported later.
        Assert.Empty(At(140, GamepadButtons.B, tvUi: false));
        // B was already held when the subscriber returned, so it is not reported as a new press;
        // only its release at 180 is.
        Assert.Empty(At(160, GamepadButtons.B));
        Assert.Equal(["back_up"], At(180, GamepadButtons.None));
    }

    [Fact]
    public void Guide_tap_opens_the_stream_overlay_but_a_chord_or_pointer_move_does_not()
    {
        var policy = new GamepadBridgePolicy();
        IReadOnlyList<string> At(int ms, GamepadButtons b, bool moved = false, bool open = false) =>
            policy.UpdateStreamOverlay(T0.AddMilliseconds(ms), Pad(b), hasStreamSubscribers: true, isSessionActive: true, isOverlayOpen: open, pointerMoved: moved);
        Assert.Empty(At(0, GamepadButtons.None));
        Assert.Empty(At(20, GamepadButtons.Guide));
        // A Guide press followed by a release with nothing else held opens the overlay on the
        // release.
        Assert.Equal(["open_overlay"], At(40, GamepadButtons.None));
        Assert.Empty(At(60, GamepadButtons.Guide));
        Assert.Empty(At(80, GamepadButtons.Guide, moved: true));
        // Moving the pointer while Guide is held cancels the tap, so the release at 100 gives
        // nothing.
        Assert.Empty(At(100, GamepadButtons.None));
        Assert.Empty(At(120, GamepadButtons.Guide | GamepadButtons.RightShoulder));
        // A chord with RightShoulder likewise gives nothing on release.
        Assert.Empty(At(140, GamepadButtons.None));
        Assert.Empty(At(160, GamepadButtons.None, open: true));
        // With the overlay open, navigation goes to it: D-pad down and A come out as "down" then
        // "confirm".
        Assert.Equal(["down", "confirm"], At(180, GamepadButtons.A | GamepadButtons.DpadDown, open: true));
    }
}
