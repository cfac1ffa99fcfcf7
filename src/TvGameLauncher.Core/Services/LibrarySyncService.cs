/*
 * Runs a library sync through a provider chosen by a normalized source name, taken from an
 * explicit option or else from the configured source. SyncAsync admits one run at a time through a
 * semaphore. A real run updates the state tracker's status, records LastResult and, unless
 * suppressed, sends a sync_done or sync_error event through the notifier. Failures come back as
 * exit code 3 and success as 0. PreviewAsync runs the same provider path as a dry run without
 * taking the gate.
 */
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Library;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Application-level service that runs library sync through the configured
/// <see cref="ILibraryProvider"/>.
/// </summary>
public sealed class LibrarySyncService
{
    /// <summary>
    /// Keyed by provider Id, ignoring case. Two providers whose Ids differ only by case make
    /// ToDictionary throw in the constructor.
    /// </summary>
    private readonly Dictionary<string, ILibraryProvider> _providers;
    /// <summary>
    /// Called on every sync and on every ConfiguredSource read, so configuration changes take
    /// effect without rebuilding the service.
    /// </summary>
    private readonly Func<string?> _getConfiguredSource;
    private readonly Func<bool> _isPlayniteDetected;
    private readonly IHaNotifier _ha;
    private readonly ILauncherLogger _log;
    /// <summary>
    /// Optional; when null, all status updates are skipped.
    /// </summary>
    private readonly ConsoleStateTracker? _stateTracker;
    /// <summary>
    /// Read and written only under _reportLock.
    /// </summary>
    private LibrarySyncResult? _lastResult;

    /// <summary>
    /// Compatibility ctor: builds a Playnite-only provider from explicit primitives.
    /// </summary>
    public LibrarySyncService(
        IProcessSystem processes,
        ICatalogRepository catalog,
        IHaNotifier ha,
        IClock clock,
        ILauncherLogger log,
        ConsoleStateTracker? stateTracker = null)
        : this(
            new[]
            {
                new PlayniteLibraryProvider(processes, catalog, clock, log) as ILibraryProvider,
            },
            getConfiguredSource: () => "playnite",
            isPlayniteDetected: () => true,
            ha,
            log,
            stateTracker)
    {
    }

    public LibrarySyncService(
        IEnumerable<ILibraryProvider> providers,
        Func<string?> getConfiguredSource,
        Func<bool> isPlayniteDetected,
        IHaNotifier ha,
        ILauncherLogger log,
        ConsoleStateTracker? stateTracker = null)
    {
        _providers = providers.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
        _getConfiguredSource = getConfiguredSource;
        _isPlayniteDetected = isPlayniteDetected;
        _ha = ha;
        _log = log;
        _stateTracker = stateTracker;
    }

    /// <summary>
    /// Lets one SyncAsync run at a time; PreviewAsync does not take this gate and can overlap a
    /// sync.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    private readonly object _reportLock = new();

    /// <summary>The library source mode currently configured (normalized).</summary>
    public string ConfiguredSource => LibrarySourceMode.Normalize(_getConfiguredSource());

