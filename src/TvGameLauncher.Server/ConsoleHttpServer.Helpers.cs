/*
 * Provides the helper logic behind a local HTTP server for a TV game launcher. It builds a JSON
 * diagnostics export from the recent log, the last library sync, the streaming setup and a trace
 * recorder, which is created lazily if none was injected. It serves UI and artwork files, resizing
 * backgrounds and covers when the query asks for a size. It also works out LAN addresses, link
 * type and GPU names, and checks whether a request comes from loopback or a local origin. A
 * lock-guarded network-check state ties the TV heartbeat and pending check id together, and
 * Dispose stops the web app and releases the owned recorder and upload service.
 */
using System.Runtime.Versioning;
using System.Net;
using System.Collections.Immutable;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Primitives;
using Microsoft.Win32;
using TvGameLauncher.Core;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Library;
using TvGameLauncher.Core.Library.Artwork;
using TvGameLauncher.Core.Library.Scanners;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.Server;

public sealed partial class ConsoleHttpServer : IDisposable
{
    /// <summary>
    /// Built once per process by CreateProbePayloadChunk and shared by every server instance.
    /// </summary>
    private static readonly byte[] ProbePayloadChunk = CreateProbePayloadChunk();
    /// <summary>
    /// Case-insensitive matching lets TV event payloads bind whatever casing the client sends for
    /// property names.
    /// </summary>
    private static readonly JsonSerializerOptions TvEventsJsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Indented output with null members dropped keeps the export readable, and relaxed escaping
    /// leaves characters such as &lt; and &gt; in log lines unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions DiagnosticsJsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Returns the injected recorder when there is one; otherwise it builds a single fallback
    /// recorder on first use, with default session and event limits, and reuses it until Dispose
    /// clears it.
    /// </summary>
    private DiagnosticsTraceRecorder EnsureTraceRecorder()
    {
        // The injected recorder is never swapped, so this fast path needs no lock.
        if (_traceRecorder != null)
            return _traceRecorder;

        // The lock stops two concurrent callers from each creating a fallback recorder.
        lock (_fallbackRecorderLock)
        {
            _fallbackTraceRecorder ??= new DiagnosticsTraceRecorder(
                UtcClock.Instance,
                _stateTracker,
                null,
                DiagnosticsTraceRecorder.DefaultMaxSessions,
                DiagnosticsTraceRecorder.DefaultMaxEventsPerSession);
            return _fallbackTraceRecorder;
        }
    }

    /// <summary>
    /// Gathers the last 500 log lines, the current config and settings, the last sync result, the
    /// streaming setup probe and the GPU info, and hands them all to the recorder, which builds the
    /// document that is then serialized.
    /// </summary>
    public string BuildDiagnosticsExportJson()
    {
        var tail = ReadLogTail(500);
        var cfg = _configStore?.Current;
        var settings = _settingsStore.Read();
        var syncResult = _coordinator.SyncService.LastResult;
        // Stays null when no library sync has run yet, so the serializer leaves the field out of
        // the export.
        LibrarySyncDiagnostics? librarySync = syncResult is null
            ? null
            : new LibrarySyncDiagnostics(
                syncResult.ProviderId,
                syncResult.Success,
                syncResult.GameCount,
                syncResult.InstalledCount,
                syncResult.Scanners,
                syncResult.ErrorReason);
        // With no probe delegate the status is null, and the backend is reported as unknown.
        var streamingSetup = BuildStreamingBackendDiagnostics(_probeSystemSetup?.Invoke());

        var recorder = EnsureTraceRecorder();
        // Only the fallback recorder misses the last network check, so it is copied in before
        // export; an injected recorder is not fed here.
        if (_traceRecorder == null && _lastNetworkCheck != null)
            recorder.RecordNetworkCheck(_lastNetworkCheck);

        var doc = recorder.BuildExportDocument(
            ServerVersion,
            cfg,
            settings,
            tail,
            librarySync,
            _pcGpu.Value,
            streamingSetup,
            _gamepadHub);
        return JsonSerializer.Serialize(doc, DiagnosticsJsonOptions);
    }

