using System;
using System.Threading;
using System.Threading.Tasks;
using TvGameLauncher.Core.Abstractions;

namespace TvGameLauncher.Core.Services;

/// <summary>Outcome of a PC power request: which action ran and whether an active session was torn down first.</summary>
public sealed record PcPowerResult(PcPowerAction Action, bool CleanedSession);

/// <summary>
/// Orchestrates a "turn off / restart" button press: it first closes any active game session so its teardown
/// cleanup runs before the machine powers down. The host supplies the narration log.
/// </summary>
public sealed class PcPowerService
{
    private readonly SessionCoordinator _coordinator;
    private readonly IPcPowerActionService _powerActions;
    private readonly ILauncherLogger _log;
    private int _powerActionInFlight;

    public PcPowerService(SessionCoordinator coordinator, IPcPowerActionService powerActions, ILauncherLogger log)
    {
        _coordinator = coordinator;
        _powerActions = powerActions;
        _log = log;
    }

    /// <summary>
    /// Stops any active game session (idempotent if idle) so teardown cleanup runs, then returns. Does NOT
    /// power the PC off — the host calls <see cref="ExecuteAsync"/> separately.
    /// </summary>
    public async Task<PcPowerResult> PrepareAsync(PcPowerAction action, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // Only a non-idle session is stopped, so a second prepare on an idle coordinator does no
        // teardown and reports CleanedSession false.
        bool wasActive = !_coordinator.StateTracker.IsSessionIdle;
        if (wasActive)
        {
            _log.Log("power", $"Cleaning up active session before PC {action}.");

            // The game is closed and the physical display restored before the PC sleeps or restarts.
            await _coordinator.StopSessionAsync(closeGame: true, keepDisplay: false, reason: "pc_power_" + action.ToString().ToLowerInvariant()).ConfigureAwait(false);
        }
        else
        {
            _log.Log("power", $"Session already idle; proceeding with PC {action}.");
        }

        // CleanedSession records whether teardown ran, not whether it succeeded; a
        // StopSessionAsync exception propagates before this line.
        return new PcPowerResult(action, wasActive);
    }

    public async Task<bool> ExecuteAsync(PcPowerAction action, CancellationToken ct = default)
    {
        // Atomic 0→1 claim: exactly one power action runs at a time; a concurrent press returns
        // false without calling the power service.
        if (Interlocked.CompareExchange(ref _powerActionInFlight, 1, 0) != 0)
        {
            _log.Log("power", $"Ignoring duplicate PC {action} request (already in flight).");
            return false;
        }

        try
        {
            _log.Log("power", $"Executing PC power action: {action}.");
            return await _powerActions.ExecuteAsync(action, ct).ConfigureAwait(false);
        }
        finally
        {
            // Reset in finally so a thrown or cancelled action does not leave the flag stuck at 1
            // and block every later request.
            Interlocked.Exchange(ref _powerActionInFlight, 0);
        }
    }
}