    /// <summary>Whether the Playnite plugin is installed and detected.</summary>
    public bool IsPlayniteDetected
    {
        get
        {
            // An exception from the detection callback is reported as not detected.
            try
            {
                return _isPlayniteDetected();
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Last sync result, including the per-scanner report. Null until the first
    /// non-dry-run sync completes. Updated under lock from sync threads.
    /// </summary>
    public LibrarySyncResult? LastResult
    {
        get
        {
            lock (_reportLock)
            {
                return _lastResult;
            }
        }
    }

    /// <summary>Backwards-compatible single-flag overload.</summary>
    public Task<CommandResult> SyncAsync(bool closePlayniteFirst, bool noNotify, CancellationToken ct) =>
        SyncAsync(new LibrarySyncOptions(closePlayniteFirst, null, false), noNotify, ct);

    public async Task<CommandResult> SyncAsync(LibrarySyncOptions options, bool noNotify, CancellationToken ct)
    {
        // The wait sits outside the try, so a cancelled wait never releases a permit it did not
        // take.
        await _syncGate.WaitAsync(ct);
        try
        {
            var result = await RunProviderAsync(options, ct);

            // Dry runs leave LastResult untouched, even when they fail.
            if (!options.DryRun)
            {
                lock (_reportLock)
                {
                    _lastResult = result;
                }
            }

            if (!result.Success)
            {
                // A failure without a reason is logged, reported and returned as "sync_failed".
                var reason = result.ErrorReason ?? "sync_failed";
                _log.Log("sync", $"ERROR: Library sync failed (provider={result.ProviderId}, reason={reason}): {result.ErrorMessage}");

                if (!options.DryRun)
                {
                    // Only the "playnite_running" reason gets its own status; every other reason
                    // maps to the generic sync_error.
                    _stateTracker?.SetSyncStatus(
                        reason == "playnite_running" ? "sync_error_playnite_running" : "sync_error");

                    if (!noNotify)
                    {
                        var payload = new Dictionary<string, object>
                        {
                            ["event"] = "sync_error",
                            ["reason"] = reason,
                            ["provider"] = result.ProviderId,
                        };
                        // The error key is added only when there is a non-blank message.
                        if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                        {
                            payload["error"] = result.ErrorMessage!;
                        }
                        await _ha.SendEventAsync(payload, null, ct);
                    }
                }

                // Exit code 3 marks failure. With a null message and a null reason, the text is
                // "Sync failed (sync_failed)".
                return new CommandResult(3, result.ErrorMessage ?? "Sync failed (" + reason + ")");
            }

            _log.Log("sync", $"Library sync completed (provider={result.ProviderId}, games={result.GameCount}, installed={result.InstalledCount}, dryRun={options.DryRun})");

            if (!options.DryRun)
            {
                // The success status and event apply only to real runs.
                _stateTracker?.SetSyncStatus("sync_done");

                if (!noNotify)
                {
                    await _ha.SendEventAsync(new Dictionary<string, object>
                    {
                        ["event"] = "sync_done",
                        ["count"] = result.GameCount,
                        ["installed_count"] = result.InstalledCount,
                        ["provider"] = result.ProviderId,
                    }, null, ct);
                }
            }

            // For example, 42 games from provider "playnite" gives "Synced 42 games (playnite)". A
            // dry run returns the same code 0 and message.
            return new CommandResult(0, $"Synced {result.GameCount} games ({result.ProviderId})");
        }
        finally
        {
            // Released in finally, so a notifier exception does not leave the gate held.
            _syncGate.Release();
        }
    }

    /// <summary>
    /// Dry-run a provider-backed scan and return the per-scanner report without saving to disk.
    /// </summary>
    public Task<LibrarySyncResult> PreviewAsync(string? explicitSource, CancellationToken ct) =>
        RunProviderAsync(new LibrarySyncOptions(false, explicitSource, true), ct);

    private async Task<LibrarySyncResult> RunProviderAsync(LibrarySyncOptions options, CancellationToken ct)
    {
        // An explicit source overrides the configured one, and both are normalized before the
        // lookup.
        var mode = LibrarySourceMode.Normalize(options.ExplicitSource ?? _getConfiguredSource());
        // An unknown mode returns a failure result instead of throwing, and it happens before any
        // status is set.
        if (!_providers.TryGetValue(mode, out var provider))
        {
            return new LibrarySyncResult(
                Success: false,
                ProviderId: mode,
                GameCount: 0,
                InstalledCount: 0,
                Scanners: Array.Empty<ScannerReport>(),
                ErrorReason: "no_provider",
                ErrorMessage: $"No library provider registered for '{mode}'");
        }

        _log.Log("sync", $"Running library sync via provider '{provider.Id}' (closePlayniteFirst={options.ClosePlayniteFirst}, dryRun={options.DryRun})");
        if (!options.DryRun)
        {
            // For a real run, the status is set only after a provider is found.
            _stateTracker?.SetSyncStatus("syncing_library");
        }

        try
        {
            return await provider.SyncAsync(options, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers see it as cancellation, not as a sync_failed
            // result; a real run leaves the syncing status for the error status.
            if (!options.DryRun)
                _stateTracker?.SetSyncStatus("sync_error");
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception becomes a sync_failed result. The caller then replaces the
            // syncing status with sync_error for real runs.
            return new LibrarySyncResult(
                Success: false,
                ProviderId: provider.Id,
                GameCount: 0,
                InstalledCount: 0,
                Scanners: Array.Empty<ScannerReport>(),
                ErrorReason: "sync_failed",
                ErrorMessage: ex.Message);
        }
    }
}
