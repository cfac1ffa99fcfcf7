using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Platforms;
using TvGameLauncher.Core.Policies;

namespace TvGameLauncher.Core.Services
{
    /// <summary>
    /// Launch decision: given a game and the current process table, decide which
    /// path to take (already running -> focus existing window, direct executable,
    /// platform launcher, launch URI, or fire playnite://) and wait up to 10s for a
    /// Playnite master-instance restart to re-send the playnite:// URI.
    /// </summary>
    public sealed class GameLaunchStrategy
    {
        private readonly IProcessSystem _processes;
        private readonly IClock _clock;
        private readonly ILauncherLogger _log;
        /// <summary>
        /// Used twice: to see whether a launch executable's name matches a known platform process,
        /// and to pick a platform launcher for games that have no executable.
        /// </summary>
        private readonly PlatformRegistry _platforms;

        public GameLaunchStrategy(
            IProcessSystem processes,
            IClock clock,
            ILauncherLogger log,
            PlatformRegistry? platforms = null)
        {
            _processes = processes;
            _clock = clock;
            _log = log;
            // A null registry falls back to the shared default, so the field is never null after
            // construction.
            _platforms = platforms ?? PlatformRegistry.Default;
        }

        /// <summary>
        /// When checkExistingProcess is false, every running-instance lookup is skipped and a fresh
        /// launch always happens.
        /// </summary>
        public async Task<LaunchAttemptResult> LaunchAsync(GameEntry game, bool checkExistingProcess, CancellationToken ct)
        {
            var launchExePath = game.LaunchExe?.Path;
            if (!string.IsNullOrEmpty(launchExePath))
            {
                var exeProcessName = Path.GetFileNameWithoutExtension(launchExePath);
                // A non-null platform here means the executable's name is one a platform process
                // uses, not necessarily the game's own process name.
                var exePlatform = !string.IsNullOrEmpty(exeProcessName) ? _platforms.FindByProcessName(exeProcessName) : null;
                // Rockstar adapter runtime includes a generic "Launcher.exe"; exclude it unless
                // the game is declared as a Rockstar launcher.
                var isGenericRockstarLauncher =
                    exePlatform != null &&
                    string.Equals(exeProcessName, "Launcher", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(exePlatform.Id, "rockstar", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(game.Launcher, "rockstar", StringComparison.OrdinalIgnoreCase) &&
                    !launchExePath.Contains("Rockstar", StringComparison.OrdinalIgnoreCase);
                // When true, running detection goes by install directory and game name, because
                // matching on this executable's name could find the platform process rather than
                // the game.
                var useExeIdPath = exePlatform != null && !isGenericRockstarLauncher;

                if (checkExistingProcess)
                {
                    if (useExeIdPath)
                    {
                        var classified = WindowClassifier.FindGameProcesses(_processes.GetAllProcesses(), game.InstallDir, game.Name)
                            .FirstOrDefault(p => p.MainWindowHandle != 0 && !SteamBigPicturePolicy.IsSteamBigPictureTitle(p.MainWindowTitle));
                        if (classified is not null)
                        {
                            _log.Log("launch", $"Game '{game.Name}' ({classified.ProcessName}, PID {classified.Pid}) is already running — focusing existing window");
                            return new LaunchAttemptResult(classified.Pid, classified.ProcessName, true, classified.MainWindowHandle);
                        }
                    }
                    else if (!string.IsNullOrEmpty(exeProcessName))
                    {
                        // This match goes by executable name alone; as above, a windowless process
                        // (e.g. one still shutting down) is skipped so the game is started instead.
                        var running = _processes.GetProcessesByName(exeProcessName)
                            .FirstOrDefault(p => p.MainWindowHandle != 0 && !SteamBigPicturePolicy.IsSteamBigPictureTitle(p.MainWindowTitle));
                        if (running is not null)
                        {
                            _log.Log("launch", $"Game '{game.Name}' ({exeProcessName}, PID {running.Pid}) is already running — focusing existing window");
                            return new LaunchAttemptResult(running.Pid, running.ProcessName, true, running.MainWindowHandle);
                        }
                    }
                }

                _log.Log("launch", $"Launching '{game.Name}' directly via executable: {launchExePath} {game.LaunchExe!.Arguments}");
                // WorkingDir is used only when it is non-blank and exists on disk. For example, a
                // missing "D:\Old" with exe "C:\Games\X\x.exe" gives "C:\Games\X".
                var workingDir = !string.IsNullOrWhiteSpace(game.LaunchExe.WorkingDir) && Directory.Exists(game.LaunchExe.WorkingDir)
                    ? game.LaunchExe.WorkingDir
                    : Path.GetDirectoryName(launchExePath);
                var started = _processes.StartExecutable(launchExePath, game.LaunchExe.Arguments, workingDir);
                // The started process matched a platform's process name, so its PID is not
                // reported as the game's; callers get PID 0 and no name.
                if (useExeIdPath)
                {
                    return new LaunchAttemptResult(0, null, false, 0);
                }
                // For an executable matched to no platform, the started process is reported
                // directly; a null result from StartExecutable still yields PID 0.
                return new LaunchAttemptResult(started?.Pid ?? 0, started?.ProcessName, false, 0);
            }

            // Reached only when no launch executable is set; running detection here always uses
            // install directory and name.
            if (checkExistingProcess)
            {
                var classified = WindowClassifier.FindGameProcesses(_processes.GetAllProcesses(), game.InstallDir, game.Name)
                    .FirstOrDefault(p => p.MainWindowHandle != 0 && !SteamBigPicturePolicy.IsSteamBigPictureTitle(p.MainWindowTitle));
                if (classified is not null)
                {
                    _log.Log("launch", $"Game '{game.Name}' ({classified.ProcessName}, PID {classified.Pid}) is already running — focusing existing window");
                    return new LaunchAttemptResult(classified.Pid, classified.ProcessName, true, classified.MainWindowHandle);
                }
            }

            var platform = _platforms.ResolveForGame(game);
            // A platform that exists but returns false from TryLaunch does not end the launch;
            // control falls through to the launch URI.
            if (platform != null && platform.TryLaunch(game, _processes, _log))
            {
                return new LaunchAttemptResult(0, null, false, 0);
            }
            if (!string.IsNullOrWhiteSpace(game.LaunchUri))
            {
                _log.Log("launch", $"Launching '{game.Name}' ({game.Id}) directly via launch URI: {game.LaunchUri}");
                _processes.StartUri(game.LaunchUri!);
                return new LaunchAttemptResult(0, null, false, 0);
            }
            if (IsNativeGameId(game.Id))
            {
                _log.Log("launch", $"WARN: Native game '{game.Name}' ({game.Id}) has no launch_exe or launch_uri — refusing playnite:// fallback");
                return new LaunchAttemptResult(0, null, false, 0);
            }

            // Checked before sending the URI so the restart wait below runs only when Playnite was
            // not already up.
            var playniteWasRunning = _processes.GetProcessesByName("Playnite.DesktopApp").Count > 0;
            _log.Log("launch", $"Launching '{game.Name}' ({game.Id}) via playnite:// URI (playniteWasRunning={playniteWasRunning})");
            _processes.StartUri("playnite://playnite/start/" + game.Id);

            if (!playniteWasRunning)
            {
                await WaitForPlayniteMasterInstanceAndResendAsync(game.Id, ct);
            }
            return new LaunchAttemptResult(0, null, false, 0);
        }

        /// Ids that are not GUIDs but contain a dash are treated as native game ids,
        /// which get no playnite:// fallback.
        private static bool IsNativeGameId(string? id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            if (Guid.TryParse(id, out _)) return false;
            return id.Contains('-');
        }

        private async Task WaitForPlayniteMasterInstanceAndResendAsync(string gameId, CancellationToken ct)
        {
            // Zero means no Playnite process has been seen yet; the first one seen is remembered
            // as the instance to watch for replacement.
            var initialPid = 0;
            var deadline = _clock.UtcNow.AddSeconds(10);
            // Polls every 300 ms for at most 10 seconds, about 33 polls; if the same PID persists
            // to the deadline, the URI is never re-sent.
            while (_clock.UtcNow < deadline && !ct.IsCancellationRequested)
            {
                await _clock.DelayAsync(TimeSpan.FromMilliseconds(300), ct);
                var pn = _processes.GetProcessesByName("Playnite.DesktopApp").FirstOrDefault();
                if (pn is null) continue;
                if (initialPid == 0)
                {
                    initialPid = pn.Pid;
                    continue;
                }
                // For example, PID 100 seen first and PID 200 later with a main window counts as
                // the restart; PID 200 without a window keeps polling.
                if (pn.Pid != initialPid && pn.MainWindowHandle != 0)
                {
                    // A further 1.2 s pause comes after the new window appears and before the URI
                    // is sent again.
                    await _clock.DelayAsync(TimeSpan.FromMilliseconds(1200), ct);
                    _log.Log("launch", $"Playnite restarted into --masterinstance (PID {initialPid} -> {pn.Pid}); re-sending playnite:// URI");
                    _processes.StartUri("playnite://playnite/start/" + gameId);
                    break;
                }
            }
        }
    }
}
