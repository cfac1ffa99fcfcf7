/*
 * Runs at daemon start to undo host changes left by a previous run that still has a stale session
 * snapshot saved. With no snapshot it only checks for a leftover virtual display and a virtual
 * default audio endpoint. With a snapshot it shows the taskbar, restores the primary display,
 * closes the streaming session, restores audio and sends a session_stopped event; most of these
 * steps catch their own failures so later steps still run. It then saves a null snapshot and hands
 * a recovery notice to the state tracker saying whether the game was still alive; the game process
 * itself is not touched.
 */
using System.Collections.Generic;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Startup recovery for abnormal daemon exits (crash, kill, power loss).
/// Restores local PC state (taskbar, primary display) and notifies Home Assistant.
/// When the game process is still alive, keeps it running — only Apollo stream + display are restored.
/// </summary>
public sealed class StaleSessionRecoveryService
{
    private readonly ICatalogRepository _catalog;
    private readonly IWindowSystem _windows;
    private readonly IProcessSystem _processes;
    private readonly IDisplaySystem _display;
    private readonly IStreamingSessionCloser _streamingSessionCloser;
    private readonly IHaNotifier _ha;
    private readonly ConsoleStateTracker _stateTracker;
    private readonly IClock _clock;
    private readonly ILauncherLogger _log;
    /// <summary>
    /// Optional; when null, audio recovery is skipped on both the snapshot and no-snapshot paths.
    /// </summary>
    private readonly IPcAudioEndpointSystem? _audioSystem;

    public StaleSessionRecoveryService(
        ICatalogRepository catalog,
        IWindowSystem windows,
        IProcessSystem processes,
        IDisplaySystem display,
        IStreamingSessionCloser streamingSessionCloser,
        IHaNotifier ha,
        ConsoleStateTracker stateTracker,
        IClock clock,
        ILauncherLogger log,
        IPcAudioEndpointSystem? audioSystem = null)
    {
        _catalog = catalog;
        _windows = windows;
        _processes = processes;
        _display = display;
        _streamingSessionCloser = streamingSessionCloser;
        _ha = ha;
        _stateTracker = stateTracker;
        _clock = clock;
        _log = log;
        _audioSystem = audioSystem;
    }

