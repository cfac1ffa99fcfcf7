/*
 * Feeds local PC controllers, read through XInput and a PlayStation HID reader, into
 * GamepadNavigationHub. Start runs two loops that share one cancellation source. The summary loop
 * rescans devices, assigns identities, publishes the controller summary and low-battery alerts,
 * and re-pushes PlayStation light identities while the session is idle. The input loop merges
 * snapshots and feeds them to GamepadBridgePolicy for navigation and stream-overlay actions, and
 * to ControllerTvPowerPolicy, which can trigger a TV wake. Poll rates depend on hub subscribers,
 * session idleness and the TV power config. Dispose cancels both loops and waits briefly for them.
 */
using System.Runtime.InteropServices;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.App.Native;

public sealed class PcGamepadBridgeService : IDisposable
{
    private readonly GamepadNavigationHub _hub;
    private readonly ConsoleStateTracker _stateTracker;
    private readonly ILauncherLogger _log;
    private readonly ConsoleConfigStore? _configStore;
    private readonly IWebOsTvPowerService? _tvPower;
    private readonly ControllerIdentityAssigner _identityAssigner = new();
    private readonly LowBatteryAlertPolicy _lowBatteryPolicy = new();
    private readonly GamepadBridgePolicy _policy = new();
    private readonly ControllerTvPowerPolicy _tvPowerPolicy = new();
    private readonly PlayStationHidGamepadReader _psReader;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loopTask;
    private Task? _summaryTask;
    /// <summary>
    /// Starts true, so the first idle summary after construction is not treated as a return from a
    /// session.
    /// </summary>
    private bool _wasSessionIdle = true;
    private bool _disposed;
    /// <summary>
    /// Previous cursor sample; pointer movement is only reported when two consecutive successful
    /// samples exist.
    /// </summary>
    private bool _hasLastCursorPos;
    private POINT _lastCursorPos;

    public PcGamepadBridgeService(
        GamepadNavigationHub hub,
        ConsoleStateTracker stateTracker,
        ILauncherLogger log,
        ConsoleConfigStore? configStore = null,
        IWebOsTvPowerService? tvPower = null)
    {
        _hub = hub;
        _stateTracker = stateTracker;
        _log = log;
        _configStore = configStore;
        _tvPower = tvPower;
        _psReader = new PlayStationHidGamepadReader(log);
        // The hub calls back into this service for controller pings and identity-color toggles.
        _hub.RegisterControlHandlers(PingControllerAsync, OnIdentityToggled);
    }

    public void Start()
    {
        // Repeated calls do nothing once the input loop exists.
        if (_loopTask is not null) return;
        _summaryTask = Task.Run(() => RunSummaryLoopAsync(_cts.Token));
        _loopTask = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    public GamepadSnapshot ReadMergedSnapshot()
    {
        // Current XInput and PlayStation state merged into one snapshot by MergeSnapshots.
        GamepadSnapshot xinput = XInputGamepadReader.ReadMerged();
        GamepadSnapshot ps = _psReader.ReadMerged();
        return MergeSnapshots(xinput, ps);
    }

    private async Task RunSummaryLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                RefreshSummary();
                // The TV power config is re-read on every pass, so config changes take effect
                // without a restart.
                TvPowerShortcutConfig? tvCfg = _configStore?.Current.TvPowerShortcut;
                bool needsTvPowerSummaryRescan =
                    _tvPower is not null
                    && tvCfg is not null
                    && tvCfg.Enabled
                    && !string.IsNullOrWhiteSpace(tvCfg.TvIp)
                    && _stateTracker.IsSessionIdle
                    && !_hub.HasSubscribers;
                // 1000 ms while identity colors are on, the session is idle and a PlayStation
                // identity burst is pending; 900 ms while idle TV-power scanning applies; 2000 ms
                // otherwise.
                int delayMs = _hub.IdentityEnabled
                    && _stateTracker.IsSessionIdle
                    && _psReader.HasPendingIdentityBurst
                        ? 1000
                        : needsTvPowerSummaryRescan
                            ? 900
                            : 2000;
                await Task.Delay(delayMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // After logging, the loop waits one second; cancellation during that wait ends the
                // loop.
                _log.Log("gamepad", "WARN: PC gamepad summary rescan failed: " + ex.Message);
                try { await Task.Delay(1000, ct).ConfigureAwait(false); }
                catch { break; }
            }
        }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        // Reused buffer for queued PlayStation snapshots, drained on each tick.
        List<GamepadSnapshot> psSnapshots = new(16);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                bool hasSubscribers = _hub.HasSubscribers;
                bool hasStreamSubscribers = _hub.HasStreamSubscribers;
                bool isIdle = _stateTracker.IsSessionIdle;

