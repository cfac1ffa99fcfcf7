/*
 * Drives ConsoleHttpServer over real HTTP through the per-test ServerTestHost and checks the
 * answers for session status, stored stream settings, the games cache, diagnostics upload, web UI
 * and TV bundle files, covers, window switching, malformed bodies and the route table. Tests set
 * up state in one of two ways: they write files into the host's data folder, which is also its
 * games folder, or they fill the fake catalog and window list. They then read each answer through
 * Json, which also checks the status code.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Server;
using Xunit;

namespace TvGameLauncher.Tests;

public sealed class ServerJobTests : ServerHostTests
{
    /// <summary>
    /// Sends the body unparsed with a JSON content type, so malformed text reaches the server's
    /// JSON handling.
    /// </summary>
    private Task<HttpResponseMessage> PostRaw(string path, string body) =>
        Http.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json"));

    [Fact]
    public async Task Status_reports_idle_pc_and_marks_the_tv_online()
    {
        // The client=tv query is what marks the TV as online in this same answer.
        var status = await Json(await Http.GetAsync("/api/status?client=tv"));
        Assert.True(status.GetProperty("pc_online").GetBoolean());
        Assert.Equal("idle", status.GetProperty("status").GetString());
        Assert.True(status.GetProperty("tv_online").GetBoolean());
    }

    [Fact]
    public async Task Moonlight_settings_are_stored_and_read_back()
    {
        // The PUT answer echoes the stored values. The file it writes is the one the host passed
        // to MoonlightSettingsStore.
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
        // The count starts at zero. A games_cache.json written afterwards is picked up by the next
        // request without restarting the server.
        Assert.Equal(0, (await Json(await Http.GetAsync("/api/games"))).GetProperty("count").GetInt32());
        File.WriteAllText(Path.Combine(_host.DataDir, "games_cache.json"), """{"count":1,"games":[{"id":"steam-570","name":"Dota 2"}]}""");
        var games = await Json(await Http.GetAsync("/api/games"));
        Assert.Equal("steam-570", games.GetProperty("games")[0].GetProperty("id").GetString());
    }

    [Fact]
    public async Task Diagnostics_upload_posts_to_the_configured_receiver_and_returns_its_code()
    {
        // The upload URL comes from a process-wide environment variable. With none set, the
        // endpoint answers 501 Not Implemented.
        Environment.SetEnvironmentVariable(DiagnosticsUploadService.UploadUrlEnvVar, null);
        Assert.Equal(HttpStatusCode.NotImplemented, (await Http.PostAsync("/api/diagnostics/upload", null)).StatusCode);

        // A one-shot local receiver: the background task accepts a single request, keeps its body
        // and answers with a fixed code.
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
        // Set only after the listener has started, so the server's post finds it listening.
        Environment.SetEnvironmentVariable(DiagnosticsUploadService.UploadUrlEnvVar, $"http://127.0.0.1:{port}/upload/");
        try
        {
            var uploaded = await Json(await Http.PostAsync("/api/diagnostics/upload", null));
            Assert.Equal("DX-42", uploaded.GetProperty("code").GetString());
            // The server relays the receiver's code, and what it posted is a JSON object.
            Assert.StartsWith("{", (await received).TrimStart());
        }
        finally
        {
            // Cleared in finally because the variable is shared by the whole test process and
            // would otherwise leak into other tests.
            Environment.SetEnvironmentVariable(DiagnosticsUploadService.UploadUrlEnvVar, null);
        }
    }

    [Fact]
    public async Task Web_ui_pages_come_from_the_ui_folders_or_the_built_in_page()
    {
        // With no server-ui folder, /ui falls back to the built-in page, and no TV version exists
        // yet.
        Assert.Contains("is not built yet", await Http.GetStringAsync("/ui"));
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/ui/version")).StatusCode);
        Directory.CreateDirectory(Path.Combine(_host.DataDir, "server-ui"));
        File.WriteAllText(Path.Combine(_host.DataDir, "server-ui", "index.html"), "<h1>PC diagnostics</h1>");
        Assert.Equal("<h1>PC diagnostics</h1>", await Http.GetStringAsync("/ui"));

        // The TV bundle in the games dir's app folder: its version and its files come from there.
        var app = Directory.CreateDirectory(Path.Combine(_host.DataDir, "app")).FullName;
        File.WriteAllText(Path.Combine(app, "index.html"), "<h1>TV</h1>");
        File.WriteAllText(Path.Combine(app, "app.js"), "start();");
        // The expected version is SHA-256 over each file's name followed by its content, with
        // app.js before index.html, written as lowercase hex and cut to 12 characters. Editing,
        // adding or renaming a file therefore changes it.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("app.jsstart();index.html<h1>TV</h1>"))).ToLowerInvariant();
        Assert.Equal(hash[..12], (await Json(await Http.GetAsync("/api/ui/version"))).GetProperty("version").GetString());
        Assert.Equal("<h1>TV</h1>", await Http.GetStringAsync("/app/index.html"));
        var js = await Http.GetAsync("/app/app.js");
        // app.js comes back as application/javascript with its exact content, and a file not in
        // the folder is 404.
        Assert.Equal(("application/javascript", "start();"), (js.Content.Headers.ContentType?.MediaType, await js.Content.ReadAsStringAsync()));
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/app/styles.css")).StatusCode);
    }

    [Fact]
    public async Task Covers_are_served_by_file_name_or_by_the_game_id()
    {
        Directory.CreateDirectory(Path.Combine(_host.DataDir, "covers"));
        File.WriteAllBytes(Path.Combine(_host.DataDir, "covers", "hades_cover.png"), [0x89, 0x50, 0x4E, 0x47]);
        // The catalog entry's CoverUrl links the game id to the file. Its query string is not part
        // of the file name.
        _host.Catalog.Games.Add(new GameEntry { Id = "steam-1145360", Name = "Hades", CoverUrl = "/api/covers/hades_cover.png?v=2" });

        Assert.Equal([0x89, 0x50, 0x4E, 0x47], await Http.GetByteArrayAsync("/api/covers/hades_cover.png"));
        // A request by game id resolves through that entry even with a different extension, while
        // an id with no catalog entry is 404.
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], await Http.GetByteArrayAsync("/api/covers/steam-1145360.jpg"));
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/covers/steam-70.jpg")).StatusCode);
    }

    [Fact]
    public async Task Alt_tab_brings_the_other_window_forward_and_names_it()
    {
        var game = new VisibleWindowInfo(1, 100, "Hades", "Hades", 1920, 1080, false);
        _host.Windows.Open.Add(game);
        _host.Windows.Foreground = game.Handle;
        // With only the foreground window open, there is nothing to switch to.
        var alone = await Json(await Http.PostAsync("/api/pc/switch-window", null));
        Assert.False(alone.GetProperty("switched").GetBoolean());

        _host.Windows.Open.Add(new VisibleWindowInfo(2, 200, "firefox", "Guide - Firefox", 1280, 800, false));
        // A second window makes the switch succeed: the answer names its title, and the fake's
        // Foreground becomes its handle, 2.
        var switched = await Json(await Http.PostAsync("/api/pc/switch-window", null));
        Assert.True(switched.GetProperty("switched").GetBoolean());
        Assert.Equal("Guide - Firefox", switched.GetProperty("windowTitle").GetString());
        Assert.Equal(2, _host.Windows.Foreground);
    }

    [Theory]
    [InlineData("/api/pair/request")]
    [InlineData("/api/network/evaluate")]
    [InlineData("/api/launch")]
    [InlineData("/api/pair/complete")]
    [InlineData("/api/streaming/overlay-state")]
    public async Task Bad_json_bodies_are_refused(string path)
    {
        // Each route must answer 400 and still send a body that parses as JSON, since Json parses
        // it.
        await Json(await PostRaw(path, "{not json"), HttpStatusCode.BadRequest);
    }

    [Fact]
    public void No_two_endpoints_share_a_method_and_template()
    {
        // Reads the server's private _app field by reflection, so renaming that field breaks this
        // test.
        var app = (WebApplication)typeof(ConsoleHttpServer)
            .GetField("_app", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .GetValue(_host.Server)!;
        // Endpoints without method metadata count as "*". Each method of a multi-method endpoint
        // gives its own "METHOD template" key.
        var keys = ((IEndpointRouteBuilder)app).DataSources
            .SelectMany(d => d.Endpoints).OfType<RouteEndpoint>()
            .SelectMany(e => (e.Metadata.GetMetadata<IHttpMethodMetadata>()?.HttpMethods ?? ["*"]).Select(m => $"{m} {e.RoutePattern.RawText}"))
            .ToList();
        // Guards against the query finding almost no endpoints, which would make the duplicate
        // check pass trivially.
        Assert.True(keys.Count > 60, $"only {keys.Count} endpoints");
        // Keys compare case-insensitively, so "GET /api/x" and "get /API/x" count as one clash.
        Assert.Empty(keys.GroupBy(k => k, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key));
    }
}