    /// <summary>
    /// Maps a setup status into diagnostics and attaches the last 100 lines of the backend's own
    /// log, run through the sanitizer, when a backend is installed or detected.
    /// </summary>
    private static StreamingBackendDiagnostics BuildStreamingBackendDiagnostics(SystemSetupStatus? status)
    {
        // Unknown backend, every flag false and no log lines when nothing was probed.
        if (status == null)
            return new StreamingBackendDiagnostics("unknown", false, false, false, false, false, Array.Empty<string>());

        IReadOnlyList<string> snippet = Array.Empty<string>();
        if (status.IsApolloInstalled || status.IsExternalSunshineDetected)
        {
            // The install folder is picked by an exact, case-sensitive compare of
            // StreamingBackend; any other value falls back to the second fixed folder.
            var logPath = System.IO.Path.Combine(
                status.StreamingBackend == "sunshine" ? @"C:\Program Files\Sunshine" : @"C:\Program Files\Apollo",
                "config",
                "sunshine.log");
            snippet = ReadFileTail(logPath, 100)
                .Select(DiagnosticsSanitizer.SanitizeLogLine)
                .ToArray();
        }

        return new StreamingBackendDiagnostics(
            status.StreamingBackend,
            status.IsApolloInstalled,
            status.IsApolloRunning,
            status.IsApolloSidecarEnabled,
            status.IsExternalSunshineDetected,
            status.IsExternalSunshineRunning,
            snippet);
    }

    /// <summary>
    /// True only while the last TV heartbeat is at most 15 seconds old; the default value means no
    /// TV has been seen yet. For example, a heartbeat 16 seconds ago reports offline.
    /// </summary>
    private bool IsTvClientOnline()
    {
        lock (_networkCheckLock)
        {
            return _lastTvClientSeenUtc != default
                   && (DateTime.UtcNow - _lastTvClientSeenUtc).TotalSeconds <= 15;
        }
    }

    /// <summary>
    /// Returns the pending network-check id only within 60 seconds of its request; an older id is
    /// cleared here as a side effect, so later calls also see null.
    /// </summary>
    private string? GetActivePendingNetworkCheckId()
    {
        lock (_networkCheckLock)
        {
            if (_pendingNetworkCheckId is null)
                return null;

            if ((DateTime.UtcNow - _pendingNetworkCheckRequestedAtUtc).TotalSeconds > 60)
            {
                _pendingNetworkCheckId = null;
                return null;
            }

            return _pendingNetworkCheckId;
        }
    }

    /// <summary>
    /// Reads launcher.log from the server's base directory.
    /// </summary>
    private string[] ReadLogTail(int maxLines)
    {
        var logPath = Path.Combine(_baseDir, "launcher.log");
        return ReadFileTail(logPath, maxLines);
    }

