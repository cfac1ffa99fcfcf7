/*
 * Covers pairing a TV with the launcher and pairing streaming clients with the streaming host.
 * Against the shared server host it checks PIN pairing and unpairing, PIN refusals, request-based
 * pairing approved on the PC, the pending-request cap, and origin and loopback checks on approval
 * endpoints. One streaming test injects an approver pointed at ApolloDouble, an in-process web app
 * that imitates the host's login, clients and pin API, by setting the server's private
 * _pinApprover field through reflection. Another test drives a real Python stub process through a
 * full client pairing.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Services;
using TvGameLauncher.Server;
using Xunit;

namespace TvGameLauncher.Tests;

/// <summary>Issue 7: pairing a TV by request or PIN, and Moonlight with the streaming host.</summary>
public sealed class PairingJobTests : ServerHostTests
{
    /// <summary>
    /// Every PIN attempt sends the same client name, which the paired response echoes back.
    /// </summary>
    private Task<HttpResponseMessage> Complete(string pin) =>
        Http.PostAsJsonAsync("/api/pair/complete", new { pin, client_name = "Bedroom TV" });

    private static string Error(JsonElement e) => e.GetProperty("error").GetString()!;

    [Fact]
    public async Task Pairing_by_pin_gives_the_tv_its_client_id_host_and_token()
    {
        var started = await Json(await Http.PostAsync("/api/pair/start", null));
        var pin = started.GetProperty("pin").GetString()!;
        // The PIN is six decimal digits.
        Assert.Matches("^[0-9]{6}$", pin);

        var paired = await Json(await Complete(pin));
        var clientId = paired.GetProperty("clientId").GetString();
        Assert.Equal("Bedroom TV", paired.GetProperty("clientName").GetString());
        Assert.Equal(881448767, paired.GetProperty("appId").GetInt32());
        Assert.False(string.IsNullOrEmpty(paired.GetProperty("streamingPairToken").GetString()));
        Assert.Contains(_host.ConfigStore.Current.PairedClients, c => c.ClientId == clientId);

        // Removing the only client leaves zero, and unpairing the same id afterwards is 404.
        Assert.Equal(0, (await Json(await Http.DeleteAsync($"/api/clients/{clientId}"))).GetProperty("remaining").GetInt32());
        await Json(await Http.PostAsync($"/api/pair/unpair?client_id={clientId}", null), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Pin_is_refused_when_wrong_expired_or_guessed_too_often()
    {
        Assert.Equal("no_active_pairing", Error(await Json(await Complete("123456"), HttpStatusCode.Unauthorized)));

        var pin = _host.Pairing.StartPairing().Pin;
        // The wrong PIN is chosen so that it can never equal the real one.
        var wrong = pin == "000000" ? "000001" : "000000";
        // Attempts 1 through MaxFailedAttempts − 1 return invalid_pin. The next attempt returns
        // too_many_attempts and ends the pairing, so even the correct PIN then finds no active
        // pairing.
        for (var i = 1; i < PairingManager.MaxFailedAttempts; i++)
            Assert.Equal("invalid_pin", Error(await Json(await Complete(wrong), HttpStatusCode.Unauthorized)));
        Assert.Equal("too_many_attempts", Error(await Json(await Complete(wrong), HttpStatusCode.Unauthorized)));
        Assert.Equal("no_active_pairing", Error(await Json(await Complete(pin), HttpStatusCode.Unauthorized)));

        // A 1 ms lifetime and a 20 ms wait make the PIN expire without a long sleep.
        pin = _host.Pairing.StartPairing(TimeSpan.FromMilliseconds(1)).Pin;
        await Task.Delay(20);
        Assert.Equal("pin_expired", Error(await Json(await Complete(pin), HttpStatusCode.Unauthorized)));
        // None of the refused attempts added a paired client.
        Assert.Empty(_host.ConfigStore.Current.PairedClients);
    }

    [Fact]
    public async Task Pairing_by_request_is_approved_on_the_pc_and_its_token_polled_once()
    {
        var id = (await Json(await Http.PostAsJsonAsync("/api/pair/request", new { client_name = "Living Room TV" }))).GetProperty("requestId").GetString();
        var pending = await Json(await Http.GetAsync("/api/pair/requests"));
        Assert.Contains(pending.GetProperty("requests").EnumerateArray(), r => r.GetProperty("id").GetString() == id);
        // The per-request endpoint reports pending until the PC approves.
        Assert.Equal("pending", (await Json(await Http.GetAsync($"/api/pair/request/{id}"))).GetProperty("status").GetString());

        var approved = await Json(await Http.PostAsync($"/api/pair/requests/{id}/approve", null));
        Assert.Equal("Living Room TV", approved.GetProperty("client_name").GetString());

        // The first status poll after approval hands out the pair token and client id.
        var status = await Json(await Http.GetAsync($"/api/pair/status?id={id}"));
        Assert.Equal("approved", status.GetProperty("status").GetString());
        Assert.False(string.IsNullOrEmpty(status.GetProperty("pair_token").GetString()));
        Assert.Contains(_host.ConfigStore.Current.PairedClients, c => c.ClientId == status.GetProperty("client_id").GetString());
        // After that poll the token is no longer returned, so it can be collected only once.
        Assert.Equal("", (await Json(await Http.GetAsync($"/api/pair/request/{id}"))).GetProperty("pair_token").GetString());
        // An already-approved request cannot be approved again and returns 409.
        await Json(await Http.PostAsync($"/api/pair/requests/{id}/approve", null), HttpStatusCode.Conflict);
    }

    [Fact]
    public async Task Unknown_requests_are_not_found_and_pending_ones_are_capped()
    {
        await Json(await Http.PostAsync("/api/pair/requests/nope/approve", null), HttpStatusCode.NotFound);
        await Json(await Http.PostAsync("/api/pair/requests/nope/reject", null), HttpStatusCode.NotFound);
        Assert.Equal("not_found", (await Json(await Http.GetAsync("/api/pair/status?id=nope"), HttpStatusCode.NotFound)).GetProperty("status").GetString());

        var ids = new List<string>();
        // The test fills the queue to MaxPendingRequests. One more is refused with 429, and
        // rejecting one request frees a slot for the next.
        for (var i = 0; i < PairingManager.MaxPendingRequests; i++)
            ids.Add((await Json(await Http.PostAsJsonAsync("/api/pair/request", new { client_name = $"TV {i}" }))).GetProperty("requestId").GetString()!);
        var refused = await Json(await Http.PostAsJsonAsync("/api/pair/request", new { client_name = "TV 5" }), (HttpStatusCode)429);
        Assert.Equal("too_many_pending_requests", Error(refused));
        await Json(await Http.PostAsync($"/api/pair/requests/{ids[0]}/reject", null));
        await Json(await Http.PostAsJsonAsync("/api/pair/request", new { client_name = "TV 5" }));
    }

    [Fact]
    public async Task Pair_approval_is_refused_to_non_loopback_and_cross_origin_callers()
    {
        var id = (await Json(await Http.PostAsJsonAsync("/api/pair/request", new { client_name = "TV" }))).GetProperty("requestId").GetString();

        // An Origin from a LAN address makes the approval call forbidden even though the
        // connection itself is loopback.
        var crossOrigin = new HttpRequestMessage(HttpMethod.Post, $"/api/pair/requests/{id}/approve");
        crossOrigin.Headers.Add("Origin", "http://192.168.1.50:8080");
        Assert.Equal(HttpStatusCode.Forbidden, (await Http.SendAsync(crossOrigin)).StatusCode);
        // A browser on the PC that opened the UI through the IPv6 loopback address is same-origin.
        var ipv6Loopback = new HttpRequestMessage(HttpMethod.Get, "/api/pair/requests");
        ipv6Loopback.Headers.Add("Origin", $"http://[::1]:{Http.BaseAddress!.Port}");
        Assert.Equal(HttpStatusCode.OK, (await Http.SendAsync(ipv6Loopback)).StatusCode);

        // This finds the first active non-loopback IPv4 address. Without one, the LAN checks are
        // skipped.
        var lanIp = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        if (lanIp != null)
        {
            // A second host listens beyond loopback so it can be reached through the LAN address.
            // Both approve and list must still refuse that caller.
            using var lanHost = new ServerTestHost(loopbackOnly: false);
            var lanId = (await Json(await lanHost.Http.PostAsJsonAsync("/api/pair/request", new { client_name = "TV" }))).GetProperty("requestId").GetString();
            using var lan = new HttpClient { BaseAddress = new Uri($"http://{lanIp}:{lanHost.Server.BaseAddress!.Port}") };
            Assert.Equal(HttpStatusCode.Forbidden, (await lan.PostAsync($"/api/pair/requests/{lanId}/approve", null)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await lan.GetAsync("/api/pair/requests")).StatusCode);
        }

        // The refused approvals left the original request untouched.
        Assert.Equal("pending", (await Json(await Http.GetAsync($"/api/pair/status?id={id}"))).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Streaming_pair_token_approves_the_moonlight_pin_on_apollo_once()
    {
        // The approver reads login details from the apollo folder under DataDir, and these must
        // match the double's hard-coded login.
        await using var apollo = await ApolloDouble.StartAsync();
        Directory.CreateDirectory(Path.Combine(_host.DataDir, "apollo"));
        File.WriteAllText(Path.Combine(_host.DataDir, "apollo", ApolloLocalPinApprover.CredsFileName), """{"username":"pcconsole","password":"s3cret"}""");
        // This depends on the private field name; renaming _pinApprover makes GetField return null
        // and the test fail at run time.
        typeof(ConsoleHttpServer).GetField("_pinApprover", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(_host.Server, new ApolloLocalPinApprover(_host.DataDir, _host.DataDir, new NullLog(), apollo.Url));
        // The client is paired directly through the manager, skipping HTTP.
        var clientId = _host.Pairing.CompletePairing(_host.Pairing.StartPairing().Pin, "Bedroom TV").Client!.ClientId;

        var issued = await Json(await Http.PostAsJsonAsync("/api/streaming/pair-token", new { client_id = clientId }));
        var token = issued.GetProperty("token").GetString();
        // A two-digit PIN is rejected with 400 without using up the token, since the next call
        // with the same token succeeds.
        await Json(await Http.PostAsJsonAsync("/api/pair/streaming", new { pair_token = token, pin = "12", client_name = "Bedroom TV" }), HttpStatusCode.BadRequest);
        await Json(await Http.PostAsJsonAsync("/api/pair/streaming", new { pair_token = token, pin = "4321", client_name = "Bedroom TV" }));

        // The approver added one client with the given name and PIN, then updated its permissions
        // to include every bit of ApolloAllClientPermissions.
        var client = Assert.Single(apollo.Clients);
        Assert.Equal(("Bedroom TV", "4321"), (client.Name, client.Pin));
        Assert.Equal(ApolloLocalPinApprover.ApolloAllClientPermissions, client.Perm & ApolloLocalPinApprover.ApolloAllClientPermissions);

        // The token is single-use, and an unknown client id cannot obtain one. The double still
        // holds exactly one client.
        var reused = await Json(await Http.PostAsJsonAsync("/api/pair/streaming", new { pair_token = token, pin = "4321" }), HttpStatusCode.Unauthorized);
        Assert.Equal("invalid_pair_token", Error(reused));
        Assert.Equal("client_not_paired", Error(await Json(await Http.PostAsJsonAsync("/api/streaming/pair-token", new { client_id = "nobody" }), HttpStatusCode.Unauthorized)));
        Assert.Single(apollo.Clients);
    }

    [Fact]
    public async Task Pc_pairs_as_a_moonlight_client_with_the_local_host_and_a_wrong_pin_is_refused()
    {
        // stubs/apollo_host.py is the GameStream host; the approver enters the PIN through its web API.
        var dir = Directory.CreateTempSubdirectory("tvgl-apollo-").FullName;
        // The stub host and the approver share one credentials file content, so the approver's
        // login succeeds.
        const string creds = """{"username":"pcconsole","password":"s3cret"}""";
        var hostCreds = Path.Combine(dir, "host_creds.json");
        var approverCreds = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "apollo")).FullName, ApolloLocalPinApprover.CredsFileName);
        File.WriteAllText(hostCreds, creds);
        File.WriteAllText(approverCreds, creds);
        var (web, http, https) = (FreePort(), FreePort(), FreePort());
        // The stub path is resolved from the test output directory five levels up, and
        // /usr/bin/python3 must exist to run it.
        var stub = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/apollo_host.py");
        using var apollo = Process.Start(new ProcessStartInfo("/usr/bin/python3", [stub, "--creds", hostCreds, "--state", Path.Combine(dir, "host"),
            "--web-port", $"{web}", "--http-port", $"{http}", "--https-port", $"{https}"]) { RedirectStandardOutput = true })!;
        // Reads stub output until a line contains text. A 30-second token cancels the read by
        // throwing; if the stream ends first, the loop stops without error.
        async Task Printed(string text)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            while (await apollo.StandardOutput.ReadLineAsync(timeout.Token) is { } line && !line.Contains(text)) { }
        }
        try
        {
            // Waiting for this line makes sure the stub is listening before any pairing starts.
            await Printed("paired client(s)");
            // This host's approver points at the stub's HTTPS web port and reads credentials from
            // the shared directory.
            using var host = new ServerTestHost(pinApprover: new ApolloLocalPinApprover(dir, dir, new NullLog(), $"https://127.0.0.1:{web}"));
            Task<HttpResponseMessage> Pair(string name) => host.Http.PostAsJsonAsync("/api/streaming/pair-moonlight",
                new { hostAddress = "127.0.0.1", hostPort = http, pin = "1234", friendlyName = name, timeoutSeconds = 30 });
            var paired = await Json(await Pair("Living Room PC"));
            Assert.Equal("Succeeded", paired.GetProperty("result").GetProperty("state").GetString());

            // A new client certificate, and on the host a PIN that is not the client's, typed by hand.
            File.Delete(approverCreds);
            // Deleting the approver's credentials and the stored client certificates forces a
            // fresh certificate and stops automatic PIN entry.
            foreach (var pem in Directory.GetFiles(host.DataDir, "moonlight_client_*.pem"))
                File.Delete(pem);
            // The pairing is started but not awaited. It stays blocked on the stub until the stub
            // logs the certificate request.
            var pairing = Pair("Second PC");
            await Printed("getservercert from 'Second PC'");
            // The client accepts any server certificate so it can log in and submit PIN 9999,
            // which differs from the client's 1234.
            using var user = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
                { BaseAddress = new Uri($"https://127.0.0.1:{web}") };
            (await user.PostAsync("/api/login", new StringContent(creds))).EnsureSuccessStatusCode();
            (await user.PostAsync("/api/pin", new StringContent("""{"pin":"9999"}"""))).EnsureSuccessStatusCode();
            // The mismatched PIN ends the pairing with WrongPin, returned as 502.
            var refused = await Json(await pairing, HttpStatusCode.BadGateway);
            Assert.Equal("WrongPin", refused.GetProperty("result").GetProperty("state").GetString());
        }
        finally
        {
            // The stub is killed and its state directory removed even when the test fails.
            apollo.Kill();
            Directory.Delete(dir, recursive: true);
        }
    }

    /// <summary>Apollo's web API as the approver uses it: cookie login, clients list, pin, clients/update.</summary>
    private sealed class ApolloDouble : IAsyncDisposable
    {
        /// <summary>
        /// Perm starts at 0 when a PIN is entered and is set later through clients/update.
        /// </summary>
        public sealed record Client(string Uuid, string Name, string Pin, int Perm);
        private readonly WebApplication _app;
        /// <summary>
        /// A random session value per double; only a cookie carrying it passes the gate.
        /// </summary>
        private readonly string _session = Guid.NewGuid().ToString("N");
        public List<Client> Clients { get; } = new();
        public string Url => _app.Urls.First();

        private ApolloDouble(WebApplication app) => _app = app;

        public static async Task<ApolloDouble> StartAsync()
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            // Port 0 binds a free local port, and Url reads it back after start.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            var double_ = new ApolloDouble(builder.Build());
            double_.Map();
            await double_._app.StartAsync();
            return double_;
        }

        private void Map()
        {
            _app.MapPost("/api/login", async (HttpContext ctx) =>
            {
                var creds = await ctx.Request.ReadFromJsonAsync<JsonElement>();
                if (creds.GetProperty("username").GetString() != "pcconsole" || creds.GetProperty("password").GetString() != "s3cret")
                    return Results.Unauthorized();
                ctx.Response.Cookies.Append("auth", _session);
                return Results.Ok(new { status = true });
            });
            // This middleware runs for every request, login included. The path check lets login
            // through, and other requests without the session cookie get 401 without reaching
            // their endpoint.
            _app.Use(async (ctx, next) =>
            {
                if (ctx.Request.Path != "/api/login" && ctx.Request.Cookies["auth"] != _session) ctx.Response.StatusCode = 401;
                else await next();
            });
            _app.MapGet("/api/clients/list", () =>
            {
                // Clients is locked in every handler because requests may be served concurrently.
                lock (Clients) return Results.Ok(new { status = true, named_certs = Clients.Select(c => new { uuid = c.Uuid, name = c.Name, perm = c.Perm }).ToArray() });
            });
            _app.MapPost("/api/pin", async (HttpContext ctx) =>
            {
                var body = await ctx.Request.ReadFromJsonAsync<JsonElement>();
                lock (Clients) Clients.Add(new Client(Guid.NewGuid().ToString(), body.GetProperty("name").GetString()!, body.GetProperty("pin").GetString()!, 0));
                return Results.Ok(new { status = true });
            });
            _app.MapPost("/api/clients/update", async (HttpContext ctx) =>
            {
                var body = await ctx.Request.ReadFromJsonAsync<JsonElement>();
                lock (Clients)
                {
                    // An unknown uuid reports status false. A match is replaced by a copy of the
                    // record with the new Perm.
                    var i = Clients.FindIndex(c => c.Uuid == body.GetProperty("uuid").GetString());
                    if (i < 0) return Results.Ok(new { status = false });
                    Clients[i] = Clients[i] with { Perm = body.GetProperty("perm").GetInt32() };
                }
                return Results.Ok(new { status = true });
            });
        }

        public ValueTask DisposeAsync() => _app.DisposeAsync();
    }
}