                DateTime now = DateTime.UtcNow;
                TvPowerShortcutConfig? tvCfg = _configStore?.Current.TvPowerShortcut;
                // True when pads are read only to detect TV power gestures: the feature is
                // configured, the session is idle and no navigation subscribers exist.
                bool scanTvPowerIdle = _tvPower is not null
                                       && tvCfg is not null
                                       && tvCfg.Enabled
                                       && !string.IsNullOrWhiteSpace(tvCfg.TvIp)
                                       && isIdle
                                       && !hasSubscribers;
                // Pads are read for navigation subscribers, for stream subscribers during an
                // active session, or for the TV power scan.
                bool shouldReadPad = hasSubscribers || (hasStreamSubscribers && !isIdle) || scanTvPowerIdle;
                bool anyControllerConnected = false;
                // The queue is drained on every tick, so when pads are not being read the queued
                // snapshots are discarded.
                int psQueued = _psReader.DrainPendingSnapshots(psSnapshots);
                if (shouldReadPad && psQueued > 0)
                {
                    // One XInput read is merged with each queued PlayStation snapshot, so every
                    // queued state reaches the policies in order.
                    GamepadSnapshot xinput = XInputGamepadReader.ReadMerged();
                    for (int i = 0; i < psQueued; i++)
                    {
                        GamepadSnapshot pad = MergeSnapshots(xinput, psSnapshots[i]);
                        if (pad.Connected) anyControllerConnected = true;
                        ProcessSnapshot(now, pad, hasSubscribers, hasStreamSubscribers, isIdle, tvCfg, ct);
                    }
                }
                else
                {
                    // When pads are not read, Disconnected is passed, so the policies still
                    // advance with an empty input.
                    GamepadSnapshot pad = shouldReadPad ? ReadMergedSnapshot() : GamepadSnapshot.Disconnected;
                    if (pad.Connected) anyControllerConnected = true;
                    ProcessSnapshot(now, pad, hasSubscribers, hasStreamSubscribers, isIdle, tvCfg, ct);
                }

