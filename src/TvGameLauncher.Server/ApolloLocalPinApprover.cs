/*
 * Approves a client PIN and closes the active stream through a local streaming host's HTTPS API.
 * It logs in with a username and password read from a JSON file on disk. Every public operation
 * reloads those credentials and goes through EnsureAuthenticatedAsync, which logs in once and
 * records success in a shared flag so later calls skip the login. Requests pass through
 * SendWithAuthRetryAsync, which reacts to a 401 by forcing a fresh login and resending once. PIN
 * approval snapshots the known client UUIDs before posting the PIN, then polls the client list to
 * widen permissions on the new entry. The approval and close methods log failures and return them
 * as results instead of throwing.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Text;
using System.Text.Json;
using TvGameLauncher.Core.Abstractions;

namespace TvGameLauncher.Server;

public sealed class ApolloLocalPinApprover : IStreamingPinApprover, IStreamingSessionCloser, IDisposable
{
    /// <summary>
    /// TryLoadCredentials looks for this file name in three directories, and the log messages quote
    /// it.
    /// </summary>
    public const string CredsFileName = "sidecar_creds.json";

    /// <summary>Full Apollo client permission bitmask.</summary>
    public const int ApolloAllClientPermissions = 0x71F1F00;

    private readonly string _appDir;
    private readonly string _dataDir;
    private readonly ILauncherLogger _log;
    private readonly string _apolloApiBaseUrl;
    private readonly HttpClient _http;
    /// <summary>
    /// A one-slot gate serializes logins, so concurrent callers that all find the flag false
    /// perform a single login between them.
    /// </summary>
    private readonly SemaphoreSlim _authGate = new(1, 1);
    /// <summary>
    /// Volatile because it is read outside the gate on the fast paths and written from several
    /// methods. It only records that the last login succeeded; an expired session is detected later
    /// by a 401, which resets it.
    /// </summary>
    private volatile bool _sessionAuthenticated;
    /// <summary>
    /// Checked only by Dispose and WarmUpAsync.
    /// </summary>
    private bool _disposed;

    public ApolloLocalPinApprover(
        string appDir,
        string dataDir,
        ILauncherLogger log,
        string apolloApiBaseUrl = "https://127.0.0.1:47990",
        HttpMessageHandler? httpHandler = null)
    {
        _appDir = appDir;
        _dataDir = dataDir;
        _log = log;
        // Trimming the trailing slash lets paths such as "/api/login" be appended without
        // producing a double slash.
        _apolloApiBaseUrl = apolloApiBaseUrl.TrimEnd('/');
        // A supplied handler is not disposed with this client, so the caller keeps ownership of
        // it. Such a handler gets neither the cookie container nor the certificate callback from
        // CreateHttpClient. Both branches use a 10-second timeout.
        _http = httpHandler is null
            ? CreateHttpClient(TimeSpan.FromSeconds(10))
            : new HttpClient(httpHandler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task<StreamingPinApprovalResult> ApprovePinAsync(string pin, string clientName, CancellationToken ct = default)
    {
        // Credentials are reread from disk on every call, so a changed or newly created file takes
        // effect on the next attempt.
        var creds = TryLoadCredentials();
        if (creds is null)
        {
            _log.Log("pair", $"Apollo auto-pair failed: {CredsFileName} not found.");
            return new StreamingPinApprovalResult(false, "apollo_creds_not_configured");
        }

        try
        {
            var (okLogin, statusCode, body) = await EnsureAuthenticatedAsync(creds.Value, forceRefresh: false, ct);
            if (!okLogin)
            {
                _log.Log("pair", $"Apollo /api/login failed ({statusCode}): {body}");
                return new StreamingPinApprovalResult(false, $"apollo_login_failed_{statusCode}");
            }

            // A blank name is replaced by a fixed default. That name is also the prefix
            // EnsureClientPermissionsAsync matches against existing client names.
            var safeName = string.IsNullOrWhiteSpace(clientName) ? "LG webOS TV" : clientName.Trim();
            // The snapshot must be taken before the PIN is posted so the poll can tell which entry
            // is new. If the snapshot fails it comes back empty, and every listed client then
            // counts as new.
            var existingUuids = await GetClientUuidsAsync(creds.Value, ct);

            using var pinResp = await PostJsonWithAuthRetryAsync(
                _apolloApiBaseUrl + "/api/pin",
                new { pin = pin.Trim(), name = safeName },
                creds.Value,
                ct);
            var pinBody = await pinResp.Content.ReadAsStringAsync(ct);
            // Both an HTTP success code and a JSON body whose status is true are required, so a
            // 200 carrying {"status":false} is still a rejection.
            if (!pinResp.IsSuccessStatusCode || !HasJsonStatusTrue(pinBody))
            {
                _log.Log("pair", $"Apollo /api/pin rejected ({(int)pinResp.StatusCode}): {pinBody}");
                return new StreamingPinApprovalResult(false, $"apollo_pin_rejected_{(int)pinResp.StatusCode}");
            }

            _log.Log("pair", $"Approved Moonlight PIN with local Apollo for '{safeName}'.");
            // Permission granting catches its own failures except caller cancellation, so pairing
            // normally reports success even when the grant fails. A cancellation raised here
            // reaches the outer catch and produces a failure result.
            await EnsureClientPermissionsAsync(safeName, existingUuids, creds.Value, ct);
            return new StreamingPinApprovalResult(true, null);
        }
        catch (Exception ex)
        {
            _log.Log("pair", $"Apollo auto-pair exception: {ex.Message}");
            // The catch-all also covers cancellation and use after Dispose, both reported with the
            // same reason prefix.
            return new StreamingPinApprovalResult(false, $"apollo_unreachable: {ex.Message}");
        }
    }

    public async Task WarmUpAsync(CancellationToken ct = default)
    {
        // A failed warm-up leaves the flag false, so the next real call attempts the login again.
        if (_sessionAuthenticated || _disposed) return;
        var creds = TryLoadCredentials();
        if (creds is null) return;
        try { await EnsureAuthenticatedAsync(creds.Value, forceRefresh: false, ct); }
        catch { /* best-effort */ }
    }

    public async Task<bool> CloseActiveSessionAsync(CancellationToken ct = default)
    {
        var creds = TryLoadCredentials();
        if (creds is null)
        {
            _log.Log("cleanup", $"Skipping Apollo /api/apps/close: {CredsFileName} not found.");
            return false;
        }

        try
        {
            var (okLogin, statusCode, body) = await EnsureAuthenticatedAsync(creds.Value, forceRefresh: false, ct);
            if (!okLogin)
            {
                _log.Log("cleanup", $"WARN: Apollo /api/login failed before /api/apps/close ({statusCode}): {body}");
                return false;
            }

            using var closeResp = await PostJsonWithAuthRetryAsync(
                _apolloApiBaseUrl + "/api/apps/close",
                new { },
                creds.Value,
                ct);
            var closeBody = await closeResp.Content.ReadAsStringAsync(ct);
            if (!closeResp.IsSuccessStatusCode)
            {
                _log.Log("cleanup", $"WARN: Apollo /api/apps/close returned ({(int)closeResp.StatusCode}): {closeBody}");
                return false;
            }

            // The return value follows the JSON status field, not the HTTP code. A 200 with status
            // false means no session was active, and the method returns false.
            var hadActiveSession = HasJsonStatusTrue(closeBody);
            if (hadActiveSession)
                _log.Log("cleanup", $"Closed active Apollo streaming session via /api/apps/close ({closeBody.Trim()}).");
            else
                _log.Log("cleanup", $"Apollo /api/apps/close reported no active session ({closeBody.Trim()}).");
            return hadActiveSession;
        }
        catch (Exception ex)
        {
            // Clearing the flag after any exception forces the next operation to log in again
            // rather than trust a session of unknown state.
            _sessionAuthenticated = false;
            _log.Log("cleanup", $"WARN: Apollo /api/apps/close failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Repeat calls are no-ops. Later operations hit the disposed HttpClient and end up in their
    /// catch blocks.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _http.Dispose();
        _authGate.Dispose();
    }

    private static HttpClient CreateHttpClient(TimeSpan timeout)
    {
        var cookies = new CookieContainer();
        // The container keeps the session cookie set by /api/login for later requests. The
        // callback accepts a certificate with no policy errors, or any certificate when the
        // request URI is a loopback address such as the default base URL.
        var handler = new HttpClientHandler
        {
            CookieContainer = cookies,
            ServerCertificateCustomValidationCallback = (request, cert, chain, errors) =>
                errors == SslPolicyErrors.None || request.RequestUri is { IsLoopback: true }
        };
        return new HttpClient(handler, disposeHandler: true) { Timeout = timeout };
    }

    private async Task<(bool Ok, int StatusCode, string Body)> EnsureAuthenticatedAsync(
        (string Username, string Password) creds,
        bool forceRefresh,
        CancellationToken ct)
    {
        // Fast path without the gate; a forced refresh always skips it. On a cache hit the result
        // is a synthetic 200 with an empty body.
        if (!forceRefresh && _sessionAuthenticated)
            return (true, 200, "");

        await _authGate.WaitAsync(ct);
        try
        {
            // Rechecked after waiting, so a caller that queued behind a successful login returns
            // without logging in again.
            if (!forceRefresh && _sessionAuthenticated)
                return (true, 200, "");

            using var loginResp = await _http.PostAsJsonAsync(
                _apolloApiBaseUrl + "/api/login",
                new { username = creds.Username, password = creds.Password },
                ct);
            if (loginResp.IsSuccessStatusCode)
            {
                _sessionAuthenticated = true;
                return (true, (int)loginResp.StatusCode, "");
            }

            // Only a failed login reads the body, which callers put into their log messages.
            _sessionAuthenticated = false;
            var body = await loginResp.Content.ReadAsStringAsync(ct);
            return (false, (int)loginResp.StatusCode, body);
        }
        finally
        {
            _authGate.Release();
        }
    }

    private Task<HttpResponseMessage> PostJsonWithAuthRetryAsync<T>(
        string url,
        T payload,
        (string Username, string Password) creds,
        CancellationToken ct)
    {
        // The request is passed as a factory so the retry can issue a fresh POST, serializing the
        // payload again, instead of resending a used request.
        return SendWithAuthRetryAsync(() => _http.PostAsJsonAsync(url, payload, ct), creds, ct);
    }

    private Task<HttpResponseMessage> GetWithAuthRetryAsync(
        string url,
        (string Username, string Password) creds,
        CancellationToken ct)
    {
        return SendWithAuthRetryAsync(() => _http.GetAsync(url, ct), creds, ct);
    }

    private async Task<HttpResponseMessage> SendWithAuthRetryAsync(
        Func<Task<HttpResponseMessage>> sendRequest,
        (string Username, string Password) creds,
        CancellationToken ct)
    {
        // At most one retry. Any status other than 401, including other errors, is returned
        // unchanged for the caller to inspect.
        var first = await sendRequest();
        if (first.StatusCode != HttpStatusCode.Unauthorized)
            return first;

        // The first response is disposed because the caller receives either a synthetic 401 or the
        // second response instead.
        first.Dispose();
        _sessionAuthenticated = false;
        var (reauthOk, _, _) = await EnsureAuthenticatedAsync(creds, forceRefresh: true, ct);
        if (!reauthOk)
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);

        return await sendRequest();
    }

    private async Task<HashSet<string>> GetClientUuidsAsync((string Username, string Password) creds, CancellationToken ct)
    {
        // A case-insensitive set, so UUIDs differing only in letter case count as the same client.
        var uuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var listResp = await GetWithAuthRetryAsync(_apolloApiBaseUrl + "/api/clients/list", creds, ct);
            if (!listResp.IsSuccessStatusCode)
                return uuids;

            var listJson = await listResp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(listJson);
            var root = doc.RootElement;
            // A failed list request or an unexpected JSON shape yields an empty or partial set
            // rather than an error. Only cancellation escapes the catch below.
            if (!root.TryGetProperty("named_certs", out var certs) || certs.ValueKind != JsonValueKind.Array)
                return uuids;

            foreach (var cert in certs.EnumerateArray())
            {
                // A missing or null uuid becomes an empty string, which is skipped.
                var uuid = cert.TryGetProperty("uuid", out var uEl) ? uEl.GetString() ?? "" : "";
                if (!string.IsNullOrWhiteSpace(uuid)) uuids.Add(uuid);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Log("pair", $"WARN: Failed to snapshot Apollo clients before PIN approval: {ex.Message}");
        }

        return uuids;
    }

    /// <summary>
    /// Polls Apollo's client list after PIN submission and ensures any new client
    /// (or one whose name matches) carries the full permission mask.
    /// </summary>
    private async Task EnsureClientPermissionsAsync(
        string clientName,
        HashSet<string> existingUuids,
        (string Username, string Password) creds,
        CancellationToken ct)
    {
        try
        {
            // Up to 20 polls with 150 ms pauses between them gives roughly 2.85 s of waiting plus
            // request time before giving up silently.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                using var listResp = await GetWithAuthRetryAsync(_apolloApiBaseUrl + "/api/clients/list", creds, ct);
                if (!listResp.IsSuccessStatusCode)
                {
                    _log.Log("pair", $"WARN: Apollo /api/clients/list returned ({(int)listResp.StatusCode}) when checking permissions.");
                    return;
                }

                var listJson = await listResp.Content.ReadAsStringAsync(ct);
                using var doc = JsonDocument.Parse(listJson);
                var root = doc.RootElement;
                // An unexpected list shape ends polling without logging.
                if (!root.TryGetProperty("named_certs", out var certs) || certs.ValueKind != JsonValueKind.Array)
                    return;

                bool sawNewClient = false;
                foreach (var cert in certs.EnumerateArray())
                {
                    var uuid = cert.TryGetProperty("uuid", out var uEl) ? uEl.GetString() ?? "" : "";
                    if (string.IsNullOrWhiteSpace(uuid)) continue;
                    var name = cert.TryGetProperty("name", out var nEl) ? nEl.GetString() ?? "" : "";
                    bool isNewClient = !existingUuids.Contains(uuid);
                    if (isNewClient) sawNewClient = true;
                    // Entries already present before pairing are touched only when their name
                    // starts with clientName, ignoring case. For example, "Den" matches an
                    // existing "Den TV".
                    if (!isNewClient && !name.StartsWith(clientName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // A missing or non-integer perm reads as 0, and 0 | mask is exactly the mask.
                    var perm = ReadIntFlexible(cert, "perm");
                    // Skipped only when every bit of the mask is already set. OR-ing keeps any
                    // extra bits the client already has.
                    if ((perm & ApolloAllClientPermissions) == ApolloAllClientPermissions)
                        continue;

                    // The whole record is echoed back with its current values. A flag that is
                    // absent or not literally true is sent as false, and a missing display_mode is
                    // sent as an empty string.
                    var updateBody = new Dictionary<string, object?>
                    {
                        ["uuid"] = uuid,
                        ["name"] = name,
                        ["display_mode"] = cert.TryGetProperty("display_mode", out var dmEl) ? dmEl.GetString() ?? "" : "",
                        ["allow_client_commands"] = cert.TryGetProperty("allow_client_commands", out var cmdEl)
                            && cmdEl.ValueKind == JsonValueKind.True,
                        ["enable_legacy_ordering"] = cert.TryGetProperty("enable_legacy_ordering", out var legEl)
                            && legEl.ValueKind == JsonValueKind.True,
                        ["always_use_virtual_display"] = cert.TryGetProperty("always_use_virtual_display", out var vdEl)
                            && vdEl.ValueKind == JsonValueKind.True,
                        ["perm"] = perm | ApolloAllClientPermissions,
                        ["do"] = CloneJsonArrayOrEmpty(cert, "do"),
                        ["undo"] = CloneJsonArrayOrEmpty(cert, "undo"),
                    };

                    using var updateResp = await PostJsonWithAuthRetryAsync(
                        _apolloApiBaseUrl + "/api/clients/update",
                        updateBody,
                        creds,
                        ct);
                    var updateBodyText = await updateResp.Content.ReadAsStringAsync(ct);
                    if (updateResp.IsSuccessStatusCode && HasJsonStatusTrue(updateBodyText))
                        _log.Log("pair", $"Granted full Apollo permissions to client '{name}' (uuid={uuid}).");
                    else
                        _log.Log("pair", $"WARN: Apollo /api/clients/update failed for '{name}' ({(int)updateResp.StatusCode}): {updateBodyText}");
                }

                // Stop as soon as a brand-new client (not in our pre-PIN snapshot) appears;
                // otherwise keep a bounded poll budget before giving up on auto-granting permissions.
                if (sawNewClient)
                    return;

                // Passing ct lets a caller cancel between polls. That cancellation propagates
                // because of the filter below.
                await Task.Delay(150, ct);
            }
        }
        // A request that outlives the HttpClient timeout is a failure here, not a caller cancel.
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.Log("pair", $"WARN: Failed to update Apollo client permissions for '{clientName}': {ex.Message}");
        }
    }

    private static int ReadIntFlexible(JsonElement obj, string propName)
    {
        if (!obj.TryGetProperty(propName, out var el)) return 0;
        // Accepts a JSON number or a numeric string, so both 42 and "42" return 42. Fractional,
        // out-of-range or unparsable values return 0.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var gotInt)) return gotInt;
        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out var gotStr)) return gotStr;
        return 0;
    }

    /// <summary>Reads <c>do</c>/<c>undo</c> as a cloned JSON array, or an empty array when absent or not an array.</summary>
    private static JsonElement CloneJsonArrayOrEmpty(JsonElement obj, string propName)
    {
        // Cloning detaches the element from the caller's JsonDocument, which is disposed after the
        // update request is built.
        if (obj.TryGetProperty(propName, out var el) && el.ValueKind == JsonValueKind.Array)
            return el.Clone();
        // The empty array is cloned for the same reason, since its own document is disposed on
        // return.
        using var empty = JsonDocument.Parse("[]");
        return empty.RootElement.Clone();
    }

    /// <summary>
    /// Any parse failure or non-object root returns false. Only a literal JSON true counts, so
    /// "true" or 1 does not.
    /// </summary>
    private static bool HasJsonStatusTrue(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("status", out var el)
                   && el.ValueKind == JsonValueKind.True;
        }
        catch { return false; }
    }

    private (string Username, string Password)? TryLoadCredentials()
    {
        // Probe known Apollo install locations in order: data dir, app dir,
        // then the default Program Files install.
        var candidates = new[]
        {
            Path.Combine(_dataDir, "apollo", CredsFileName),
            Path.Combine(_appDir, "apollo", CredsFileName),
            Path.Combine("C:\\Program Files\\Apollo\\config", CredsFileName),
        };

        // The first file with a non-blank username and password wins. A file with blank or missing
        // fields is skipped silently, while a parse or read error is logged before trying the next
        // path.
        foreach (var path in candidates)
        {
            try
            {
                if (!File.Exists(path)) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var username = doc.RootElement.TryGetProperty("username", out var uEl) ? uEl.GetString() : null;
                var password = doc.RootElement.TryGetProperty("password", out var pEl) ? pEl.GetString() : null;
                if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
                    return (username, password);
            }
            catch (Exception ex)
            {
                _log.Log("pair", $"WARN: Failed to read Apollo credentials from '{path}': {ex.Message}");
            }
        }

        return null;
    }
}
