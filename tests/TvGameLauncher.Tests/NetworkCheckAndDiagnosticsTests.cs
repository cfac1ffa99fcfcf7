/*
 * Exercises the launcher's network-quality and diagnostics features end to end: a UDP probe client
 * measured against a probe server on loopback, the LAN discovery responder, the HTTP flow in which
 * a network check is requested, evaluated and exported, redaction in the diagnostics export and
 * log endpoint, TV telemetry intake, and the perf-diagnostics toggle. The HTTP tests run against
 * the shared server host inherited from ServerHostTests, reaching it through Http, Json and _host.
 * The UDP tests bind their own sockets on port 0 and read the chosen port back through BoundPort.
 * The auto-profile and sanitizer theories call the pure policy and sanitizer methods directly with
 * tabulated inputs and expected outputs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;
using TvGameLauncher.Server;
using Xunit;

namespace TvGameLauncher.Tests;

/// <summary>Issue 10: network check, LAN discovery, diagnostics export and TV telemetry.</summary>
public sealed class NetworkCheckAndDiagnosticsTests : ServerHostTests
{
    [Fact]
    public async Task Probe_client_measures_the_probe_server_over_udp()
    {
        // Port 0 lets the OS pick a free port, and loopbackOnly keeps the socket off the LAN.
        // Start must run before BoundPort is read.
        using var server = new UdpNetworkProbeServer(new NullLog(), probePort: 0, loopbackOnly: true);
        server.Start();
        // Ten pings 5 ms apart and a 300 ms burst capped at 20 Mbps keep the measurement short.
        var metrics = await UdpNetworkProbeClient.MeasureAsync(new IPEndPoint(IPAddress.Loopback, server.BoundPort),
            pingCount: 10, pingIntervalMs: 5, burstDurationMs: 300, maxSendRateMbps: 20);
        Assert.Equal("udp", metrics.ProbeTransport);
        // The bounds are loose because loopback timing varies: any RTT under 999 ms and any
        // nonzero bandwidth pass.
        Assert.True(metrics.RttMs < 999, $"rtt {metrics.RttMs}");
        Assert.True(metrics.BandwidthMbps > 0, $"bandwidth {metrics.BandwidthMbps}");
    }

    [Fact]
    public async Task Discovery_datagram_gets_the_announce_with_name_and_port()
    {
        // The name is saved to the store before the responder is built, and the responder is given
        // the store itself.
        var cfg = _host.ConfigStore.Current;
        cfg.ServerName = "Living Room PC";
        _host.ConfigStore.Save(cfg);
        using var responder = new LanDiscoveryResponder(_host.ConfigStore, new NullLog(), discoveryPort: 0, loopbackOnly: true);
        responder.Start();
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var target = new IPEndPoint(IPAddress.Loopback, responder.BoundPort);
        // The shell may set TV_LAUNCHER_PORT (the README's runs do): without it the config's port is announced.
        var shellPort = Environment.GetEnvironmentVariable("TV_LAUNCHER_PORT");
        // Clearing the variable makes the first announce fall back to cfg.Port.
        Environment.SetEnvironmentVariable("TV_LAUNCHER_PORT", null);
        try
        {
            // A reply to this junk datagram would be queued. The read at the second phase would
            // then get it and its cfg.Port instead of 41234, so that assertion also checks that
            // non-magic datagrams are ignored.
            await udp.SendAsync(Encoding.UTF8.GetBytes("not a probe"), target);
            // The magic followed by extra text is still answered.
            await udp.SendAsync(Encoding.UTF8.GetBytes(LanDiscoveryResponder.DiscoverMagic + " tv"), target);
            // One 5-second token bounds both receives together, not each one separately.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var reply = JsonDocument.Parse((await udp.ReceiveAsync(timeout.Token)).Buffer).RootElement;
            Assert.Equal(LanDiscoveryResponder.AnnounceType, reply.GetProperty("type").GetString());
            Assert.Equal("Living Room PC", reply.GetProperty("server_name").GetString());
            Assert.Equal(cfg.Port, reply.GetProperty("port").GetInt32());

            // The daemon serves HTTP on TV_LAUNCHER_PORT when it is set, so that port is announced.
            Environment.SetEnvironmentVariable("TV_LAUNCHER_PORT", "41234");
            // The bare magic, with no suffix, is also answered, and the port now comes from the
            // environment.
            await udp.SendAsync(Encoding.UTF8.GetBytes(LanDiscoveryResponder.DiscoverMagic), target);
            reply = JsonDocument.Parse((await udp.ReceiveAsync(timeout.Token)).Buffer).RootElement;
            Assert.Equal(41234, reply.GetProperty("port").GetInt32());
        }
        finally
        {
            // The shell's value is restored even when an assertion fails, so later tests in the
            // same process see it unchanged.
            Environment.SetEnvironmentVariable("TV_LAUNCHER_PORT", shellPort);
        }
    }

    [Fact]
    public async Task Network_check_request_is_shown_to_the_tv_until_its_evaluation_is_recorded_and_exported()
    {
        // The TV has not polled yet, so no check can be requested.
        Assert.False((await Json(await Http.PostAsync("/api/network/request-check", null))).GetProperty("ok").GetBoolean());
        // A status poll tagged client=tv marks the TV as seen. Only after that does request-check
        // return a requestId.
        await Http.GetAsync("/api/status?client=tv");
        var id = (await Json(await Http.PostAsync("/api/network/request-check", null))).GetProperty("requestId").GetString();
        // The pending id is published in the general status, where the TV picks it up on its next
        // poll.
        Assert.Equal(id, (await Json(await Http.GetAsync("/api/status"))).GetProperty("pending_network_check_id").GetString());

        // Posting measured metrics returns a record that echoes the metrics and carries a
        // recommendation. The same post also clears the pending request.
        var record = await Json(await Http.PostAsJsonAsync("/api/network/evaluate",
            new { bandwidth_mbps = 420.5, rtt_ms = 2.0, jitter_ms = 0.5, packet_loss_pct = 0.0, client_name = "TV" }));
        Assert.Equal(420.5, record.GetProperty("metrics").GetProperty("bandwidth_mbps").GetDouble());
        Assert.True(record.GetProperty("recommendation").GetProperty("bitrate_kbps").GetInt32() > 0);
        // After evaluation the field is present as JSON null, not removed.
        Assert.Equal(JsonValueKind.Null, (await Json(await Http.GetAsync("/api/status"))).GetProperty("pending_network_check_id").ValueKind);
        Assert.Equal("TV", (await Json(await Http.GetAsync("/api/network/status"))).GetProperty("lastCheck").GetProperty("client_name").GetString());

        // The export is served as a download, and its body includes the last check's bandwidth.
        var export = await Http.GetAsync("/api/diagnostics/export");
        Assert.Equal("attachment", export.Content.Headers.ContentDisposition?.DispositionType);
        Assert.Contains("420.5", await export.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Export_carries_no_secret_of_the_config_or_the_log()
    {
        // Every sensitive value below carries the same marker substring or a user-folder path.
        // That lets one DoesNotContain per marker cover the config, the paired client and the log.
        var cfg = _host.ConfigStore.Current;
        cfg.Integrations.HomeAssistant.Enabled = true;
        cfg.Integrations.HomeAssistant.WebhookUrl = "http://ha.lan:8123/api/webhook/hook-s3cr3t";
        cfg.TvPowerShortcut.WebOsClientKey = "tv-client-key-s3cr3t";
        cfg.HaGamesDir = @"C:\Users\alice\ha\www\games";
        _host.ConfigStore.Save(cfg);
        // Completing a pairing stores a client with its token in the config, which the export must
        // reduce to a count.
        _host.Pairing.CompletePairing(_host.Pairing.StartPairing().Pin, "TV");
        // The log is written straight into DataDir with a token in a URL query and a pair_token
        // JSON field.
        File.WriteAllText(Path.Combine(_host.DataDir, "launcher.log"),
            "[ha] POST http://ha.lan/api?token=tok-s3cr3t from C:\\Users\\alice\\x\n[pair] {\"pair_token\":\"pt-s3cr3t\"}\n");

        var export = await (await Http.GetAsync("/api/diagnostics/export")).Content.ReadAsStringAsync();
        // The whole export is checked as one string, covering both the config section and the
        // embedded log.
        Assert.DoesNotContain("s3cr3t", export);
        Assert.DoesNotContain("alice", export);
        var config = JsonDocument.Parse(export).RootElement.GetProperty("config");
        // In place of the webhook URL the export reports only whether one is set, and it reports
        // paired clients only as a count.
        Assert.True(config.GetProperty("ha_webhook_configured").GetBoolean());
        Assert.Equal(1, config.GetProperty("paired_clients_count").GetInt32());
        // /api/logs applies the same redaction: the key stays and only its value is replaced.
        var logs = (await Json(await Http.GetAsync("/api/logs"))).GetProperty("lines").ToString();
        Assert.Contains("token=[REDACTED]", logs);
        Assert.DoesNotContain("s3cr3t", logs);
    }

    [Fact]
    public async Task Tv_events_and_client_errors_reach_the_export_and_oversized_batches_are_refused()
    {
        // The second event has a whitespace-only action and is dropped, so only one of the two is
        // accepted.
        var accepted = await Json(await Http.PostAsJsonAsync("/api/diagnostics/tv-events", new
        {
            user_agent = "webOS TV", app_version = "2.1.0",
            events = new object[] { new { category = "perf", action = "launch_to_stream", duration_ms = 5400 }, new { category = "ui", action = " " } },
        }));
        Assert.Equal(1, accepted.GetProperty("accepted").GetInt32());
        // A client-error post is also recorded as a TV event. It appears in the export as
        // moonlight_error, after the perf event, in arrival order.
        await Http.PostAsJsonAsync("/api/client-error", new { source = "moonlight", game = "Dota 2", error = "decoder lost", errno = -5 });

        var tv = JsonDocument.Parse(await (await Http.GetAsync("/api/diagnostics/export")).Content.ReadAsStringAsync())
            .RootElement.GetProperty("tv_client");
        Assert.Equal("2.1.0", tv.GetProperty("app_version").GetString());
        var actions = tv.GetProperty("events").EnumerateArray().Select(e => e.GetProperty("action").GetString()).ToArray();
        Assert.Equal(new[] { "launch_to_stream", "moonlight_error" }, actions);

        // An action string of 33 × 1024 characters is expected to exceed the endpoint's body limit
        // and draw 413.
        var big = "{\"events\":[{\"action\":\"" + new string('x', 33 * 1024) + "\"}]}";
        var refused = await Http.PostAsync("/api/diagnostics/tv-events", new StringContent(big, Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, refused.StatusCode);
    }

    [Fact]
    public async Task Tv_perf_diagnostics_toggle_is_stored_in_the_config_and_shown_in_status()
    {
        // Turning the toggle on is written to the config store and shown as tv_perf_diagnostics in
        // status.
        var toggled = await Json(await Http.PostAsJsonAsync("/api/diagnostics/tv-perf/settings", new { enabled = true }));
        Assert.True(toggled.GetProperty("enabled").GetBoolean());
        Assert.True(_host.ConfigStore.Current.TvPerfDiagnostics);
        Assert.True((await Json(await Http.GetAsync("/api/status"))).GetProperty("tv_perf_diagnostics").GetBoolean());
        // A string value for enabled is rejected with 400 rather than being coerced to a boolean.
        await Json(await Http.PostAsJsonAsync("/api/diagnostics/tv-perf/settings", new { enabled = "yes" }), HttpStatusCode.BadRequest);
    }

    /// <summary>
    /// The defaults describe a clean wired link over UDP. The record's constructor order differs
    /// from the parameters: transport comes before link, and the TV connection comes last.
    /// </summary>
    private static NetworkProbeMetrics Metrics(double mbps, double rtt = 2, double jitter = 1, double loss = 0,
        string pc = "ethernet", string tv = "ethernet", string transport = "udp", int? link = null) =>
        new(mbps, rtt, jitter, loss, pc, transport, link, tv);

    /// <summary>
    /// Each row lists the metrics followed by the expected grade, width, fps and kbps. At 800 Mbps,
    /// 640 Mbps would be usable, yet the rows expect 150,000 kbps, so the expected bitrate tops out
    /// there. At 2 Mbps (1.6 usable) the expected 3,000 kbps sits above what is usable, which is
    /// the floor.
    /// </summary>
    public static TheoryData<NetworkProbeMetrics, string, int, int, int> Profiles => new()
    {
        // 800 Mbps wired, headroom 0.8: room for 4K120 HEVC.
        { Metrics(800), "excellent", 3840, 120, 150_000 },
        // 100 Mbps wired gives 80 Mbps usable: 4K120 needs 80 Mbps.
        { Metrics(100), "excellent", 3840, 120, 80_000 },
        // Wi-Fi on the TV lowers the headroom to 0.6: 60 Mbps usable, 4K60.
        { Metrics(100, tv: "wifi"), "excellent", 3840, 60, 60_000 },
        // 2% loss marks the link unstable: fps capped at 60, headroom 0.8*0.8.
        { Metrics(100, loss: 2), "fair", 3840, 60, 64_000 },
        // 20 Mbps: 16 Mbps usable, 1080p60 and a good grade.
        { Metrics(20), "good", 1920, 60, 16_000 },
        // 2 Mbps: below 720p60, the lowest tier and the minimum bitrate floor.
        { Metrics(2), "poor", 1280, 30, 3_000 },
        // A PC on a 100 Mbps port caps an 800 Mbps reading.
        { Metrics(800, link: 100), "excellent", 3840, 120, 80_000 },
        // 5% loss is poor whatever the bandwidth.
        { Metrics(800, loss: 5), "poor", 3840, 60, 100_000 },
        // An RTT of 70 ms by HTTP counts as 35 ms: slow but not poor.
        { Metrics(800, rtt: 70, transport: "http"), "fair", 3840, 120, 150_000 },
    };

    [Theory]
    [MemberData(nameof(Profiles))]
    public void Auto_profile_picks_the_tier_the_usable_bandwidth_allows(NetworkProbeMetrics m, string grade, int width, int fps, int kbps)
    {
        // HEVC is supported and no display limits are set, so only the network metrics decide the
        // tier.
        var r = NetworkAutoProfilePolicy.Evaluate(m, new ClientDisplayCapabilities { SupportsHevc = true });
        Assert.Equal((grade, width, fps, kbps), (r.QualityGrade, r.Width, r.Fps, r.BitrateKbps));
    }

    [Fact]
    public void Auto_profile_respects_display_limits_codec_and_names_its_warnings()
    {
        // Without HEVC, 40 Mbps (32 usable at 0.8) yields h264 at 1080p60.
        var h264 = NetworkAutoProfilePolicy.Evaluate(Metrics(40), new ClientDisplayCapabilities { SupportsHevc = false });
        Assert.Equal(("h264", 1920, 60), (h264.Codec, h264.Width, h264.Fps));
        // Display limits cap the result at 1080p60 even though 800 Mbps would allow 4K120.
        var tv1080 = NetworkAutoProfilePolicy.Evaluate(Metrics(800), new ClientDisplayCapabilities { MaxWidth = 1920, MaxHeight = 1080, MaxFps = 60, SupportsHevc = true });
        Assert.Equal((1920, 1080, 60), (tv1080.Width, tv1080.Height, tv1080.Fps));
        // Null capabilities are accepted. The warnings are expected in a fixed order (PC link,
        // loss, jitter, RTT, bandwidth), and the combined faults drive the headroom down to 0.3.
        var bad = NetworkAutoProfilePolicy.Evaluate(Metrics(0, rtt: 30, jitter: 20, loss: 3.5, pc: "Wireless80211", link: 100), null);
        Assert.Equal(new[] { "pc_on_wifi", "high_packet_loss", "high_jitter", "high_rtt", "no_bandwidth_measurement", "low_bandwidth" }, bad.Warnings);
        Assert.Equal(0.3, bad.HeadroomFactor);
    }

    [Theory]
    [InlineData(@"C:\Users\alice\AppData\game.log", @"C:\Users\<USER>\AppData\game.log")]
    [InlineData("/home/bob/.config/x", "/home/<USER>/.config/x")]
    [InlineData("GET https://ha.lan/api?webhook=abc123&x=1", "GET https://ha.lan/api?webhook=[REDACTED]&x=1")]
    [InlineData("apollo --password hunter2 --port 1", "apollo --password [REDACTED] --port 1")]
    [InlineData("{\"streaming_pair_token\": \"tok\"}", "{\"streaming_pair_token\": \"[REDACTED]\"}")]
    [InlineData("Authorization: Bearer eyJhbGciOi.x-y", "Authorization: Bearer [REDACTED]")]
    [InlineData("mail jane.doe@example.com", "mail [EMAIL]")]
    [InlineData("tv 192.168.1.42 pc 127.0.0.1 wan 8.8.4.4 odd 300.1.1.1", "tv 192.168.1.x pc 127.0.0.1 wan [IP] odd 300.1.1.1")]
    public void Sanitizer_redacts_paths_keys_urls_and_addresses(string input, string expected)
    {
        // The cases cover each rule. A user-folder segment becomes <USER>. Values of sensitive
        // query keys, --password arguments, token JSON fields and bearer tokens become [REDACTED].
        // Emails become [EMAIL]. A private IPv4 keeps three octets, loopback is kept, a public
        // address becomes [IP], and an invalid dotted quad is left alone.
        Assert.Equal(expected, DiagnosticsSanitizer.SanitizeInlineSecrets(input));
    }
}
