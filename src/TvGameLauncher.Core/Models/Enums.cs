/*
 * Shared enums for command kinds, session phases and pairing request states, plus the diagnostics
 * upload result record. Unknown, Launching and Pending are the zero values, so each is what an
 * uninitialized field holds.
 */
namespace TvGameLauncher.Core.Models;

public enum CommandKind
{
    Unknown,
    Status,
    SwitchDisplay,
    Stop,
    Desktop,
    Sync,
    SyncClosePlaynite,
    LaunchGame,
}

public enum SessionPhase
{
    Launching,
    WaitingForProcess,
    LoadScreen,
    UacPrompt,
    ExternalLauncher,
    Running,
    Stopping,
}

public enum PairingRequestStatus
{
    Pending,
    Approved,
    Rejected,
    Expired,
    NotFound,
}

public sealed record DiagnosticsUploadResult(bool Ok, string? Code, string? UploadedAtUtc, string? Error, int StatusCode);
