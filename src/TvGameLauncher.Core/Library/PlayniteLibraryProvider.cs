/*
 * Runs an external sync script through the process system and reports the game count the catalog
 * repository already has cached. Dry-run is refused before any process is touched. When the
 * options ask for it, Playnite's desktop and fullscreen processes are closed first. The script's
 * exit code then decides the result: 0 is success, 2 is playnite_running, and anything else is
 * sync_failed. Exceptions other than cancellation become failure results instead of propagating.
 */
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Library;

/// <summary>Legacy Playnite sync script + existing catalog on disk.</summary>
public sealed class PlayniteLibraryProvider : ILibraryProvider
{
    private readonly IProcessSystem _processes;
    private readonly ICatalogRepository _catalog;
    private readonly IClock _clock;
    private readonly ILauncherLogger _log;

    public string Id => "playnite";

    public PlayniteLibraryProvider(
        IProcessSystem processes,
        ICatalogRepository catalog,
        IClock clock,
        ILauncherLogger log)
    {
        _processes = processes;
        _catalog = catalog;
        _clock = clock;
        _log = log;
    }

    public async Task<LibrarySyncResult> SyncAsync(LibrarySyncOptions options, CancellationToken ct)
    {
        // Returns a failure result with reason dry_run_unsupported and runs nothing.
        if (options.DryRun)
        {
            return new LibrarySyncResult(
                Success: false,
                ProviderId: Id,
                GameCount: 0,
                InstalledCount: 0,
                Scanners: new[]
                {
                    new ScannerReport("playnite", "skipped", 0, 0, "Dry-run preview is not supported for Playnite provider"),
                },
                ErrorReason: "dry_run_unsupported",
                ErrorMessage: "Playnite provider does not support dry-run preview; use source=native or POST /api/sync.");
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            if (options.ClosePlayniteFirst)
                await ClosePlayniteGracefullyAsync(ct);

            var exit = await _processes.RunSyncScriptAsync(ct);
            sw.Stop();
            switch (exit)
            {
                case 0:
                {
                    // The repository gives only a total, so the same count is reported as both
                    // games and installed games.
                    var cached = _catalog.GetCachedGameCount();
                    return new LibrarySyncResult(
                        Success: true,
                        ProviderId: Id,
                        GameCount: cached,
                        InstalledCount: cached,
                        Scanners: new[]
                        {
                            new ScannerReport("playnite", "ok", cached, sw.ElapsedMilliseconds),
                        });
                }
                case 2:
                    return new LibrarySyncResult(
                        Success: false,
                        ProviderId: Id,
                        GameCount: 0,
                        InstalledCount: 0,
                        Scanners: new[]
                        {
                            new ScannerReport("playnite", "error", 0, sw.ElapsedMilliseconds, "playnite_running"),
                        },
                        ErrorReason: "playnite_running",
                        ErrorMessage: "Sync failed (playnite_running)");
                default:
                    return new LibrarySyncResult(
                        Success: false,
                        ProviderId: Id,
                        GameCount: 0,
                        InstalledCount: 0,
                        Scanners: new[]
                        {
                            new ScannerReport("playnite", "error", 0, sw.ElapsedMilliseconds, "sync_failed"),
                        },
                        ErrorReason: "sync_failed",
                        ErrorMessage: "Sync failed (sync_failed)");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller rather than being turned into a failure
            // result.
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            // An exception whose message contains PLAYNITE_RUNNING maps to the same reason as exit
            // code 2.
            var err = ex.Message.Contains("PLAYNITE_RUNNING", StringComparison.OrdinalIgnoreCase)
                ? "playnite_running"
                : "sync_failed";
            return new LibrarySyncResult(
                Success: false,
                ProviderId: Id,
                GameCount: 0,
                InstalledCount: 0,
                Scanners: new[]
                {
                    new ScannerReport("playnite", "error", 0, sw.ElapsedMilliseconds, ex.Message),
                },
                ErrorReason: err,
                ErrorMessage: ex.Message);
        }
    }

    /// <summary>
    /// Gathers the processes under both names. If none are running it returns at once, with no
    /// delay. Otherwise each process is closed in turn, with 3000 passed to the close call, and a
    /// 500 ms pause through the clock follows before the script runs.
    /// </summary>
    private async Task ClosePlayniteGracefullyAsync(CancellationToken ct)
    {
        var names = new List<ProcessSummary>();
        names.AddRange(_processes.GetProcessesByName("Playnite.DesktopApp"));
        names.AddRange(_processes.GetProcessesByName("Playnite.FullscreenApp"));
        if (names.Count == 0)
            return;

        _log.Log("sync", $"Gracefully closing Playnite before sync ({names.Count} process(es))");
        foreach (var p in names)
            await _processes.CloseGracefullyOrKillAsync(p.Pid, p.ProcessName, 3000, ct);
        await _clock.DelayAsync(TimeSpan.FromMilliseconds(500), ct);
    }
}
