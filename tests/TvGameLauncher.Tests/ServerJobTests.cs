using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using TvGameLauncher.Server;
using Xunit;

namespace TvGameLauncher.Tests;

public sealed class ServerJobTests : IDisposable
{
    private readonly ServerTestHost _host = new();
    private HttpClient Http => _host.Http;

    public void Dispose() => _host.Dispose();

    private static async Task<JsonElement> Json(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{(int)response.StatusCode} {body}");
        return JsonDocument.Parse(body).RootElement;
    }

    private Task<HttpResponseMessage> PostRaw(string path, string body) =>
        Http.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json"));

    [Fact]
    public async Task Pairing_by_request_is_approved_on_the_pc_and_polled_by_the_tv()
    {
        var created = await Json(await Http.PostAsJsonAsync("/api/pair/request", new { client_name = "Living Room TV" }));
        var id = created.GetProperty("requestId").GetString();

        var pending = await Json(await Http.GetAsync("/api/pair/requests"));
        Assert.Contains(pending.GetProperty("requests").EnumerateArray(), r => r.GetProperty("id").GetString() == id);
        Assert.Equal("pending", (await Json(await Http.GetAsync($"/api/pair/request/{id}"))).GetProperty("status").GetString());

        var approved = await Json(await Http.PostAsync($"/api/pair/requests/{id}/approve", null));
        Assert.Equal("Living Room TV", approved.GetProperty("client_name").GetString());

        var status = await Json(await Http.GetAsync($"/api/pair/status?id={id}"));
        Assert.Equal("approved", status.GetProperty("status").GetString());
        Assert.False(string.IsNullOrEmpty(status.GetProperty("pair_token").GetString()));
        Assert.Contains(_host.ConfigStore.Current.PairedClients, c => c.ClientId == status.GetProperty("client_id").GetString());
    }

    [Fact]
    public async Task Status_reports_idle_pc_and_marks_the_tv_online()
    {
        var status = await Json(await Http.GetAsync("/api/status?client=tv"));
        Assert.True(status.GetProperty("pc_online").GetBoolean());
        Assert.Equal("idle", status.GetProperty("status").GetString());
        Assert.True(status.GetProperty("tv_online").GetBoolean());
    }

    [Fact]
    public async Task Moonlight_settings_are_stored_and_read_back()
    {
        var response = await Http.PutAsync("/api/moonlight-settings", new StringContent("""{"width":1920,"fps":60}""", Encoding.UTF8, "application/json"));
        Assert.Equal(1920, (await Json(response)).GetProperty("width").GetInt32());

        var read = await Json(await Http.GetAsync("/api/moonlight-settings"));
        Assert.Equal(1920, read.GetProperty("width").GetInt32());
        Assert.Equal(60, read.GetProperty("fps").GetInt32());
        Assert.True(File.Exists(Path.Combine(_host.DataDir, "moonlight_settings.json")));
    }

    [Fact]
    public async Task Games_are_served_from_the_catalog_cache()
    {
        Assert.Equal(0, (await Json(await Http.GetAsync("/api/games"))).GetProperty("count").GetInt32());
        File.WriteAllText(Path.Combine(_host.DataDir, "games_cache.json"), """{"count":1,"games":[{"id":"steam-570","name":"Dota 2"}]}""");
        var games = await Json(await Http.GetAsync("/api/games"));
        Assert.Equal("steam-570", games.GetProperty("games")[0].GetProperty("id").GetString());
    }

