/*
 * Immutable records for a stale game session: its process snapshot, and a notice recording whether
 * the game still runs.
 */
namespace TvGameLauncher.Core.Models;

public sealed record StaleSessionSnapshot(
    string SessionId,
    string GameId,
    string GameName,
    int Pid,
    string ProcessName);

/// <summary>
/// Nothing here checks that RecoveredAtUtc holds a UTC DateTime kind.
/// </summary>
public sealed record StaleSessionRecoveryNotice(
    string Id,
    string GameId,
    string GameName,
    bool GameStillRunning,
    DateTime RecoveredAtUtc);
