using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Abstractions;

/// <summary>Processes of the PC: lookup, start, close, and the few launcher helpers the daemon runs.</summary>
public interface IProcessSystem
{
    ProcessSummary? GetProcessById(int pid);

    IReadOnlyList<ProcessSummary> GetProcessesByName(string processName);

    IReadOnlyList<ProcessSummary> GetAllProcesses();

    bool IsProcessAlive(int pid);

    /// <summary>Returns null when the process could not be started.</summary>
    ProcessSummary? StartExecutable(string filePath, string? arguments = null, string? workingDirectory = null);

    void StartUri(string uri);

    string? FindSteamExecutable();

    /// <summary>Asks the process to close, waits up to <paramref name="gracefulWaitMs"/>, then kills it.</summary>
    Task<bool> CloseGracefullyOrKillAsync(int pid, string processName, int gracefulWaitMs = 1500, CancellationToken ct = default);

    /// <summary>Runs the Playnite library export script; returns its exit code.</summary>
    Task<int> RunSyncScriptAsync(CancellationToken ct = default);

    /// <summary>True when the Xbox Game Bar opens on the controller's Guide button.</summary>
    bool IsXboxGameBarGuideEnabled();
}
