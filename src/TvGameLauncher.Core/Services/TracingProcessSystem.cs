/*
 * Wraps another process system and passes every call through unchanged, while logging launches,
 * closes and process lists to the diagnostics recorder. Lookups, liveness checks, Steam discovery,
 * the sync script and the Game Bar query are not logged. Launch commands and process details are
 * sanitized before they are recorded, but the wrapped system still receives the raw arguments.
 */
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Decorator that records process-system calls (enumeration, launch, kill) for the diagnostics trace.
/// </summary>
public sealed class TracingProcessSystem : IProcessSystem
{
    private readonly IProcessSystem _inner;
    private readonly DiagnosticsTraceRecorder _recorder;

    public TracingProcessSystem(IProcessSystem inner, DiagnosticsTraceRecorder recorder)
    {
        _inner = inner;
        _recorder = recorder;
    }

    public ProcessSummary? GetProcessById(int pid) => _inner.GetProcessById(pid);

    public IReadOnlyList<ProcessSummary> GetProcessesByName(string processName)
        => _inner.GetProcessesByName(processName);

    public IReadOnlyList<ProcessSummary> GetAllProcesses()
    {
        var list = _inner.GetAllProcesses();
        // Outside an active session, the raw list is only stored as last-known state, which skips
        // the per-process sanitization.
        if (!_recorder.HasActiveSession)
        {
            _recorder.UpdateLastKnownProcesses(list);
            return list;
        }

        string? game = _recorder.ActiveGameName;
        // Snapshots line up with the list index for index; the active game name is passed to the
        // title sanitizer along with the process name.
        var snapshots = new TraceProcessSnapshot[list.Count];
        for (int i = 0; i < list.Count; i++)
        {
            var p = list[i];
            snapshots[i] = new TraceProcessSnapshot(
                p.Pid,
                p.ProcessName,
                DiagnosticsSanitizer.SanitizeWindowTitle(p.MainWindowTitle, p.ProcessName, game, null),
                p.MainWindowHandle,
                DiagnosticsSanitizer.SanitizePath(p.ExecutablePath));
        }
        _recorder.RecordProcessesSnapshot(list, snapshots);
        return list;
    }

    public bool IsProcessAlive(int pid) => _inner.IsProcessAlive(pid);

    public ProcessSummary? StartExecutable(string filePath, string? arguments = null,
        string? workingDirectory = null)
    {
        // Blank or null arguments give just "exe: " plus the sanitized path; otherwise a space and
        // the secret-scrubbed arguments follow.
        string brief = string.IsNullOrWhiteSpace(arguments)
            ? "exe: " + DiagnosticsSanitizer.SanitizePath(filePath)
            : "exe: " + DiagnosticsSanitizer.SanitizePath(filePath) + " " +
              DiagnosticsSanitizer.SanitizeInlineSecrets(arguments);
        // Recorded before the launch, so the attempt is logged even if the inner launch throws; a
        // null result is logged as "null".
        _recorder.RecordLaunchCommand(brief);
        var result = _inner.StartExecutable(filePath, arguments, workingDirectory);
        _recorder.RecordAction("start_executable", null,
            result is null ? "null" : $"pid={result.Pid}:{result.ProcessName}");
        return result;
    }

    public void StartUri(string uri)
    {
        // The sanitized string is reused for both trace entries, while the inner call still gets
        // the unsanitized URI.
        string sanitized = DiagnosticsSanitizer.SanitizeInlineSecrets(uri);
        _recorder.RecordLaunchCommand("uri: " + sanitized);
        _inner.StartUri(uri);
        _recorder.RecordAction("start_uri", null, sanitized);
    }

    public string? FindSteamExecutable() => _inner.FindSteamExecutable();

    public async Task<bool> CloseGracefullyOrKillAsync(int pid, string processName,
        int gracefulWaitMs = 1500, CancellationToken ct = default)
    {
        bool ok = await _inner.CloseGracefullyOrKillAsync(pid, processName, gracefulWaitMs, ct);
        // A null process name is shown as "?"; the entry is written only after the await
        // completes, so a cancelled or faulted close adds no entry.
        _recorder.RecordAction("close_process", null, $"{processName ?? "?"}(pid={pid}):{(ok ? "closed" : "failed")}");
        return ok;
    }

    public Task<int> RunSyncScriptAsync(CancellationToken ct = default)
        => _inner.RunSyncScriptAsync(ct);

    public bool IsXboxGameBarGuideEnabled() => _inner.IsXboxGameBarGuideEnabled();
}