    /// <summary>
    /// Streams the file line by line and keeps only the newest maxLines in a queue, so memory stays
    /// bounded however large the file is. With maxLines 3 and lines a,b,c,d, d evicts a and the
    /// result is b,c,d.
    /// </summary>
    private static string[] ReadFileTail(string logPath, int maxLines)
    {
        // A missing file yields an empty array rather than an error line.
        if (!File.Exists(logPath))
            return Array.Empty<string>();

        try
        {
            // FileShare.ReadWrite lets the log be read while the logger still has it open for
            // writing.
            using var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs, Encoding.UTF8);
            var queue = new Queue<string>(maxLines);
            while (sr.ReadLine() is { } line)
            {
                if (queue.Count == maxLines)
                    queue.Dequeue();
                queue.Enqueue(line);
            }
            return queue.ToArray();
        }
        catch (Exception ex)
        {
            // Read failures come back as a single readable line, so the diagnostics export still
            // builds.
            return new[] { $"[Failed to read log: {ex.Message}]" };
        }
    }

    /// <summary>
    /// Serves the bundled server UI page when it exists, marked no-store so a new bundle shows at
    /// once; otherwise it returns the built-in fallback HTML.
    /// </summary>
    private IResult ServeServerUi(HttpContext ctx)
    {
        var bundlePath = _assets.ResolveAssetPath("server-ui", "index.html");
        if (bundlePath != null)
        {
            ctx.Response.Headers.CacheControl = "no-store";
            return Results.File(bundlePath, "text/html; charset=utf-8");
        }

        return Results.Content(ServerUiFallbackHtml, "text/html; charset=utf-8");
    }

    /// <summary>
    /// The file name is checked before any lookup, so an unsafe name gets 400 and an unknown file
    /// gets 404.
    /// </summary>
    private IResult ServeUiFile(string fileName, HttpContext ctx)
    {
        if (!ConsoleAssetResolver.IsSafeFileName(fileName))
            return Results.BadRequest();

        var path = _assets.ResolveUiBundleFile(fileName);
        if (path == null)
            return Results.NotFound();

        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Picks the content type from the extension; unlisted extensions are sent as a generic
        // binary stream.
        var contentType = ext switch
        {
            ".html" => "text/html; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".js" => "application/javascript; charset=utf-8",
            ".json" => "application/json; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            _ => "application/octet-stream",
        };

        ctx.Response.Headers.CacheControl = "no-store";
        return Results.File(path, contentType);
    }

    /// <summary>
    /// Resolves an artwork file directly or through a game-id alias. For backgrounds or covers with
    /// a parsable w/h query it then tries a resized cached copy, and otherwise sends the original
    /// with a one-day public cache.
    /// </summary>
    private IResult ServeAsset(string subDir, string fileName, HttpContext ctx)
    {
        if (!ConsoleAssetResolver.IsSafeFileName(fileName))
            return Results.BadRequest();

        // Steam (and other providers) can populate Cover/BgUrl with /api/covers/<appid>.jpg
        // even if the bundled UI metadata still references a different sanitized filename.
        var isCoverFallback = false;
        var path = _assets.ResolveAssetPath(subDir, fileName);
        // Only tried when the direct lookup fails; it also reports whether a cover is standing in
        // for a background.
        if (path == null)
            path = TryResolveAssetByGameIdAlias(subDir, fileName, out isCoverFallback);

        if (path == null)
            return Results.NotFound();

        // When the background is comfortably larger than the screen, serve a cached file resized to the requested viewport
        if (string.Equals(subDir, "backgrounds", StringComparison.OrdinalIgnoreCase)
            && BackdropImagePolicy.TryParseTargetSize(
                ctx.Request.Query["w"].FirstOrDefault(),
                ctx.Request.Query["h"].FirstOrDefault(),
                out var targetW,
                out var targetH))
        {
            // A non-blank style query overrides the stored backdrop style for this request only.
            var styleRaw = ctx.Request.Query["style"].FirstOrDefault();
            var hasStyleOverride = !string.IsNullOrWhiteSpace(styleRaw);
            var style = hasStyleOverride
                ? BackdropImagePolicy.ParseStyle(styleRaw!)
                : _settingsStore.GetBackdropStyle();

            // The chosen style is echoed back so the client can see which style was applied.
            ctx.Response.Headers["X-Backdrop-Style"] = BackdropImagePolicy.ToStyleQueryValue(style);

            // A null processor or a null result means no processed copy, and the original file is
            // served below.
            var backdrop = _backdropProcessor?.TryPrepareBackdrop(path, targetW, targetH, isCoverFallback, style);
            if (backdrop != null)
            {
                // A style given in the URL fixes the output, so it can be cached for a day;
                // without it the result follows the stored setting, so the client must revalidate.
                ctx.Response.Headers.CacheControl = hasStyleOverride
                    ? "public, max-age=86400"
                    : "no-cache";
                ctx.Response.Headers["X-Backdrop-Mode"] = BackdropImagePolicy.ToHeaderValue(backdrop.Mode);
                return Results.File(backdrop.FilePath, backdrop.ContentType);
            }

            // Marks that resizing was asked for but the original file is being sent.
            ctx.Response.Headers["X-Backdrop-Mode"] = "original";
        }
        else if (string.Equals(subDir, "covers", StringComparison.OrdinalIgnoreCase)
                 && CoverImagePolicy.TryParseTargetSize(
                     ctx.Request.Query["w"].FirstOrDefault(),
                     ctx.Request.Query["h"].FirstOrDefault(),
                     out var coverTargetW,
                     out var coverTargetH))
        {
            // Covers have no style choice, so a processed cover is always cacheable for a day.
            var cover = _backdropProcessor?.TryPrepareCover(path, coverTargetW, coverTargetH);
            if (cover != null)
            {
                ctx.Response.Headers.CacheControl = "public, max-age=86400";
                ctx.Response.Headers["X-Cover-Mode"] = "downscale";
                return Results.File(cover.FilePath, cover.ContentType);
            }

            ctx.Response.Headers["X-Cover-Mode"] = "original";
        }

        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Any extension other than png, webp or gif is labelled as JPEG.
        var contentType = ext switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => "image/jpeg",
        };

        ctx.Response.Headers.CacheControl = "public, max-age=86400";
        return Results.File(path, contentType);
    }

    /// <summary>
    /// Treats the requested file name, minus its extension, as a game key and tries the game's
    /// stored art URLs. For example, a background request for "1234.jpg" looks up game "1234", then
    /// tries its background URL and then its cover URL.
    /// </summary>
    private string? TryResolveAssetByGameIdAlias(string subDir, string fileName, out bool isCoverFallback)
    {
        isCoverFallback = false;

        var requestedKey = Path.GetFileNameWithoutExtension(fileName);
        if (string.IsNullOrWhiteSpace(requestedKey))
            return null;

        var game = _catalog.ResolveGame(requestedKey);
        if (game == null)
            return null;

        // Prefer current UI references first, then the opposite art type as fallback.
        var isBackgroundRequest = string.Equals(subDir, "backgrounds", StringComparison.OrdinalIgnoreCase);
        // The art type that matches the request comes first and the other type second.
        string[] candidateUrls = isBackgroundRequest
            ? [game.BgUrl, game.CoverUrl]
            : [game.CoverUrl, game.BgUrl];

        foreach (var url in candidateUrls)
        {
            if (string.IsNullOrWhiteSpace(url))
                continue;

            var trimmed = url.Trim();
            string effectiveSubDir;
            string extractedName;
            if (trimmed.StartsWith("/api/backgrounds/", StringComparison.OrdinalIgnoreCase))
            {
                effectiveSubDir = "backgrounds";
                extractedName = trimmed["/api/backgrounds/".Length..];
            }
            else if (trimmed.StartsWith("/api/covers/", StringComparison.OrdinalIgnoreCase))
            {
                effectiveSubDir = "covers";
                extractedName = trimmed["/api/covers/".Length..];
            }
            else
            {
                // URLs that don't point at this server's backgrounds or covers routes can't be
                // mapped to a local file and are skipped.
                continue;
            }

            // Strips any query, so "/api/covers/1234.jpg?v=2" becomes "1234.jpg" before the safety
            // check.
            var qIdx = extractedName.IndexOf('?');
            if (qIdx >= 0)
                extractedName = extractedName[..qIdx];

            if (!ConsoleAssetResolver.IsSafeFileName(extractedName))
                continue;

            var candidatePath = _assets.ResolveAssetPath(effectiveSubDir, extractedName);
            if (candidatePath != null)
            {
                // Set only when a background request ends up on a cover file, so the backdrop
                // processor can treat that image differently.
                isCoverFallback = isBackgroundRequest
                    && string.Equals(effectiveSubDir, "covers", StringComparison.OrdinalIgnoreCase);
                return candidatePath;
            }
        }

        return null;
    }

    /// <summary>
    /// Lazily yields network interfaces that are up, are Ethernet or Wi-Fi, are not flagged as
    /// virtual or VPN, and have at least one gateway. If the system query throws, the sequence is
    /// simply empty.
    /// </summary>
    private static IEnumerable<System.Net.NetworkInformation.NetworkInterface> EnumeratePhysicalLanInterfaces()
    {
        System.Net.NetworkInformation.NetworkInterface[] all;
        try
        {
            all = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
        }
        catch
        {
            yield break;
        }

        foreach (var ni in all)
        {
            if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                continue;
            if (ni.NetworkInterfaceType is not (System.Net.NetworkInformation.NetworkInterfaceType.Ethernet
                or System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211))
                continue;
            if (LanInterfacePolicy.IsVirtualOrVpnAdapter(ni.Name, ni.Description))
                continue;

            System.Net.NetworkInformation.IPInterfaceProperties props;
            try
            {
                props = ni.GetIPProperties();
            }
            catch
            {
                // An interface whose IP properties can't be read is skipped rather than ending the
                // scan.
                continue;
            }

            if (props.GatewayAddresses.Count == 0)
                continue;

            yield return ni;
        }
    }

    /// <summary>
    /// Collects the usable LAN IPv4 addresses of the interfaces above; any failure part way through
    /// returns whatever was found so far.
    /// </summary>
    private static List<IPAddress> ResolvePhysicalLanAddresses()
    {
        var results = new List<IPAddress>();
        try
        {
            foreach (var ni in EnumeratePhysicalLanInterfaces())
            {
                foreach (var addr in ni.GetIPProperties().UnicastAddresses)
                {
                    if (LanInterfacePolicy.IsUsableLanIpv4(addr.Address))
                        results.Add(addr.Address);
                }
            }
        }
        catch
        {
            // Ignore so at least the loopback address is always presented.
        }

        return results;
    }

    private string[] ResolveLanUrls()
    {
        if (_loopbackOnly)
            return new[] { $"http://127.0.0.1:{_port}" };

        var urls = new List<string> { $"http://127.0.0.1:{_port}" };
        foreach (var ip in ResolvePhysicalLanAddresses())
            urls.Add($"http://{ip}:{_port}");
        return urls.ToArray();
    }

    /// <summary>
    /// Wi-Fi radio rate (Mbps) or Ethernet link speed (Mbps). Returns (PcLinkKind, PcLinkMbps).
    /// </summary>
    private static (string PcLinkKind, int? PcLinkMbps) DetectPrimaryPcLinkInfo()
    {
        try
        {
            // The first Wi-Fi speed is kept in case no Ethernet interface turns up later in the
            // scan.
            int? firstWifiMbps = null;
            var hasWifi = false;

            foreach (var ni in EnumeratePhysicalLanInterfaces())
            {
                // Speed is in bits per second; values outside the range are treated as unknown.
                // For example, 1_000_000_000 becomes 1000 Mbps.
                var linkMbps = ni.Speed is > 0 and < 1_000_000_000_000
                    ? (int?)Math.Round(ni.Speed / 1_000_000d)
                    : null;

                // The first Ethernet interface found wins at once, even if a Wi-Fi interface came
                // earlier.
                if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet)
                    return ("ethernet", linkMbps);

                if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                {
                    hasWifi = true;
                    firstWifiMbps ??= linkMbps;
                }
            }

            if (hasWifi)
                return ("wifi", firstWifiMbps);
        }
        catch
        {
            // ignore
        }

        // Reached when no qualifying interface exists or the scan threw.
        return ("unknown", null);
    }

    /// <summary>
    /// Windows display adapter names (registry class — no WMI).
    /// </summary>
    private static PcGpuCapabilities DetectPcGpuCapabilities()
    {
        // Off Windows, or when the key is missing or reading throws, the result is an empty name
        // with the flag false.
        if (!OperatingSystem.IsWindows())
            return new PcGpuCapabilities("", false);

        try
        {
            using var classKey = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (classKey == null)
                return new PcGpuCapabilities("", false);

            var names = new List<string>();
            foreach (var sub in classKey.GetSubKeyNames())
            {
                // Only four-digit numeric subkeys are read for a DriverDesc; other subkeys of the
                // class key are skipped.
                if (sub.Length != 4 || !int.TryParse(sub, out _))
                    continue;
                using var adapterKey = classKey.OpenSubKey(sub);
                if (adapterKey?.GetValue("DriverDesc") is string desc && !string.IsNullOrWhiteSpace(desc))
                    names.Add(desc);
            }

            // The policy turns the collected adapter descriptions into the capability result.
            return GpuCapabilitiesPolicy.Evaluate(names);
        }
        catch
        {
            return new PcGpuCapabilities("", false);
        }
    }

    /// <summary>
    /// Prefers the host id reported live by the sidecar, then the id saved in config, and finally
    /// an empty string.
    /// </summary>
    private string ResolveStreamingHostUuid()
    {
        var live = _sidecarManager?.GetStatus()?.HostUuid;
        if (!string.IsNullOrWhiteSpace(live))
            return live;
        return _configStore?.Current?.SunshineHostUuid ?? "";
    }

    public void Dispose()
    {
        // Holding the switch lock keeps the app from being started or swapped while it is torn
        // down.
        lock (_switchLock)
        {
            if (_app != null)
            {
                try
                {
                    // Stopping waits at most two seconds; a timeout or error is ignored and
                    // disposal still runs in finally.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    _app.StopAsync(cts.Token).GetAwaiter().GetResult();
                }
                catch { }
                finally
                {
                    try { _app.DisposeAsync().AsTask().GetAwaiter().GetResult(); } catch { }
                    // Clearing the app and base address makes a second Dispose call skip this
                    // block.
                    _app = null;
                    BaseAddress = null;
                }
            }
        }

        lock (_fallbackRecorderLock)
        {
            // Only the self-created fallback recorder is disposed here; an injected recorder is
            // left alone.
            _fallbackTraceRecorder?.Dispose();
            _fallbackTraceRecorder = null;
        }

        // The upload service is disposed only when this server created it.
        if (_ownsDiagnosticsUploadService)
        {
            (_diagnosticsUploadService as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// StartsWithSegments matches whole segments, so "/api/pair/requests/abc" matches but
    /// "/api/pair/requestsX" does not.
    /// </summary>
    private static bool IsLoopbackOnlyAdminPath(PathString path)
    {
        return path.Equals("/api/pair/start", StringComparison.OrdinalIgnoreCase)
               || path.Equals("/api/pair/requests", StringComparison.OrdinalIgnoreCase)
               || path.StartsWithSegments("/api/pair/requests", StringComparison.OrdinalIgnoreCase)
               || path.StartsWithSegments("/api/system-setup", StringComparison.OrdinalIgnoreCase)
               || path.Equals("/api/diagnostics/tv-perf/settings", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Flattens the setup status into snake_case fields with ok set to true, in the shape the JSON
    /// response sends.
    /// </summary>
    private static object SerializeSystemSetupStatus(SystemSetupStatus s) => new
    {
        ok = true,
        firewall_configured = s.IsFirewallConfigured,
        is_apollo_installed = s.IsApolloInstalled,
        is_apollo_running = s.IsApolloRunning,
        is_apollo_sidecar_enabled = s.IsApolloSidecarEnabled,
        is_apollo_creds_configured = s.IsApolloCredsConfigured,
        is_external_sunshine_detected = s.IsExternalSunshineDetected,
        is_external_sunshine_running = s.IsExternalSunshineRunning,
        has_bundled_apollo_installer = s.HasBundledApolloInstaller,
        streaming_backend = s.StreamingBackend,
        needs_admin_setup = s.NeedsAdminSetup,
        missing_items = s.MissingItems,
        is_elevated = s.IsElevated,
        network_profile = s.NetworkProfile,
        is_public_network = s.IsPublicNetwork,
    };

    private static bool IsLoopbackAndSameOrigin(HttpContext ctx)
    {
        if (!IsLoopbackRequest(ctx))
            return false;

        var origin = ctx.Request.Headers.Origin.ToString().Trim();
        if (string.IsNullOrEmpty(origin))
            return true;
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var u))
            return false;
        if (!string.Equals(u.Scheme, "http", StringComparison.OrdinalIgnoreCase))
            return false;
        var loopbackHost = string.Equals(u.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(u.Host, "localhost", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(u.Host, "[::1]", StringComparison.OrdinalIgnoreCase);
        return loopbackHost && u.Port == ctx.Connection.LocalPort;
    }

    /// <summary>Allows loopback or RFC1918 origins.</summary>
    private static bool IsLocalOrLanOrigin(string origin)
    {
        if (!Uri.TryCreate(origin.Trim(), UriKind.Absolute, out var u))
            return false;
        if (!string.Equals(u.Scheme, "http", StringComparison.OrdinalIgnoreCase))
            return false;
        var host = u.Host;
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            return true;
        if (!IPAddress.TryParse(host, out var ip))
            return false;
        // An IPv4 address wrapped in IPv6 is unwrapped first so the byte checks below see four
        // bytes.
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip))
            return true;
        var b = ip.GetAddressBytes();
        // Any other IPv6 address is rejected at this point.
        if (b.Length != 4)
            return false;
        return b[0] == 10
               || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
               || (b[0] == 192 && b[1] == 168);
    }

    private static bool IsLoopbackRequest(HttpContext ctx)
    {
        var remote = ctx.Connection.RemoteIpAddress;
        if (remote == null)
            return false;
        // Unwrapping makes an IPv4-mapped loopback count as loopback.
        if (remote.IsIPv4MappedToIPv6)
            remote = remote.MapToIPv4();
        return IPAddress.IsLoopback(remote);
    }

    /// <summary>
    /// Returns the peer address in plain IPv4 form when it was mapped, or an empty string when
    /// there is none.
    /// </summary>
    private static string NormalizeRemoteIp(HttpContext ctx)
    {
        var remote = ctx.Connection.RemoteIpAddress;
        if (remote == null)
            return "";
        if (remote.IsIPv4MappedToIPv6)
            remote = remote.MapToIPv4();
        return remote.ToString();
    }

    /// <summary>
    /// Saves any TV address, MAC or name reported by a client into the power-shortcut config, and
    /// does nothing when all three are empty or there is no config store.
    /// </summary>
    private void CaptureTvEndpointIfPresent(string? tvIp, string? tvMac, string? tvName)
    {
        if (_configStore == null)
            return;

        var cleanIp = (tvIp ?? "").Trim();
        var normMac = WebOsSsapProtocol.NormalizeMac(tvMac);
        var cleanName = (tvName ?? "").Trim();
        if (string.IsNullOrEmpty(cleanIp) && string.IsNullOrEmpty(normMac) && string.IsNullOrEmpty(cleanName))
            return;

        _configStore.UpdateTvPowerShortcut(
            s =>
            {
                // Loopback addresses are never stored as the TV address.
                if (!string.IsNullOrEmpty(cleanIp)
                    && !string.Equals(cleanIp, "127.0.0.1", StringComparison.Ordinal)
                    && !string.Equals(cleanIp, "::1", StringComparison.Ordinal))
                {
                    s.TvIp = cleanIp;
                }

                if (!string.IsNullOrEmpty(normMac))
                    s.TvMac = normMac;

                // A reported name only fills an empty name and never replaces one already stored.
                if (!string.IsNullOrEmpty(cleanName) && string.IsNullOrEmpty(s.TvName))
                    s.TvName = cleanName;
            });
    }

    /// <summary>
    /// Builds the overlay-conflict flags for the client, reading config and process state each time
    /// it is called.
    /// </summary>
    private object BuildOverlayConflictsSnapshot()
    {
        var cfg = _configStore?.Current;
        var scfg = cfg?.TvPowerShortcut;
        var xboxGameBar = _processes?.IsXboxGameBarGuideEnabled() ?? false;
        return new
        {
            show_big_picture_disable_hint = cfg != null
                                            && cfg.BigPictureHintPending
                                            && !cfg.BigPictureHintDismissed,
            big_picture_hint_dismissed = cfg?.BigPictureHintDismissed ?? false,
            xbox_game_bar_guide_enabled = xboxGameBar,
            shortcut_mode = NormalizeShortcutMode(scfg?.ShortcutMode),
        };
    }

    /// <summary>
    /// Any value other than start_select_hold, compared without case and including null, maps to
    /// guide_hold.
    /// </summary>
    private static string NormalizeShortcutMode(string? mode)
    {
        return string.Equals(mode, "start_select_hold", StringComparison.OrdinalIgnoreCase) ? "start_select_hold" : "guide_hold";
    }

    /// <summary>
    /// Real-time clock given to the fallback trace recorder.
    /// </summary>
    private sealed class UtcClock : IClock
    {
        public static readonly UtcClock Instance = new();

        public DateTime UtcNow => DateTime.UtcNow;

        public Task DelayAsync(TimeSpan delay, CancellationToken ct = default)
        {
            return Task.Delay(delay, ct);
        }
    }

    /// <summary>
    /// Body of a launch request as posted in JSON; the client id may be left out and then defaults
    /// to null.
    /// </summary>
    private sealed record LaunchRequest(
        [property: JsonPropertyName("game")] string Game,
        [property: JsonPropertyName("game_name")] string GameName,
        [property: JsonPropertyName("launch_id")] string LaunchId,
        [property: JsonPropertyName("client_id")] string? ClientId = null);
}