                // 16 ms when navigation subscribers exist or a stream subscriber watches an active
                // session; otherwise 60 ms while the TV scan sees a connected controller, and 250
                // ms else.
                int waitMs = !hasSubscribers && (!hasStreamSubscribers || isIdle)
                    ? (scanTvPowerIdle && anyControllerConnected ? 60 : 250)
                    : 16;
                await _psReader.WaitForInputAsync(waitMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.Log("gamepad", "WARN: PC gamepad bridge tick failed: " + ex.Message);
                try { await Task.Delay(500, ct).ConfigureAwait(false); }
                catch { break; }
            }
        }
    }

    private void ProcessSnapshot(
        DateTime now,
        GamepadSnapshot pad,
        bool hasSubscribers,
        bool hasStreamSubscribers,
        bool isIdle,
        TvPowerShortcutConfig? tvCfg,
        CancellationToken ct)
    {
        // The policy advances on every tick; its actions are only published when navigation
        // subscribers exist.
        if (hasSubscribers)
        {
            IReadOnlyList<string> actions = _policy.Update(now, pad, hasTvSubscribers: true);
            for (int i = 0; i < actions.Count; i++)
            {
                _hub.Publish(actions[i], source: "pc");
            }
        }
        else
        {
            _policy.Update(now, pad, hasTvSubscribers: false);
        }

        if (!isIdle && hasStreamSubscribers)
        {
            bool cursorMoved = false;
            // Movement needs a previous sample and a changed position; a failed cursor read clears
            // the history, so the next sample cannot count as movement.
            if (GetCursorPos(out POINT cursorPos))
            {
                cursorMoved = _hasLastCursorPos &&
                              (cursorPos.X != _lastCursorPos.X || cursorPos.Y != _lastCursorPos.Y);
                _lastCursorPos = cursorPos;
                _hasLastCursorPos = true;
            }
            else
            {
                _hasLastCursorPos = false;
            }
            IReadOnlyList<string> overlayActions = _policy.UpdateStreamOverlay(
                now,
                pad,
                hasStreamSubscribers: true,
                isSessionActive: true,
                isOverlayOpen: _stateTracker.IsStreamOverlayOpen,
                pointerMoved: cursorMoved);
            for (int i = 0; i < overlayActions.Count; i++)
                _hub.Publish(overlayActions[i], source: "pc", targetRole: GamepadStreamRole.Stream);
        }
        else
        {
            // Outside an active streamed session the cursor history is reset, and the overlay
            // policy is told the overlay is closed and the pointer did not move.
            _hasLastCursorPos = false;
            _policy.UpdateStreamOverlay(now, pad, hasStreamSubscribers, !isIdle, isOverlayOpen: false, pointerMoved: false);
        }

        if (_tvPower is not null && tvCfg is not null)
        {
            // The count is at least 1 when this snapshot is connected, even if the summary has not
            // caught up yet.
            int connectedCount = Math.Max(_hub.CurrentSummary.ConnectedCount, pad.Connected ? 1 : 0);
            ControllerTvPowerTrigger trigger =
                _tvPowerPolicy.Update(now, connectedCount, pad, isIdle, hasSubscribers, tvCfg);
            if (trigger != ControllerTvPowerTrigger.None)
            {
                // The wake runs on the thread pool without being awaited, labelled with the
                // trigger name.
                _ = Task.Run(
                    () => _tvPower.WakeAndLaunchPcGamesAsync(trigger.ToString(), ct),
                    ct);
            }
        }
    }

    /// <summary>
    /// Rescans devices, lists PlayStation controllers before XInput ones, assigns identities and
    /// publishes the summary.
    /// </summary>
    private void RefreshSummary()
    {
        // Failures reach the caller, which logs them and backs off.
        _psReader.RescanDevices();
        var list = new List<GamepadControllerInfo>();
        list.AddRange(_psReader.GetConnectedControllers());
        list.AddRange(XInputGamepadReader.GetConnectedControllers());
        IReadOnlyList<GamepadControllerInfo> assignedList = _identityAssigner.Assign(list);
        _hub.UpdateSummary(new GamepadSummarySnapshot(assignedList.Count, assignedList));
        if (_hub.HasStreamSubscribers)
        {
            IReadOnlyList<GamepadControllerInfo> alerts = _lowBatteryPolicy.Evaluate(assignedList);
            for (int i = 0; i < alerts.Count; i++)
            {
                GamepadControllerInfo alert = alerts[i];
                // A non-positive player index falls back to the alert's 1-based position, and a
                // missing battery level to 0; for example, player 2 at 15% publishes
                // low_battery:2:15.
                int playerIndex = alert.PlayerIndex > 0 ? alert.PlayerIndex : i + 1;
                int percent = alert.BatteryPercent ?? 0;
                _hub.Publish($"low_battery:{playerIndex}:{percent}", source: "pc-battery", targetRole: GamepadStreamRole.Stream);
            }
        }
        else
        {
            // With no stream subscribers, the alert policy's state is reset.
            _lowBatteryPolicy.Reset();
        }

        bool idle = _stateTracker.IsSessionIdle;
        if (idle)
        {
            if (!_wasSessionIdle)
            {
                // Returning from a streaming session — nudge every pad so it
                // re-acquires its player light/color.
                _psReader.RequestIdentityBurst();
            }

            if (_hub.IdentityEnabled)
            {
                ApplyAssignedIdentities(assignedList);
            }
        }
        // Recorded so the next refresh can detect the transition from active to idle.
        _wasSessionIdle = idle;
    }

    /// <summary>
    /// Invoked by <see cref="GamepadNavigationHub"/> when controller identity
    /// colors are toggled. Cheap no-op when turned off.
    /// </summary>
    private void OnIdentityToggled(bool enabled)
    {
        if (!enabled) return;
        // Force a re-push so the change shows up immediately.
        _psReader.RequestIdentityBurst();
        if (_stateTracker.IsSessionIdle)
        {
            ApplyAssignedIdentities(_hub.CurrentSummary.Controllers);
        }
    }

    /// <summary>
    /// Pushes each PlayStation controller's assigned player index and color through the HID reader,
    /// all stamped with the same time.
    /// </summary>
    private void ApplyAssignedIdentities(IReadOnlyList<GamepadControllerInfo> controllers)
    {
        DateTime now = DateTime.UtcNow;
        for (int i = 0; i < controllers.Count; i++)
        {
            GamepadControllerInfo c = controllers[i];
            // Only PlayStation pads get identity updates here.
            if (!string.Equals(c.Kind, "playstation", StringComparison.Ordinal)) continue;
            _psReader.ApplyIdentity(c.Id, c.PlayerIndex, c.ColorHex, now);
        }
    }

    /// <summary>
    /// Finds the controller in the current summary by exact id. PlayStation pads are pinged through
    /// the HID reader. Xbox pads need an id like "xinput:2", whose suffix parses to slot 2.
    /// Anything else returns false.
    /// </summary>
    private async Task<bool> PingControllerAsync(string controllerId)
    {
        if (string.IsNullOrWhiteSpace(controllerId)) return false;
        GamepadControllerInfo? target = _hub.CurrentSummary.Controllers
            .FirstOrDefault(c => string.Equals(c.Id, controllerId, StringComparison.Ordinal));
        if (target is null) return false;

        if (string.Equals(target.Kind, "playstation", StringComparison.Ordinal))
        {
            return await _psReader.PingControllerAsync(target.Id, target.PlayerIndex, target.ColorHex)
                                  .ConfigureAwait(false);
        }
        if (string.Equals(target.Kind, "xbox", StringComparison.Ordinal)
            && controllerId.StartsWith("xinput:", StringComparison.Ordinal))
        {
            if (uint.TryParse(controllerId.AsSpan("xinput:".Length), out uint slot))
            {
                return await XInputGamepadReader.PingSlotAsync(slot).ConfigureAwait(false);
            }
        }
        return false;
    }

    /// <summary>
    /// A disconnected side yields the other unchanged. Buttons are OR-ed, triggers take the
    /// maximum, and each stick comes whole from the side with the larger squared deflection, with
    /// ties going to a. Example: a left (0.5,0) scores 0.25 and b left (0,0.6) scores 0.36, so b's
    /// stick is used.
    /// </summary>
    internal static GamepadSnapshot MergeSnapshots(GamepadSnapshot a, GamepadSnapshot b)
    {
        if (!a.Connected) return b;
        if (!b.Connected) return a;

        float aLen = a.LeftStickX * a.LeftStickX + a.LeftStickY * a.LeftStickY;
        float bLen = b.LeftStickX * b.LeftStickX + b.LeftStickY * b.LeftStickY;
        float aRLen = a.RightStickX * a.RightStickX + a.RightStickY * a.RightStickY;
        float bRLen = b.RightStickX * b.RightStickX + b.RightStickY * b.RightStickY;

        return new GamepadSnapshot(
            Connected: true,
            Buttons: a.Buttons | b.Buttons,
            LeftStickX: bLen > aLen ? b.LeftStickX : a.LeftStickX,
            LeftStickY: bLen > aLen ? b.LeftStickY : a.LeftStickY,
            RightStickX: bRLen > aRLen ? b.RightStickX : a.RightStickX,
            RightStickY: bRLen > aRLen ? b.RightStickY : a.RightStickY,
            LeftTrigger: Math.Max(a.LeftTrigger, b.LeftTrigger),
            RightTrigger: Math.Max(a.RightTrigger, b.RightTrigger));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    /// <summary>
    /// Runs once: cancels, waits up to one second for both loops while ignoring failures, then
    /// disposes the reader and the token source.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _cts.Cancel(); } catch { }
        try
        {
            var tasks = new List<Task>(2);
            if (_loopTask is not null) tasks.Add(_loopTask);
            if (_summaryTask is not null) tasks.Add(_summaryTask);
            if (tasks.Count > 0)
                Task.WhenAll(tasks).Wait(TimeSpan.FromSeconds(1));
        }
        catch { }
        _psReader.Dispose();
        _cts.Dispose();
    }
}