    [Fact]
    public async Task Network_evaluation_is_recorded_and_exported_with_the_diagnostics()
    {
        var record = await Json(await Http.PostAsJsonAsync("/api/network/evaluate",
            new { bandwidth_mbps = 420.5, rtt_ms = 2.0, jitter_ms = 0.5, packet_loss_pct = 0.0, client_name = "TV" }));
        Assert.Equal(420.5, record.GetProperty("metrics").GetProperty("bandwidth_mbps").GetDouble());
        Assert.True(record.GetProperty("recommendation").GetProperty("bitrate_kbps").GetInt32() > 0);

        var info = await Json(await Http.GetAsync("/api/network/status"));
        Assert.Equal("TV", info.GetProperty("lastCheck").GetProperty("client_name").GetString());

        var export = await Http.GetAsync("/api/diagnostics/export");
        Assert.Equal(HttpStatusCode.OK, export.StatusCode);
        Assert.Equal("attachment", export.Content.Headers.ContentDisposition?.DispositionType);
        Assert.Contains("420.5", await export.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Launch_answers_a_launch_id_and_pair_token_and_runs_in_the_background()
    {
        var launch = await Json(await Http.PostAsJsonAsync("/api/launch", new { game = "steam-570", launch_id = "L-test" }));
        Assert.Equal("L-test", launch.GetProperty("launch_id").GetString());
        Assert.False(launch.GetProperty("resumed").GetBoolean());
        Assert.False(string.IsNullOrEmpty(launch.GetProperty("pair_token").GetString()));
        // The catalog knows no such game, so the background launch fails and the PC stays idle.
        Assert.Equal("idle", (await Json(await Http.GetAsync("/api/status"))).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Gamepad_stream_delivers_hub_events_to_its_subscriber()
    {
        using var response = await Http.GetAsync("/api/gamepad/stream?role=tvui", HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
        Assert.Equal("retry: 2000", await reader.ReadLineAsync());
        Assert.True(_host.GamepadHub.HasSubscribers);
        _host.GamepadHub.Publish("confirm");
        string? line;
        while ((line = await reader.ReadLineAsync()) is not null && !line.StartsWith("data:")) { }
        Assert.Contains("confirm", line);
    }

    [Fact]
    public async Task Diagnostics_upload_posts_to_the_configured_receiver_and_returns_its_code()
    {
        Environment.SetEnvironmentVariable(DiagnosticsUploadService.UploadUrlEnvVar, null);
        Assert.Equal(HttpStatusCode.NotImplemented, (await Http.PostAsync("/api/diagnostics/upload", null)).StatusCode);

        var port = FreePort();
        using var receiver = new HttpListener();
        receiver.Prefixes.Add($"http://127.0.0.1:{port}/upload/");
        receiver.Start();
        var received = Task.Run(async () =>
        {
            var ctx = await receiver.GetContextAsync();
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("""{"code":"DX-42"}"""));
            ctx.Response.Close();
            return body;
        });
        Environment.SetEnvironmentVariable(DiagnosticsUploadService.UploadUrlEnvVar, $"http://127.0.0.1:{port}/upload/");
        try
        {
            var uploaded = await Json(await Http.PostAsync("/api/diagnostics/upload", null));
            Assert.Equal("DX-42", uploaded.GetProperty("code").GetString());
            Assert.StartsWith("{", (await received).TrimStart());
        }
        finally
        {
            Environment.SetEnvironmentVariable(DiagnosticsUploadService.UploadUrlEnvVar, null);
        }
    }

    [Fact]
    public async Task Pair_approval_is_refused_to_non_loopback_and_cross_origin_callers()
    {
        var id = (await Json(await Http.PostAsJsonAsync("/api/pair/request", new { client_name = "TV" }))).GetProperty("requestId").GetString();

        var crossOrigin = new HttpRequestMessage(HttpMethod.Post, $"/api/pair/requests/{id}/approve");
        crossOrigin.Headers.Add("Origin", "http://192.168.1.50:8080");
        Assert.Equal(HttpStatusCode.Forbidden, (await Http.SendAsync(crossOrigin)).StatusCode);

        var lanIp = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        if (lanIp != null)
        {
            using var lanHost = new ServerTestHost(loopbackOnly: false);
            var lanId = (await Json(await lanHost.Http.PostAsJsonAsync("/api/pair/request", new { client_name = "TV" }))).GetProperty("requestId").GetString();
            using var lan = new HttpClient { BaseAddress = new Uri($"http://{lanIp}:{lanHost.Server.BaseAddress!.Port}") };
            Assert.Equal(HttpStatusCode.Forbidden, (await lan.PostAsync($"/api/pair/requests/{lanId}/approve", null)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await lan.GetAsync("/api/pair/requests")).StatusCode);
        }

        Assert.Equal("pending", (await Json(await Http.GetAsync($"/api/pair/status?id={id}"))).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Unknown_pairing_requests_are_not_found()
    {
        await Json(await Http.PostAsync("/api/pair/requests/nope/approve", null), HttpStatusCode.NotFound);
        await Json(await Http.PostAsync("/api/pair/requests/nope/reject", null), HttpStatusCode.NotFound);
        Assert.Equal("not_found", (await Json(await Http.GetAsync("/api/pair/status?id=nope"), HttpStatusCode.NotFound)).GetProperty("status").GetString());
    }

    [Theory]
    [InlineData("/api/pair/request")]
    [InlineData("/api/network/evaluate")]
    [InlineData("/api/launch")]
    [InlineData("/api/pair/complete")]
    public async Task Bad_json_bodies_are_refused(string path)
    {
        await Json(await PostRaw(path, "{not json"), HttpStatusCode.BadRequest);
    }

    [Fact]
    public void No_two_endpoints_share_a_method_and_template()
    {
        var app = (WebApplication)typeof(ConsoleHttpServer)
            .GetField("_app", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .GetValue(_host.Server)!;
        var keys = ((IEndpointRouteBuilder)app).DataSources
            .SelectMany(d => d.Endpoints).OfType<RouteEndpoint>()
            .SelectMany(e => (e.Metadata.GetMetadata<IHttpMethodMetadata>()?.HttpMethods ?? ["*"]).Select(m => $"{m} {e.RoutePattern.RawText}"))
            .ToList();
        Assert.True(keys.Count > 60, $"only {keys.Count} endpoints");
        Assert.Empty(keys.GroupBy(k => k, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key));
    }

    private static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }
}