    /// <summary>Recovers when a previous daemon run exited without completing session cleanup.</summary>
    public async Task<StaleSessionRecoveryNotice?> RecoverIfNeededAsync(CancellationToken ct = default)
    {
        // A failed load or a null snapshot is treated as no stale session: only the
        // orphaned-device check runs and no notice is returned.
        if (!_catalog.TryLoadStaleSessionSnapshot(out var stale) || stale == null)
        {
            RecoverOrphanedVirtualDevices();
            return null;
        }

        // Computed once before any restore step, so the log, the HA event and the notice all
        // report the same value.
        var gameStillAlive = IsGameProcessAlive(stale);
        if (gameStillAlive)
        {
            _log.Log(
                "recovery",
                $"Recovering stale session '{stale.SessionId}' (game='{stale.GameId}', PID={stale.Pid}) after abnormal daemon exit — " +
                "game is still running; closing Apollo stream and restoring display without killing the game.");
        }
        else
        {
            _log.Log(
                "recovery",
                $"Recovering stale session '{stale.SessionId}' (game='{stale.GameId}', PID={stale.Pid}) after abnormal daemon exit.");
        }

        try
        {
            _windows.ShowPrimaryTaskbar();
        }
        catch
        {
            // Best-effort: Explorer may not be running on some shell configs.
        }

        try
        {
            // Uses the same arguments as the no-snapshot check below; the returned string is only
            // logged here.
            var resetResult = _display.SwitchPrimary(false, 2560, 1440, false);
            _log.Log("recovery", "Restored primary display after stale session: " + resetResult);
        }
        catch (Exception ex)
        {
            _log.Log("recovery", "WARN: Failed to restore primary display during recovery: " + ex.Message);
        }

        if (_streamingSessionCloser != null)
        {
            try
            {
                await _streamingSessionCloser.CloseActiveSessionAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Log("recovery", "WARN: Failed to close Apollo streaming session during recovery: " + ex.Message);
            }
        }

        if (_audioSystem != null)
        {
            // If a previous daemon left a virtual streaming endpoint as the Windows default render
            // endpoint, restore the real speakers first.
            if (!PcAudioMuteService.RecoverOrphanedVirtualDefaultIfNeeded(_audioSystem, _log, null))
            {
                // Fall through to the legacy "unmute the currently-muted default" path.
                try
                {
                    var defaultEndpoint = _audioSystem.GetDefaultRenderEndpoint();
                    // The pattern also rejects a null endpoint; a virtual streaming endpoint is
                    // never unmuted on this path.
                    if (defaultEndpoint is { IsMuted: true } &&
                        !PcAudioMuteService.IsVirtualStreamingEndpoint(defaultEndpoint.FriendlyName))
                    {
                        _audioSystem.SetEndpointMute(defaultEndpoint.Id, false);
                        _log.Log("recovery", $"Unmuted physical audio endpoint '{defaultEndpoint.FriendlyName}' after stale session.");
                    }
                }
                catch (Exception ex)
                {
                    _log.Log("recovery", $"WARN: Failed to restore audio endpoint during recovery: {ex.Message}");
                }
            }
        }

        if (_ha != null)
        {
            try
            {
                // game_still_running tells the receiver whether the game outlived the daemon,
                // since recovery does not stop it.
                await _ha.SendEventAsync(new Dictionary<string, object?>
                {
                    ["event"] = "session_stopped",
                    ["reason"] = "daemon_restarted",
                    ["game"] = stale.GameId,
                    ["game_still_running"] = gameStillAlive,
                }, null, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Log("recovery", "WARN: Failed to notify HA webhook during recovery: " + ex.Message);
            }
        }

        // Runs only after every restore step has been attempted, including the ones that failed
        // and were logged.
        _catalog.SaveActiveSessionSnapshot(null);

        // Each recovery gets a fresh GUID id in "N" format, 32 hex digits without hyphens,
        // together with the recovery time from the clock.
        var notice = new StaleSessionRecoveryNotice(
            Guid.NewGuid().ToString("N"),
            stale.GameId,
            stale.GameName,
            gameStillAlive,
            _clock.UtcNow);
        // The null-conditional call means a missing tracker just skips publishing; the notice is
        // still returned.
        _stateTracker?.SetRecoveryNotice(notice);
        return notice;
    }

    /// <summary>
    /// Picks up leftover virtual display / audio state when the stale-session snapshot is gone
    /// but the host is still cast onto the virtual display.
    /// </summary>
    private void RecoverOrphanedVirtualDevices()
    {
        try
        {
            var resetResult = _display.SwitchPrimary(false, 2560, 1440, false);
            // A result starting with OK_ALREADY_PRIMARY means nothing needed restoring, so only
            // other results are logged.
            if (!resetResult.StartsWith("OK_ALREADY_PRIMARY", StringComparison.OrdinalIgnoreCase))
            {
                _log.Log("recovery", "Orphaned virtual display check on startup: " + resetResult);
            }
        }
        catch (Exception ex)
        {
            _log.Log("recovery", "WARN: Orphaned virtual display check failed: " + ex.Message);
        }

        if (_audioSystem != null)
        {
            PcAudioMuteService.RecoverOrphanedVirtualDefaultIfNeeded(_audioSystem, _log, null);
        }
    }

    /// <summary>
    /// Desktop sessions never count as alive. A PID match counts only if the live process has the
    /// recorded name, or no name was recorded; failing that, any process with the recorded name
    /// counts. E.g. if PID 1234 now belongs to a program with another name, the PID check rejects
    /// it but the name check can still find the game.
    /// </summary>
    private bool IsGameProcessAlive(StaleSessionSnapshot stale)
    {
        if (string.Equals(stale.GameId, "__desktop__", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (stale.Pid > 0)
        {
            var byPid = _processes.GetProcessById(stale.Pid);
            if (byPid != null &&
                (string.IsNullOrWhiteSpace(stale.ProcessName) ||
                 string.Equals(byPid.ProcessName, stale.ProcessName, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        if (!string.IsNullOrWhiteSpace(stale.ProcessName) &&
            _processes.GetProcessesByName(stale.ProcessName).Count > 0)
        {
            return true;
        }

        return false;
    }
}
