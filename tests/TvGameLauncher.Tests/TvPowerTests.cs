/*
 * Tests the TV power feature three ways: the HTTP routes on the shared test host against InTestTv,
 * direct WebOsTvPowerService calls for failure statuses, and ControllerTvPowerPolicy fed timed
 * gamepad snapshots. InTestTv is a loopback websocket server that plays the TV's pairing and
 * launch exchange. It records issued keys, every key offered at register, and every launched app
 * id, so tests can check that the service stored the issued key and offered it again on the next
 * connection. A loopback UDP socket stands in for the wake-on-LAN target. Policy tests call Update
 * with increasing times on one instance, since it keeps hold and cooldown state between calls.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;
using Xunit;

namespace TvGameLauncher.Tests;

/// <summary>Job 17: pair with the LG TV, then wake it and open PC Games, through the HTTP routes.</summary>
public sealed class TvPowerTests : ServerHostTests
{
    private async Task<JsonElement> Post(string path, object? body = null)
    {
        // A null body posts with no content; any non-200 status fails the test before parsing.
        var response = body is null ? await _host.Http.PostAsync(path, null) : await _host.Http.PostAsJsonAsync(path, body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task Tv_is_paired_then_woken_and_pc_games_launched()
    {
        await using var tv = await InTestTv.StartAsync();
        // Port 0 lets the OS choose; the chosen port goes into wol_port so the magic packet lands
        // on this socket.
        using var wol = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var wolPort = ((IPEndPoint)wol.Client.LocalEndPoint!).Port;
        await Post("/api/tv-power/settings", new { tv_ip = "127.0.0.1", tv_mac = "a4-36-c7-12-34-56", ssap_port = tv.Port, wol_port = wolPort });

        var pair = await Post("/api/tv-power/pair");
        Assert.Equal("paired", pair.GetProperty("status").GetString());
        // After pairing, the key saved in config is exactly the single key the TV issued.
        var key = _host.ConfigStore.Current.TvPowerShortcut.WebOsClientKey;
        Assert.Equal(tv.IssuedKeys.Single(), key);

        var test = await Post("/api/tv-power/test");
        Assert.Equal("launched", test.GetProperty("status").GetString());
        // The address was saved dash-separated and lowercase, yet the packet must equal the one
        // built from its colon-separated uppercase form.
        Assert.Equal(WebOsSsapProtocol.BuildWolMagicPacket("A4:36:C7:12:34:56"), (await wol.ReceiveAsync()).Buffer);
        // The first register offered no key, which triggered the prompt; the second reused the
        // stored key and paired without one.
        Assert.Equal([null, key], tv.RegisterKeys);
        Assert.Equal([WebOsSsapProtocol.PcGamesAppId], tv.Launched);

        var status = JsonDocument.Parse(await _host.Http.GetStringAsync("/api/tv-power")).RootElement;
        Assert.Equal("launched", status.GetProperty("last_result").GetString());
        Assert.True(status.GetProperty("paired").GetBoolean());
    }

    [Fact]
    public async Task Missing_ip_refused_pairing_and_a_silent_tv_are_reported()
    {
        // A separate store on its own file starts with no TV address and leaves the host's config
        // untouched.
        var store = new ConsoleConfigStore(Path.Combine(_host.DataDir, "svc.json"), Array.Empty<string>());
        var service = new WebOsTvPowerService(store, new NullLog());
        // With no IP set, the call reports tv_ip_missing before touching the network.
        Assert.Equal("tv_ip_missing", (await service.WakeAndLaunchPcGamesAsync("t")).Status);

        await using (var tv = await InTestTv.StartAsync(denyPrompt: true))
        {
            // The service shares this store, so it sees the new address and port on its next call.
            store.UpdateTvPowerShortcut(s => { s.TvIp = "127.0.0.1"; s.SsapPort = tv.Port; });
            var refused = await service.PairTvAsync();
            Assert.Equal("ssap_pair_failed", refused.Status);
            // A refused prompt stores no key.
            Assert.Equal("", store.Current.TvPowerShortcut.WebOsClientKey);
        }

        // Nothing listens on the port now; the retries end when the caller gives up.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        // The token cancels after 2 s, ending the call with a status result rather than an
        // exception.
        var silent = await service.WakeAndLaunchPcGamesAsync("t", cts.Token);
        Assert.Equal("tv_unreachable", silent.Status);
        Assert.False(silent.Success);
    }

    /// <summary>
    /// A fixed start instant; only the offsets added to it matter.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 1, 1, 20, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// A connected pad holding the given buttons.
    /// </summary>
    private static GamepadSnapshot Pad(GamepadButtons buttons = GamepadButtons.None) => new(true, buttons);

    [Fact]
    public void Wake_fires_once_after_the_hold_time_of_guide_or_of_start_and_select()
    {
        foreach (var (mode, held) in new[] { ("guide_hold", GamepadButtons.Guide), ("start_select_hold", GamepadButtons.Start | GamepadButtons.Back) })
        {
            var cfg = new TvPowerShortcutConfig { TriggerOnConnect = false, GuideHoldMs = 1200, ShortcutMode = mode };
            var policy = new ControllerTvPowerPolicy();
            // Update takes the time, connected-controller count, pad state, the idle flag, the TV
            // UI subscription flag and the config.
            ControllerTvPowerTrigger At(int ms, GamepadButtons b) => policy.Update(T0.AddMilliseconds(ms), 1, Pad(b), true, false, cfg);
            Assert.Equal(ControllerTvPowerTrigger.None, At(0, GamepadButtons.None));
            Assert.Equal(ControllerTvPowerTrigger.None, At(100, held));
            Assert.Equal(ControllerTvPowerTrigger.None, At(1299, held));
            // The hold starts at 100 ms and lasts 1200 ms, so it fires at 1300 and not at 1299.
            Assert.Equal(ControllerTvPowerTrigger.GuideButtonHeld, At(1300, held));
            // Holding on does not fire again; the trigger is once per hold.
            Assert.Equal(ControllerTvPowerTrigger.None, At(4000, held));
        }

        // In chord mode, Guide alone never fires, however long it is held.
        var chord = new TvPowerShortcutConfig { ShortcutMode = "start_select_hold", GuideHoldMs = 500 };
        var guideOnly = new ControllerTvPowerPolicy();
        for (var ms = 0; ms <= 3000; ms += 100)
            Assert.Equal(ControllerTvPowerTrigger.None, guideOnly.Update(T0.AddMilliseconds(ms), 1, Pad(GamepadButtons.Guide), true, false, chord));
    }

    [Fact]
    public void Connect_wakes_the_tv_again_only_after_the_cooldown()
    {
        var cfg = new TvPowerShortcutConfig { CooldownSeconds = 10 };
        var policy = new ControllerTvPowerPolicy();
        // Any positive count gets a connected pad, and zero gets a disconnected one.
        ControllerTvPowerTrigger At(double s, int connected) => policy.Update(T0.AddSeconds(s), connected, connected > 0 ? Pad() : GamepadSnapshot.Disconnected, true, false, cfg);
        Assert.Equal(ControllerTvPowerTrigger.None, At(0, 0));
        // The first connection fires.
        Assert.Equal(ControllerTvPowerTrigger.ControllerConnected, At(1, 1));
        // A second controller joining does not.
        Assert.Equal(ControllerTvPowerTrigger.None, At(1.5, 2));
        Assert.Equal(ControllerTvPowerTrigger.None, At(2, 0));
        // Reconnecting at 5 s is within 10 s of the wake at 1 s, so it is suppressed.
        Assert.Equal(ControllerTvPowerTrigger.None, At(5, 1));
        Assert.Equal(ControllerTvPowerTrigger.None, At(10, 0));
        // 11.5 s is 10.5 s after the wake at 1 s, past the cooldown, so it fires.
        Assert.Equal(ControllerTvPowerTrigger.ControllerConnected, At(11.5, 1));
    }

    [Theory]
    [InlineData(false, false, true)]
    [InlineData(true, true, true)]
    [InlineData(true, false, false)]
    public void No_wake_while_a_session_runs_the_tv_ui_listens_or_it_is_off(bool idle, bool tvUiSubscribed, bool enabled)
    {
        // Each case blocks wake one way: a session running (idle false), the TV UI subscribed, or
        // the feature disabled.
        var cfg = new TvPowerShortcutConfig { Enabled = enabled, GuideHoldMs = 500 };
        var policy = new ControllerTvPowerPolicy();
        // Starts disconnected, so the connection at 100 ms is a connect event; it fires no more
        // than the held Guide does.
        policy.Update(T0, 0, GamepadSnapshot.Disconnected, idle, tvUiSubscribed, cfg);
        for (var ms = 100; ms <= 2000; ms += 100)
            Assert.Equal(ControllerTvPowerTrigger.None, policy.Update(T0.AddMilliseconds(ms), 1, Pad(GamepadButtons.Guide), idle, tvUiSubscribed, cfg));
    }

    /// <summary>A small SSAP server: PROMPT pairing that issues a key, known keys accepted, launches recorded.</summary>
    private sealed class InTestTv : IAsyncDisposable
    {
        /// <summary>
        /// Set in StartAsync.
        /// </summary>
        private WebApplication _app = null!;
        public int Port { get; private set; }
        public bool DenyPrompt { get; private init; }
        public List<string> IssuedKeys { get; } = new();
        public List<string?> RegisterKeys { get; } = new();
        public List<string> Launched { get; } = new();

        public static async Task<InTestTv> StartAsync(bool denyPrompt = false)
        {
            var tv = new InTestTv { DenyPrompt = denyPrompt };
            // The port is picked before the server binds, so Port is known as soon as StartAsync
            // returns.
            tv.Port = FreePort();
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls($"http://127.0.0.1:{tv.Port}");
            tv._app = builder.Build();
            tv._app.UseWebSockets();
            // Every request goes to ServeAsync, which upgrades it to a websocket.
            tv._app.Run(tv.ServeAsync);
            await tv._app.StartAsync();
            return tv;
        }

        private async Task ServeAsync(HttpContext ctx)
        {
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            // Each message is parsed from the bytes of a single receive into this 16 KB buffer.
            var buffer = new byte[16384];
            try { await ConverseAsync(ws, buffer); }
            catch (WebSocketException) { } // the service drops the socket without a close handshake
        }

        private async Task ConverseAsync(WebSocket ws, byte[] buffer)
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) return;
                using var doc = JsonDocument.Parse(buffer.AsMemory(0, r.Count));
                var msg = doc.RootElement;
                var id = msg.GetProperty("id").GetString();
                var payload = msg.GetProperty("payload");
                // Register messages drive pairing; every other message is treated as a launch
                // request.
                if (msg.GetProperty("type").GetString() == "register")
                {
                    var key = payload.TryGetProperty("client-key", out var k) ? k.GetString() : null;
                    RegisterKeys.Add(key);
                    // An absent or unknown key goes through the prompt path.
                    if (key is null || !IssuedKeys.Contains(key))
                    {
                        // The PROMPT response goes out first, as a TV sends it before the user
                        // answers.
                        await Send(ws, new { type = "response", id, payload = new { pairingType = "PROMPT", returnValue = true } });
                        // When denying, an error follows the prompt and no key is issued; the loop
                        // waits for the next message.
                        if (DenyPrompt) { await Send(ws, new { type = "error", id, error = "403 User denied access" }); continue; }
                        // Issues a new key of 32 hex digits ("N" format) and remembers it for
                        // later registers.
                        IssuedKeys.Add(key = Guid.NewGuid().ToString("N"));
                    }
                    // A known key, or a newly issued one, is confirmed with a registered message
                    // that carries it.
                    await Send(ws, new { type = "registered", id, payload = new Dictionary<string, object> { ["client-key"] = key } });
                }
                else
                {
                    // The requested app id comes from the payload's id, not from the message id.
                    Launched.Add(payload.GetProperty("id").GetString()!);
                    await Send(ws, new { type = "response", id, payload = new { returnValue = true } });
                }
            }
        }

        private static Task Send(WebSocket ws, object msg) =>
            ws.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(msg)), WebSocketMessageType.Text, true, CancellationToken.None);

        /// <summary>
        /// Stops the server and releases its port.
        /// </summary>
        public async ValueTask DisposeAsync() => await _app.DisposeAsync();
    }
}
