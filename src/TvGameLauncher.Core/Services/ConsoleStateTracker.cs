/*
 * Keeps the launcher's one current console status as an immutable snapshot that is replaced under
 * a lock and announced through StateChanged after the lock is released. Transition changes the
 * session status and keeps any field it is not given. SetSyncStatus records a sync state, which
 * becomes the visible status only while no session is active. ResetToIdle clears the session
 * fields but keeps the sync status. A recovery notice sits beside the snapshot and is dropped by
 * any non-idle transition or after 60 seconds, while the stream overlay flag is a volatile field
 * outside the lock that ResetToIdle clears.
 */
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Abstractions;

namespace TvGameLauncher.Core.Services;

public sealed class ConsoleStateTracker
{
    private readonly IClock _clock;
    private readonly object _lock = new();
    /// <summary>
    /// Replaced as a whole and never changed in place, and read or written only under _lock.
    /// </summary>
    private ConsoleStatusSnapshot _snapshot;
    private volatile bool _isStreamOverlayOpen;
    private StaleSessionRecoveryNotice? _recoveryNotice;

    /// <summary>
    /// Thread-safe view of the stream overlay state. Backed by <see cref="_isStreamOverlayOpen"/>.
    /// </summary>
    public bool IsStreamOverlayOpen => _isStreamOverlayOpen;

    public void SetStreamOverlayOpen(bool open) => _isStreamOverlayOpen = open;

    /// <summary>
    /// Raised after the lock is released, so handlers can read Snapshot or call back into the
    /// tracker without deadlocking.
    /// </summary>
    public event Action<ConsoleStatusSnapshot>? StateChanged;

    public ConsoleStateTracker(IClock clock)
    {
        _clock = clock;
        _snapshot = CreateSnapshot("idle", "", "", "", 0, "idle");
    }

    public ConsoleStatusSnapshot Snapshot
    {
        get
        {
            lock (_lock)
            {
                return _snapshot;
            }
        }
    }

    public bool IsSessionIdle => IsIdleOrSyncStatus(Snapshot.Status);

    /// <summary>
    /// Null, blank, "idle", any "sync_" prefix and "syncing_library" all count as no active
    /// session, ignoring case.
    /// </summary>
    public static bool IsIdleOrSyncStatus(string status) =>
        string.IsNullOrWhiteSpace(status) ||
        string.Equals(status, "idle", StringComparison.OrdinalIgnoreCase) ||
        status.StartsWith("sync_", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, "syncing_library", StringComparison.OrdinalIgnoreCase);

    public string GenerateLaunchId()
    {
        // The id is the clock time written to a millionth of a second, so two calls that read the
        // same clock value get the same id.
        return $"L-{_clock.UtcNow:yyyyMMddHHmmssffffff}";
    }

    public ConsoleStatusSnapshot Transition(
        string status,
        string? target = null,
        string? gameName = null,
        string? launchId = null,
        int? pid = null)
    {
        ConsoleStatusSnapshot snapshot;
        lock (_lock)
        {
            // Any real session activity discards a pending recovery notice.
            if (!IsIdleOrSyncStatus(status))
            {
                _recoveryNotice = null;
            }

            // A null argument keeps the previous value, so Transition("ready") keeps the target,
            // game name, launch id and pid, and the sync status always carries over.
            snapshot = CreateSnapshot(
                status: status,
                target: target ?? _snapshot.Target,
                gameName: gameName ?? _snapshot.GameName,
                launchId: launchId ?? _snapshot.LaunchId,
                pid: pid ?? _snapshot.Pid,
                syncStatus: _snapshot.SyncStatus);
            _snapshot = snapshot;
        }
        StateChanged?.Invoke(snapshot);
        return snapshot;
    }

    public ConsoleStatusSnapshot SetSyncStatus(string syncStatus)
    {
        ConsoleStatusSnapshot snapshot;
        lock (_lock)
        {
            // For example, while the status is "launching", SetSyncStatus("sync_done") stores only
            // the sync status, but once idle the status also becomes "sync_done".
            var status = IsIdleOrSyncStatus(_snapshot.Status) ? syncStatus : _snapshot.Status;
            snapshot = CreateSnapshot(
                status: status,
                target: _snapshot.Target,
                gameName: _snapshot.GameName,
                launchId: _snapshot.LaunchId,
                pid: _snapshot.Pid,
                syncStatus: syncStatus);
            _snapshot = snapshot;
        }
        StateChanged?.Invoke(snapshot);
        return snapshot;
    }

    public ConsoleStatusSnapshot ResetToIdle(string? onlyIfLaunchId = null)
    {
        // The overlay is cleared even when the launch-id check below returns early.
        _isStreamOverlayOpen = false;
        ConsoleStatusSnapshot? snapshot = null;
        lock (_lock)
        {
            // A non-blank id that does not match leaves a newer session untouched and raises no
            // event, while a blank id resets without any check.
            if (!string.IsNullOrWhiteSpace(onlyIfLaunchId)
                && !string.Equals(_snapshot.LaunchId, onlyIfLaunchId, StringComparison.Ordinal))
            {
                return _snapshot;
            }
            snapshot = CreateSnapshot("idle", "", "", "", 0, _snapshot.SyncStatus);
            _snapshot = snapshot;
        }
        StateChanged?.Invoke(snapshot);
        return snapshot;
    }

    public void SetRecoveryNotice(StaleSessionRecoveryNotice? notice)
    {
        lock (_lock)
        {
            _recoveryNotice = notice;
        }
    }

    public StaleSessionRecoveryNotice? GetActiveRecoveryNotice()
    {
        lock (_lock)
        {
            if (_recoveryNotice is null)
            {
                return null;
            }

            // Notice expires after 60 seconds
            if ((_clock.UtcNow - _recoveryNotice.RecoveredAtUtc).TotalSeconds > 60)
            {
                // An expired notice is cleared only when it is read, so the first read after 60
                // seconds returns null and frees it.
                _recoveryNotice = null;
                return null;
            }

            return _recoveryNotice;
        }
    }

    public bool IsFastResumeMatch(string gameId)
    {
        if (string.IsNullOrWhiteSpace(gameId))
        {
            return false;
        }

        // Reads the snapshot once so that status and target come from the same instance, and trims
        // gameId but not the stored target.
        var snapshot = Snapshot;
        return string.Equals(snapshot.Status, "ready", StringComparison.OrdinalIgnoreCase)
               && string.Equals(snapshot.Target, gameId.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private ConsoleStatusSnapshot CreateSnapshot(
        string status,
        string target,
        string gameName,
        string launchId,
        int pid,
        string syncStatus)
    {
        // PcOnline is always true for every snapshot this tracker builds; UpdatedAt uses the
        // round-trip "o" format.
        return new ConsoleStatusSnapshot(
            PcOnline: true,
            Status: status,
            Target: target,
            GameName: gameName,
            LaunchId: launchId,
            Pid: pid,
            SyncStatus: syncStatus,
            UpdatedAt: _clock.UtcNow.ToString("o"));
    }
}
