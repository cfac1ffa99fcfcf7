/*
 * Registers the library HTTP API: triggering a sync, reading sync status, switching the configured
 * library source and previewing a provider scan. Each handler that takes a source name checks it
 * with LibrarySourceMode.IsValid and answers 400 before doing any work; the sync and switch routes
 * then use the normalized form. Syncs run on Task.Run with CancellationToken.None, so the POST and
 * PUT handlers answer at once, the sync is not tied to the request, and its failures are only
 * logged. Status and preview read LibrarySyncService and reshape its results into snake_case JSON.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TvGameLauncher.Core.Library;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.Server;

internal static class LibraryEndpoints
{
    /// <summary>
    /// POST /api/sync body. <c>source</c> is optional; omit it (or send null) to use the
    /// configured <c>library_source</c>.
    /// </summary>
    private sealed record SyncRequest(
        [property: JsonPropertyName("close_playnite")] bool ClosePlaynite = false,
        [property: JsonPropertyName("source")] string? Source = null);

    /// <summary>
    /// PUT /api/library/source body. <c>sync_now</c> kicks off a background sync with the
    /// newly selected source when true.
    /// </summary>
    private sealed record LibrarySourceRequest(
        [property: JsonPropertyName("source")] string Source,
        [property: JsonPropertyName("sync_now")] bool SyncNow = false);

    /// <summary>
    /// Called while building the app; all four route lambdas capture the passed services for the
    /// app's lifetime.
    /// </summary>
    public static void Map(
        Microsoft.AspNetCore.Builder.WebApplication app,
        LibrarySyncService syncService,
        ConsoleConfigStore configStore,
        TvGameLauncher.Core.Abstractions.ILauncherLogger log)
    {
        app.MapPost("/api/sync", async (Microsoft.AspNetCore.Http.HttpContext ctx) =>
        {
            SyncRequest? body = null;
            // Only a body with a declared positive Content-Length is read; an empty POST, or one
            // with no Content-Length, leaves body null and falls back to no Playnite close and the
            // configured source.
            if (ctx.Request.ContentLength is > 0)
            {
                try
                {
                    // A body that fails to deserialize returns 400; a JSON null literal
                    // deserializes to null and is treated like no body.
                    body = await ctx.Request.ReadFromJsonAsync<SyncRequest>();
                }
                catch
                {
                    return Microsoft.AspNetCore.Http.Results.BadRequest(
                        new { success = false, message = "Invalid JSON payload" });
                }
            }

            // Validate an explicit per-request source override up-front (400 on a bad name).
            // When omitted, the sync uses the configured library_source.
            string? explicitSource = null;
            if (!string.IsNullOrWhiteSpace(body?.Source))
            {
                if (!LibrarySourceMode.IsValid(body!.Source))
                {
                    return Microsoft.AspNetCore.Http.Results.BadRequest(new
                    {
                        success = false,
                        message = "Invalid 'source'. Expected 'native' or 'playnite'.",
                    });
                }

                // Only the normalized spelling is used from here on, so the log line, the response
                // and the sync all agree.
                explicitSource = LibrarySourceMode.Normalize(body.Source);
            }

            var closePlaynite = body?.ClosePlaynite ?? false;
            // effectiveSource is only for the log and the response; the sync receives
            // explicitSource, which stays null when no override was sent.
            var effectiveSource = explicitSource ?? syncService.ConfiguredSource;

            log.Log("http", $"POST /api/sync (close_playnite={closePlaynite}, source={effectiveSource})");

            // Fire-and-forget background task
            _ = Task.Run(async () =>
            {
                try
                {
                    await syncService.SyncAsync(new LibrarySyncOptions(
                        ClosePlayniteFirst: closePlaynite,
                        ExplicitSource: explicitSource,
                        DryRun: false), noNotify: false, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    log.Log("http", $"ERROR: Background sync failed: {ex.Message}");
                }
            });

            // 202 is returned before the sync has run, so success here only means the request was
            // valid.
            return Microsoft.AspNetCore.Http.Results.Accepted(value: new
            {
                success = true,
                status = "syncing_library",
                source = effectiveSource,
            });
        });

        app.MapGet("/api/library/status", () =>
        {
            // Read once so the null check and every field below come from the same result object.
            var res = syncService.LastResult;
            return Microsoft.AspNetCore.Http.Results.Ok(new
            {
                source = syncService.ConfiguredSource,
                playnite_detected = syncService.IsPlayniteDetected,
                last_sync = res == null ? null : new
                {
                    success = res.Success,
                    provider = res.ProviderId,
                    game_count = res.GameCount,
                    installed_count = res.InstalledCount,
                    error_reason = res.ErrorReason,
                    error_message = res.ErrorMessage,
                    scanners = res.Scanners
                }
            });
        });

        // Dedicated setter for the library source selector. Distinct from POST /api/sync,
        // which only triggers a sync (taking an optional source override per call).
        app.MapPut("/api/library/source", async (Microsoft.AspNetCore.Http.HttpContext ctx) =>
        {
            // Returns 501 when the store passed to Map was null, before the body is read.
            if (configStore is null)
            {
                return Microsoft.AspNetCore.Http.Results.Json(
                    new { success = false, message = "Config store not configured" },
                    statusCode: 501);
            }

            LibrarySourceRequest? request;
            try
            {
                // Unlike /api/sync, the body is required here: parse errors give 400, and a body
                // that deserializes to null is rejected by the check below.
                request = await ctx.Request.ReadFromJsonAsync<LibrarySourceRequest>();
            }
            catch
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest(
                    new { success = false, message = "Invalid JSON payload" });
            }

            if (request is null || !LibrarySourceMode.IsValid(request.Source))
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest(new
                {
                    success = false,
                    message = "Invalid 'source'. Expected 'native' or 'playnite'.",
                });
            }

            var normalized = LibrarySourceMode.Normalize(request.Source);
            var cfg = configStore.Current;
            // The current config object is changed and saved before any sync starts, so a failing
            // sync does not undo the switch.
            cfg.LibrarySource = normalized;
            configStore.Save(cfg);
            log.Log("http", $"PUT /api/library/source -> Switched library_source to '{normalized}'");

            if (request.SyncNow)
            {
                // Kick off a background sync with the newly-selected source, passed explicitly
                // rather than relying on ConfiguredSource.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await syncService.SyncAsync(new LibrarySyncOptions(
                            ClosePlayniteFirst: false,
                            ExplicitSource: normalized,
                            DryRun: false), noNotify: false, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        log.Log("http", $"ERROR: Post-switch sync failed: {ex.Message}");
                    }
                });
            }

            // sync_triggered echoes the request flag; it says nothing about whether the background
            // sync succeeds.
            return Microsoft.AspNetCore.Http.Results.Ok(new
            {
                success = true,
                source = normalized,
                playnite_detected = syncService.IsPlayniteDetected,
                sync_triggered = request.SyncNow,
            });
        });

        // Provider scan preview for the UI: returns id, game count, any error reason and
        // the scanned games.
        app.MapGet("/api/library/preview", async (Microsoft.AspNetCore.Http.HttpContext ctx, System.Threading.CancellationToken ct) =>
        {
            // Only the first 'source' query value is used; a missing or blank value skips
            // validation and is passed to PreviewAsync as given, not normalized.
            var requestedSource = ctx.Request.Query["source"].FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(requestedSource) && !LibrarySourceMode.IsValid(requestedSource))
            {
                return Microsoft.AspNetCore.Http.Results.BadRequest(new
                {
                    success = false,
                    message = "Invalid 'source'. Expected 'native' or 'playnite'.",
                });
            }

            // Unlike the sync routes, the scan is awaited and receives the request's cancellation
            // token.
            var preview = await syncService.PreviewAsync(requestedSource, ct);
            return Microsoft.AspNetCore.Http.Results.Ok(new
            {
                success = preview.Success,
                provider = preview.ProviderId,
                game_count = preview.GameCount,
                installed_count = preview.InstalledCount,
                error_reason = preview.ErrorReason,
                error_message = preview.ErrorMessage,
                scanners = preview.Scanners,
                games = preview.Catalog?.Games ?? new List<global::TvGameLauncher.Core.Models.GameEntry>(),
            });
        });
    }
}
