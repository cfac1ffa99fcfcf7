/*
 * Keeps a bounded, lock-guarded in-memory trace of launch sessions and TV client events, and turns
 * it into a sanitized diagnostics export. Console state changes drive the session life cycle: each
 * change may close the active session, open a new one and append a "state" event. Callers with
 * window, process, display or action data push events into the active session, and most calls are
 * dropped while no session is active or the per-session budget is full. BuildExportDocument copies
 * everything under the same lock, then probes the environment and sanitizes config, logs and NIC
 * names outside it. Call Dispose to stop listening for state changes.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Records a CHRONOLOGICAL timeline of each launch session (state transitions, display switching,
/// window/process snapshots) so the diagnostics export can rebuild "what I saw on the TV"
/// and "in what order things happened".
///
/// Listens to <see cref="ConsoleStateTracker.StateChanged"/> to open/close <see cref="TraceSessionRecord"/>s
/// automatically (without instrumenting each <c>PublishStatus</c>). The last N sessions are kept; sessions
/// that reached an error state are dropped last (evidence).
/// </summary>
public sealed class DiagnosticsTraceRecorder : IDisposable
{
    /// <summary>
    /// Stamped on every export as its SchemaVersion so readers can tell which layout they are
    /// parsing.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    public const int DefaultMaxSessions = 3;
    public const int DefaultMaxEventsPerSession = 1500;
    public const int DefaultMaxTvEvents = 150;
    /// <summary>
    /// A single RecordTvEvents call examines at most this many items, while DefaultMaxTvEvents caps
    /// the queue kept across all calls.
    /// </summary>
    public const int MaxTvEventsPerBatch = 100;

    private readonly IClock _clock;
    private readonly ConsoleStateTracker _stateTracker;
    /// <summary>
    /// Every mutable field below is read and written only inside this lock, because state changes,
    /// recorder calls and exports can arrive from different callers.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<MutableSession> _sessions = new();
    /// <summary>
    /// Works as a ring buffer: RecordTvEvents drops the oldest entries once the count passes
    /// DefaultMaxTvEvents.
    /// </summary>
    private readonly Queue<TvClientEvent> _tvEvents = new();
    private readonly IEnvironmentProbe _envProbe;
    private readonly int _maxSessions;
    private readonly int _maxEventsPerSession;
    private string? _tvUserAgent;
    private string? _tvAppVersion;
    private DateTime? _tvLastUpdatedUtc;
    /// <summary>
    /// Session that receives events. It is null before the first launch and after an "idle" status
    /// closes a session, and every event recorder does nothing while it is null.
    /// </summary>
    private MutableSession? _active;
    /// <summary>
    /// Starts at 1920x1080 and is replaced only by UpdatePrimaryScreen with positive bounds. It
    /// becomes the InitialScreen of each new session and is passed to the environment probe.
    /// </summary>
    private ScreenBounds _lastKnownPrimaryScreen = new(0, 0, 1920, 1080);
    /// <summary>
    /// Shared by the environment probe (overlay detection) and BuildGamepadDiagnostics (conflict
    /// detection). It is kept even when no session is active.
    /// </summary>
    private IReadOnlyList<ProcessSummary>? _lastKnownProcesses;
    private bool _disposed;

    public DiagnosticsTraceRecorder(
        IClock clock,
        ConsoleStateTracker stateTracker,
        IEnvironmentProbe? envProbe = null,
        int maxSessions = DefaultMaxSessions,
        int maxEventsPerSession = DefaultMaxEventsPerSession)
    {
        _clock = clock;
        _stateTracker = stateTracker;
        _envProbe = envProbe ?? new BasicEnvironmentProbe();
        // Clamps the limits: a maxSessions of 0 or less keeps one session, and a
        // maxEventsPerSession below 50 is raised to 50.
        _maxSessions = Math.Max(1, maxSessions);
        _maxEventsPerSession = Math.Max(50, maxEventsPerSession);
        // Subscribing here means sessions open and close without any extra calls. Dispose removes
        // the handler.
        _stateTracker.StateChanged += OnStateChanged;
    }

    public int RecordedSessionCount { get { lock (_lock) { return _sessions.Count; } } }
    public bool HasActiveSession { get { lock (_lock) { return _active is not null; } } }

    /// <summary>
    /// Game name of the session currently in progress.
    /// </summary>
    internal string? ActiveGameName
    {
        get { lock (_lock) { return _active?.GameName; } }
    }

    public void UpdatePrimaryScreen(ScreenBounds bounds)
    {
        // Zero or negative sizes are ignored, so the last good bounds stay in use.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        lock (_lock)
        {
            _lastKnownPrimaryScreen = bounds;
            // Fills the active session's initial screen only while it is still zero-width. A
            // session that already has a size keeps it.
            if (_active is not null && _active.InitialScreen.Width == 0)
            {
                _active.InitialScreen = bounds;
            }
        }
    }

    /// <summary>
    /// True if window discovery is worth redoing now: a session is active, within the
    /// event budget, and the raw signature differs from the last one recorded for this filter.
    /// </summary>
    public bool ShouldCaptureWindowsSnapshot(int minWidth, int minHeight, string rawSignature)
    {
        lock (_lock)
        {
            // Without an active session or with a full event budget, nothing would be recorded
            // anyway, so discovery is not worth the cost.
            if (_active is null) return false;
            if (_active.Events.Count >= _maxEventsPerSession) return false;
            // Signatures are kept per size filter, so a discovery run with one minimum size never
            // hides a change seen under a different filter.
            var key = (minWidth, minHeight);
            return !_active.LastRawWindowSignatures.TryGetValue(key, out var last)
                || !string.Equals(last, rawSignature, StringComparison.Ordinal);
        }
    }

    public void RecordWindowsSnapshot(int minWidth, int minHeight, string rawSignature,
        IReadOnlyList<TraceWindowSnapshot> windows)
    {
        lock (_lock)
        {
            // Same guards as ShouldCaptureWindowsSnapshot, so a snapshot taken after the session
            // closed or filled up is silently dropped.
            if (_active is null) return;
            if (_active.Events.Count >= _maxEventsPerSession) return;
            // The raw signature is stored before the normalized check. A new raw signature whose
            // windows normalize to the same content still stops the next
            // ShouldCaptureWindowsSnapshot call from asking for another discovery.
            _active.LastRawWindowSignatures[(minWidth, minHeight)] = rawSignature;
            // The normalized signature depends on window order, so the same windows listed in a
            // different order count as a change and are recorded again.
            var normalized = ComputeWindowsSignature(windows);
            var key = (minWidth, minHeight);
            if (_active.LastWindowSignatures.TryGetValue(key, out var last)
                && string.Equals(last, normalized, StringComparison.Ordinal))
            { return; } // no material change: records nothing.
            _active.LastWindowSignatures[key] = normalized;
            _active.Events.Add(new TraceEvent(
                TMs: ElapsedMs(_active), Kind: "windows_snapshot", Windows: windows));
        }
    }

    /// <summary>
    /// Public hook for a caller with fresh process data to record the last known
    /// snapshot, without recording an event in the session.
    /// </summary>
    public void UpdateLastKnownProcesses(IReadOnlyList<ProcessSummary> rawProcesses)
    {
        lock (_lock) { _lastKnownProcesses = rawProcesses; }
    }

    public void RecordProcessesSnapshot(IReadOnlyList<ProcessSummary> rawProcesses, IReadOnlyList<TraceProcessSnapshot> sanitizedProcesses)
    {
        lock (_lock)
        {
            // Stored before the session checks, so exports and gamepad conflict detection see the
            // newest process list even between launches.
            _lastKnownProcesses = rawProcesses;
            if (_active is null) return;
            if (_active.Events.Count >= _maxEventsPerSession) return;
            var signature = ComputeProcessesSignature(sanitizedProcesses);
            // Consecutive identical sanitized lists produce one event. A change in any pid, name,
            // main window handle or title records a new snapshot.
            if (string.Equals(signature, _active.LastProcessesSignature, StringComparison.Ordinal)) return;
            _active.LastProcessesSignature = signature;
            _active.Events.Add(new TraceEvent(
                TMs: ElapsedMs(_active), Kind: "processes_snapshot", Processes: sanitizedProcesses));
        }
    }

    /// <summary>
    /// Records a display mode switch. <paramref name="toVdd"/> = true when the caller asked for the
    /// VDD (even if it ended in a physical fallback); false = asked for the physical display back.
    /// <paramref name="result"/> is something like "OK" or "FALLBACK_PHYSICAL:&lt;code&gt;" or "NOT_FOUND" or
    /// "ERR_&lt;HRESULT&gt;"; "ERR_" and "NOT_FOUND" results mark the session as an error.
    /// </summary>
    public void RecordDisplaySwitch(bool toVdd, uint width, uint height, string result)
    {
        lock (_lock)
        {
            if (_active is null) return;
            if (_active.Events.Count >= _maxEventsPerSession) return;
            // The matching ignores case, so "err_timeout" also marks the session. A result such as
            // "FALLBACK_PHYSICAL:..." is recorded without marking it.
            if (result.StartsWith("ERR_", StringComparison.OrdinalIgnoreCase)
                || result.StartsWith("NOT_FOUND", StringComparison.OrdinalIgnoreCase))
            {
                // Marking the session keeps it out of the first retention drops in
                // AddSessionWithRetention. It does not change Outcome.
                _active.FrozenOnError = true;
            }
            _active.Events.Add(new TraceEvent(
                TMs: ElapsedMs(_active),
                Kind: "display_switch",
                Action: toVdd ? $"switch_to_vdd:{width}x{height}" : "switch_to_physical",
                Result: result));
        }
    }

    public void RecordAction(string action, long? targetHandle = null, string? result = null, int? lastError = null)
    {
        lock (_lock)
        {
            if (_active is null) return;
            if (_active.Events.Count >= _maxEventsPerSession) return;
            // Win32-style calls can pass lastError. BuildHighlights only lists actions whose
            // LastError is above zero.
            _active.Events.Add(new TraceEvent(
                TMs: ElapsedMs(_active),
                Kind: "action",
                Action: action,
                TargetHandle: targetHandle,
                Result: result,
                LastError: lastError));
        }
    }

    /// <summary>
    /// Stores the launch command, sanitized, in the active session (only the first one received).
    /// </summary>
    public void RecordLaunchCommand(string command)
    {
        // Blank commands are dropped before taking the lock, so they never fill the slot that ??=
        // protects.
        if (string.IsNullOrWhiteSpace(command)) return;
        lock (_lock)
        {
            if (_active is null) return;
            // The ??= keeps the first sanitized command. Later calls in the same session leave it
            // unchanged, and the command is not counted against the event budget.
            _active.LaunchCommand ??= DiagnosticsSanitizer.SanitizeLogLine(command);
        }
    }

    public void RecordNetworkCheck(NetworkCheckRecord record)
    {
        if (record is null) return;
        // Only the latest check is kept, and it is not tied to any session, so it survives across
        // launches until ClearNetworkCheck.
        lock (_lock) { _lastNetworkCheck = record; }
    }

    public void ClearNetworkCheck()
    {
        lock (_lock) { _lastNetworkCheck = null; }
    }

    private NetworkCheckRecord? _lastNetworkCheck;
    public NetworkCheckRecord? LastNetworkCheck { get { lock (_lock) { return _lastNetworkCheck; } } }

    public int RecordTvEvents(string userAgent, string appVersion, IReadOnlyList<TvClientEvent>? events)
    {
        var accepted = 0;
        lock (_lock)
        {
            // After Dispose, TV events are refused and 0 is returned. This is the only recorder
            // that checks the disposed flag.
            if (_disposed) return 0;
            // User agent and app version update only when they are non-blank. The user agent is
            // sanitized and cut to 200 characters, while the version is only trimmed and cut to
            // 40.
            if (!string.IsNullOrWhiteSpace(userAgent)) _tvUserAgent = Truncate(DiagnosticsSanitizer.SanitizeLogLine(userAgent.Trim()), 200);
            if (!string.IsNullOrWhiteSpace(appVersion)) _tvAppVersion = Truncate(appVersion.Trim(), 40);
            if (events is not null)
            {
                // Items past the first 100 are ignored. For example, a 120-item batch with 3 blank
                // actions among its first 100 accepts 97.
                var count = Math.Min(events.Count, MaxTvEventsPerBatch);
                for (var i = 0; i < count; i++)
                {
                    var item = events[i];
                    if (item is null || string.IsNullOrWhiteSpace(item.Action)) continue;
                    // A missing client timestamp is replaced by the server clock in round-trip "o"
                    // format. A given timestamp is kept as text, not parsed, and cut to 40
                    // characters.
                    var ts = string.IsNullOrWhiteSpace(item.TsUtc) ? _clock.UtcNow.ToString("o") : Truncate(item.TsUtc.Trim(), 40);
                    // Categories default to "ui" and are lowercased, so "Nav" and "nav" group
                    // together in the export.
                    var category = string.IsNullOrWhiteSpace(item.Category) ? "ui" : Truncate(item.Category.Trim().ToLowerInvariant(), 24);
                    var action = Truncate(DiagnosticsSanitizer.SanitizeLogLine(item.Action.Trim()), 80);
                    var detail = string.IsNullOrWhiteSpace(item.Detail) ? null : Truncate(DiagnosticsSanitizer.SanitizeLogLine(item.Detail.Trim()), 300);
                    _tvEvents.Enqueue(new TvClientEvent(ts, category, action, detail, item.Status, item.DurationMs));
                    while (_tvEvents.Count > DefaultMaxTvEvents) _tvEvents.Dequeue();
                    accepted++;
                }
            }
            // The update time advances when events were accepted or identity fields were sent, so
            // a heartbeat carrying only a user agent still counts as contact.
            if (accepted > 0 || !string.IsNullOrWhiteSpace(userAgent) || !string.IsNullOrWhiteSpace(appVersion))
            {
                _tvLastUpdatedUtc = _clock.UtcNow;
            }
        }
        return accepted;
    }

    /// <summary>
    /// Cuts by UTF-16 code units with a range slice. Callers pass only non-null, already trimmed
    /// strings.
    /// </summary>
    private static string Truncate(string value, int maxLength) => value.Length <= maxLength ? value : value[..maxLength];

    public DiagnosticsExportDocument BuildExportDocument(
        string serverVersion,
        ConsoleConfig config,
        Dictionary<string, JsonElement>? moonlightSettings,
        IReadOnlyList<string> recentLogs,
        LibrarySyncDiagnostics? lastLibrarySync = null,
        PcGpuCapabilities? gpu = null,
        StreamingBackendDiagnostics? streamingBackend = null,
        GamepadNavigationHub? gamepadHub = null)
    {
        List<TraceSessionRecord> sessions;
        ScreenBounds primary;
        IReadOnlyList<ProcessSummary>? lastProcs;
        NetworkCheckRecord? networkCheck;
        TvClientDiagnostics? tvDiagnostics = null;
        lock (_lock)
        {
            // Sessions become immutable records with copied event arrays while the lock is held,
            // so recorders can keep appending while the export is built outside the lock.
            sessions = _sessions.Select(s => s.ToImmutable()).ToList();
            primary = _lastKnownPrimaryScreen;
            lastProcs = _lastKnownProcesses;
            networkCheck = _lastNetworkCheck;
            // The TV section is left out unless some TV call carried data. An export on a system
            // without a TV client then has a null TvClient.
            if (_tvLastUpdatedUtc.HasValue || _tvEvents.Count > 0)
            {
                tvDiagnostics = new TvClientDiagnostics(
                    _tvUserAgent ?? "",
                    _tvAppVersion,
                    (_tvLastUpdatedUtc ?? _clock.UtcNow).ToString("o"),
                    _tvEvents.ToArray());
            }
        }

        // Probing runs after the lock is released, so a slow probe does not block state changes or
        // recorders.
        var env = _envProbe.Capture(primary, lastProcs);
        // Sanitiza o nome de cada adaptador de rede conforme o seu tipo.
        var safeNics = env.NetworkInterfaces
            .Select(n => n with { Name = DiagnosticsSanitizer.SanitizeNetworkInterfaceName(n.Name, n.Type) })
            .ToArray();
        // A GPU reported by the probe wins. The gpu argument is used only when the probe returns
        // none, as the basic probe always does.
        var envWithGpu = env with { NetworkInterfaces = safeNics, Gpu = env.Gpu ?? gpu };
        var safeConfig = DiagnosticsSanitizer.SanitizeConfig(config);
        // A null log list becomes an empty array instead of failing the export.
        var safeLogs = (recentLogs ?? Array.Empty<string>()).Select(DiagnosticsSanitizer.SanitizeLogLine).ToArray();

        // The last list entry is the most recently opened session, because retention only removes
        // entries and never reorders them.
        var latest = sessions.LastOrDefault();
        // Read outside the lock, so this status can be newer than the copied sessions.
        var status = _stateTracker.Snapshot;
        var highlights = BuildHighlights(latest, envWithGpu);
        var summary = new DiagnosticsSummary(
            ServerVersion: serverVersion,
            SessionCount: sessions.Count,
            LatestGame: latest?.GameName ?? status.GameName ?? "",
            LatestStatus: status.Status,
            LatestOutcome: latest?.Outcome ?? (sessions.Count == 0 ? "no_sessions_recorded" : "unknown"),
            IsElevated: envWithGpu.IsElevated,
            MonitorCount: envWithGpu.Monitors.Count,
            DetectedOverlays: envWithGpu.DetectedOverlays,
            Highlights: highlights);

        var gamepad = BuildGamepadDiagnostics(gamepadHub, lastProcs);

        return new DiagnosticsExportDocument(
            SchemaVersion: CurrentSchemaVersion,
            ExportedAtUtc: _clock.UtcNow.ToString("o"),
            Summary: summary,
            Environment: envWithGpu,
            Config: safeConfig,
            MoonlightSettings: moonlightSettings,
            Sessions: sessions,
            RecentLogs: safeLogs,
            LastNetworkCheck: networkCheck,
            LastLibrarySync: lastLibrarySync,
            TvClient: tvDiagnostics,
            StreamingBackend: streamingBackend,
            Gamepad: gamepad);
    }

    private static GamepadDiagnostics BuildGamepadDiagnostics(GamepadNavigationHub? hub, IReadOnlyList<ProcessSummary>? lastProcs)
    {
        // Conflicts come from the last known processes, so they are reported even without a hub.
        var conflicts = DiagnosticsSanitizer.DetectKnownGamepadConflicts(lastProcs);
        // Without a hub the section still exists, with zero counts and empty lists, so the export
        // keeps a fixed shape.
        if (hub is null)
        {
            return new GamepadDiagnostics(
                ConnectedCount: 0,
                TvUiSubscribers: 0,
                StreamSubscribers: 0,
                IdentityEnabled: false,
                Controllers: Array.Empty<GamepadControllerDiagnostics>(),
                DetectedConflicts: conflicts,
                RecentBridgeEvents: Array.Empty<GamepadBridgeEventDiagnostics>());
        }

        var snapshot = hub.CurrentSummary;
        var controllers = snapshot.Controllers.Select(c => new GamepadControllerDiagnostics(
            Name: c.Name,
            Kind: c.Kind,
            ConnectionType: c.ConnectionType,
            BatteryPercent: c.BatteryPercent,
            IsCharging: c.IsCharging,
            PlayerIndex: c.PlayerIndex)).ToArray();

        var bridgeEvents = hub.GetRecentBridgeEvents().Select(e => new GamepadBridgeEventDiagnostics(e.Action, e.Source, e.TimestampMs)).ToArray();

        return new GamepadDiagnostics(
            ConnectedCount: snapshot.ConnectedCount,
            TvUiSubscribers: hub.SubscriberCount,
            StreamSubscribers: hub.StreamSubscriberCount,
            IdentityEnabled: hub.IdentityEnabled,
            Controllers: controllers,
            DetectedConflicts: conflicts,
            RecentBridgeEvents: bridgeEvents);
    }

    private void OnStateChanged(ConsoleStatusSnapshot snap)
    {
        lock (_lock)
        {
            // Used only for the comparisons below. The "state" event stores snap.Status exactly as
            // received.
            var status = (snap.Status ?? "").Trim().ToLowerInvariant();

            // A new session starts at 'preparing_game' or when a LaunchId other than the active
            // session's arrives; 'idle' and the sync statuses ('sync*') never open a session.
            var isLaunchStart = status == "preparing_game" ||
                (!string.IsNullOrWhiteSpace(snap.LaunchId)
                 && (_active is null || !string.Equals(_active.LaunchId, snap.LaunchId, StringComparison.Ordinal)));

            // Example: with active session "a" in progress, a snapshot with LaunchId "b" and
            // status "launching" ends "a" as "superseded" and opens "b". The same snapshot with
            // status "idle" opens nothing and closes "a" below instead.
            if (isLaunchStart && status != "idle" && !status.StartsWith("sync", StringComparison.Ordinal))
            {
                if (_active is not null && _active.EndedAtUtc is null)
                {
                    _active.EndedAtUtc = _clock.UtcNow;
                    // Only an in-progress outcome is rewritten. A session already at "ready" or an
                    // error keeps that outcome when a newer launch replaces it.
                    if (_active.Outcome == "in_progress") _active.Outcome = "superseded";
                }
                var created = new MutableSession(
                    string.IsNullOrWhiteSpace(snap.LaunchId) ? _stateTracker.GenerateLaunchId() : snap.LaunchId,
                    snap.Target ?? "",
                    snap.GameName ?? "",
                    _clock.UtcNow,
                    _lastKnownPrimaryScreen);
                // Retention runs before _active moves. The new session is last in the list, and
                // AddSessionWithRetention never drops it.
                AddSessionWithRetention(created);
                _active = created;
            }

            if (_active is null) return;

            // Name and target only fill empty values, so the first non-blank value reported for a
            // session sticks.
            if (!string.IsNullOrWhiteSpace(snap.GameName) && string.IsNullOrWhiteSpace(_active.GameName))
                _active.GameName = snap.GameName;
            if (!string.IsNullOrWhiteSpace(snap.Target) && string.IsNullOrWhiteSpace(_active.Target))
                _active.Target = snap.Target;

            // When the budget is full, the event is skipped but the outcome logic below still
            // runs, so a long session still closes with a correct outcome.
            if (_active.Events.Count < _maxEventsPerSession)
            {
                _active.Events.Add(new TraceEvent(
                    TMs: ElapsedMs(_active),
                    Kind: "state",
                    Status: snap.Status,
                    Pid: snap.Pid > 0 ? snap.Pid : null));
            }

            if (status == "ready" || status == "game_ready")
            {
                // Reaching ready is never undone. A later error changes Outcome to that error, and
                // a later ready sets it back to "ready".
                _active.ReachedReady = true;
                _active.Outcome = "ready";
            }
            else if (status.StartsWith("error", StringComparison.Ordinal))
            {
                // Outcome takes the normalized status, so "Error_Timeout" is stored as
                // "error_timeout".
                _active.Outcome = status;
                _active.FrozenOnError = true;
            }
            else if (status == "idle")
            {
                _active.EndedAtUtc = _clock.UtcNow;
                if (!_active.ReachedReady)
                {
                    // A session that closes before ready is always kept as evidence: "failed" if
                    // an error was seen, otherwise "aborted_before_ready".
                    _active.Outcome = _active.FrozenOnError ? "failed" : "aborted_before_ready";
                    _active.FrozenOnError = true;
                }
                else
                {
                    _active.Outcome = "completed";
                }
                // Clearing _active ends recording. Later recorder calls are ignored until a new
                // launch opens a session.
                _active = null;
            }
        }
    }

    /// <summary>
    /// Called only from OnStateChanged while the lock is held.
    /// </summary>
    private void AddSessionWithRetention(MutableSession created)
    {
        _sessions.Add(created);
        while (_sessions.Count > _maxSessions)
        {
            // Prefers to drop the oldest session that is NOT a session with a recorded error.
            var dropIndex = _sessions.FindIndex(0, _sessions.Count - 1, s => !s.FrozenOnError);
            // When every older session is marked, the oldest one goes. With a single slot the
            // range is empty, so the previous session is always replaced.
            if (dropIndex < 0) dropIndex = 0;
            _sessions.RemoveAt(dropIndex);
        }
    }

    private long ElapsedMs(MutableSession session)
    {
        var ms = (long)(_clock.UtcNow - session.StartedAtUtc).TotalMilliseconds;
        // A clock that moved backwards gives 0 instead of a negative offset.
        return ms >= 0 ? ms : 0;
    }

    private static IReadOnlyList<string> BuildHighlights(TraceSessionRecord? latest, DiagnosticsEnvironment env)
    {
        var lines = new List<string>();
        // This line is always first, so even an export with no sessions shows the environment.
        lines.Add($"OS: {env.OsDescription} | Elevated: {env.IsElevated} | Monitors: {env.Monitors.Count} | Overlays: {(env.DetectedOverlays.Count == 0 ? "none" : string.Join(", ", env.DetectedOverlays))}");
        if (latest is null)
        {
            lines.Add("No launch sessions recorded since daemon start.");
            return lines;
        }
        lines.Add($"Latest session: '{latest.GameName}' ({latest.Target}) — outcome={latest.Outcome}, events={latest.Events.Count}");
        foreach (var evt in latest.Events)
        {
            // Snapshots and actions without a positive LastError are skipped to keep the summary
            // short.
            if (evt.Kind != "state" && evt.Kind != "display_switch" && !(evt.Kind == "action" && evt.LastError is > 0)) continue;
            var desc = evt.Kind switch
            {
                "state" => $"state -> {evt.Status}" + (evt.Pid is > 0 ? $" (pid={evt.Pid})" : ""),
                "display_switch" => $"{evt.Action} => {evt.Result}",
                _ => $"{evt.Action} => {evt.Result} (last_error={evt.LastError})",
            };
            lines.Add($"[+{evt.TMs}ms] {desc}");
            // Stops at 18 lines including the two header lines, so at most 16 event lines are
            // listed.
            if (lines.Count >= 18) break;
        }
        return lines;
    }

    private static string ComputeWindowsSignature(IReadOnlyList<TraceWindowSnapshot> windows)
    {
        var sb = new StringBuilder(windows.Count * 64);
        foreach (var w in windows)
        {
            sb.Append(w.Handle).Append('|')
              .Append(w.Pid).Append('|')
              .Append(w.ProcessName).Append('|')
              .Append(w.Title).Append('|')
              .Append(w.Width).Append('x').Append(w.Height).Append('|')
              .Append(w.IsMinimized ? '1' : '0')
              .Append(w.HasCaption is true ? '1' : (w.HasCaption is false ? '0' : '-')) // stable sign for 'null' = undetermined
              .Append(w.IsCaptureProtected is true ? '1' : (w.IsCaptureProtected is false ? '0' : '-'))
              .Append(w.IsOnPrimary is true ? '1' : (w.IsOnPrimary is false ? '0' : '-'))
              .Append(w.IsFullscreenOnAny is true ? '1' : (w.IsFullscreenOnAny is false ? '0' : '-'))
              .Append(w.IsFixedSizeDialog is true ? '1' : (w.IsFixedSizeDialog is false ? '0' : '-'))
              .Append(';');
        }
        return sb.ToString();
    }

    private static string ComputeProcessesSignature(IReadOnlyList<TraceProcessSnapshot> processes)
    {
        // Like the window signature, this depends on order: the same processes listed in a
        // different sequence produce a different signature.
        var sb = new StringBuilder(processes.Count * 40);
        foreach (var p in processes)
        {
            sb.Append(p.Pid).Append('|').Append(p.ProcessName).Append('|')
              .Append(p.MainWindowHandle).Append('|').Append(p.MainWindowTitle).Append(';');
        }
        return sb.ToString();
    }

    public void Dispose()
    {
        // A second call does nothing. The flag stops RecordTvEvents. The other recorders keep
        // working, but sessions stop changing once the handler is removed.
        if (_disposed) return;
        _disposed = true;
        _stateTracker.StateChanged -= OnStateChanged;
    }

    /// <summary>
    /// Mutated only under the outer lock. Events grow until the per-session budget is reached.
    /// </summary>
    private sealed class MutableSession
    {
        public string LaunchId { get; }
        public string Target { get; set; }
        public string GameName { get; set; }
        public DateTime StartedAtUtc { get; }
        public DateTime? EndedAtUtc { get; set; }
        public string Outcome { get; set; } = "in_progress";
        public bool ReachedReady { get; set; }
        /// <summary>
        /// Set by errors, by failed display switches and by any close before ready. Retention drops
        /// sessions with this flag last.
        /// </summary>
        public bool FrozenOnError { get; set; }
        public ScreenBounds InitialScreen { get; set; }
        public string? LaunchCommand { get; set; }
        public List<TraceEvent> Events { get; } = new();
        /// <summary>
        /// Raw signatures gate discovery in ShouldCaptureWindowsSnapshot, and the normalized ones
        /// on the next line decide whether an event is added. Both are keyed by the (minWidth,
        /// minHeight) filter.
        /// </summary>
        public Dictionary<(int, int), string> LastRawWindowSignatures { get; } = new();
        public Dictionary<(int, int), string> LastWindowSignatures { get; } = new();
        public string LastProcessesSignature { get; set; } = "";

        public MutableSession(string launchId, string target, string gameName, DateTime startedAtUtc, ScreenBounds initialScreen)
        {
            LaunchId = launchId;
            Target = target;
            GameName = gameName;
            StartedAtUtc = startedAtUtc;
            InitialScreen = initialScreen;
        }

        /// <summary>
        /// Times become round-trip "o" strings, and Events is copied to an array, so later events
        /// do not appear in a finished export.
        /// </summary>
        public TraceSessionRecord ToImmutable() => new(
            LaunchId: LaunchId,
            Target: Target,
            GameName: GameName,
            StartedAtUtc: StartedAtUtc.ToString("o"),
            EndedAtUtc: EndedAtUtc?.ToString("o"),
            Outcome: Outcome,
            FrozenOnError: FrozenOnError,
            InitialScreen: InitialScreen,
            Events: Events.ToArray(),
            LaunchCommand: LaunchCommand);
    }

    // Minimal probe used when no IEnvironmentProbe is given.
    private sealed class BasicEnvironmentProbe : IEnvironmentProbe
    {
        public DiagnosticsEnvironment Capture(ScreenBounds primaryScreen, IReadOnlyList<ProcessSummary>? processes = null)
        {
            // Only positive bounds yield a monitor. It is reported as primary at scale 1.0.
            // Zero-sized bounds yield an empty monitor list, which the summary reports as
            // MonitorCount 0.
            var monitors = primaryScreen.Width > 0 && primaryScreen.Height > 0
                ? new[] { new MonitorDescriptor("PRIMARY", true, primaryScreen.Left, primaryScreen.Top, primaryScreen.Width, primaryScreen.Height, 1.0) }
                : Array.Empty<MonitorDescriptor>();
            // Elevation is always reported as false, no network adapters are listed and Gpu is
            // null. Overlay detection still uses the last known process list.
            return new DiagnosticsEnvironment(
                RuntimeInformation.OSDescription,
                RuntimeInformation.FrameworkDescription,
                IsElevated: false,
                PrimaryScreen: primaryScreen,
                Monitors: monitors,
                NetworkInterfaces: Array.Empty<NetworkInterfaceDescriptor>(),
                DetectedOverlays: DiagnosticsSanitizer.DetectKnownOverlays(processes),
                Gpu: null);
        }
    }
}
