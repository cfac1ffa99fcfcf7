/*
 * Static helpers for install, update and uninstall steps. They add or remove a per-user Run
 * registry value that starts the app with --daemon, stop other running copies of the executable,
 * and undo system changes made by setup. RunSystemCleanupIfNeeded asks SystemSetupService for a
 * plan and runs it in-process when already elevated. Otherwise it relaunches this executable with
 * --cleanup-system through the runas verb and waits within a fixed time budget. Every method
 * swallows its errors, so callers never see an exception.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;
using TvGameLauncher.Server;

namespace TvGameLauncher.App.Infrastructure;

/// <summary>
/// Manages roaming registry autostart and Windows firewall rule cleanup
/// across update/uninstall cycles.
/// </summary>
internal static class VelopackLifecycle
{
    private const string RunRegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AutostartValueName = "PcConsole";
    /// <summary>
    /// Total time in milliseconds the cleanup path may spend, including the wait for the elevated
    /// child.
    /// </summary>
    private const int CallbackBudgetMs = 25000;

    public static void RegisterAutostart(string? exePathOverride = null)
    {
        try
        {
            var exePath = exePathOverride ?? Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exePath)) return;

            // Creates the Run key if it does not exist yet; the value is overwritten on each call,
            // so repeated registration leaves one entry.
            using var runKey = Registry.CurrentUser.OpenSubKey(RunRegistryKeyPath, writable: true)
                               ?? Registry.CurrentUser.CreateSubKey(RunRegistryKeyPath, writable: true);
            // The path is quoted so that a path with spaces stays a single argument.
            runKey?.SetValue(AutostartValueName, $"\"{exePath}\" --daemon", RegistryValueKind.String);
        }
        catch { /* Non-fatal — autostart is best-effort. */ }
    }

    public static void UnregisterAutostart()
    {
        try
        {
            using var runKey = Registry.CurrentUser.OpenSubKey(RunRegistryKeyPath, writable: true);
            runKey?.DeleteValue(AutostartValueName, throwOnMissingValue: false);
        }
        catch { /* Non-fatal */ }
    }

    public static void StopOtherDaemonInstances()
    {
        try
        {
            var currentPid = Environment.ProcessId;
            // Matches by process name, so any running copy with that name is stopped, not only
            // daemons; the current process is skipped by id.
            foreach (var process in Process.GetProcessesByName("TvGameLauncher"))
            {
                using (process)
                {
                    if (process.Id == currentPid) continue;
                    try
                    {
                        process.Kill(entireProcessTree: false);
                        // Waits at most 3 seconds for each killed process before moving on to the
                        // next.
                        process.WaitForExit(3000);
                    }
                    catch { /* Non-fatal */ }
                }
            }
        }
        catch { /* Non-fatal */ }
    }

    public static void RunSystemCleanupIfNeeded(AppPaths paths)
    {
        var stopwatch = Stopwatch.StartNew();
        RotatingFileLogger? log = null;

        try
        {
            var dataDir = paths.DataDir;
            Directory.CreateDirectory(dataDir);
            // The logger is created before any other step so later steps and both catch blocks can
            // write to it; it stays null only if creating the data directory fails.
            log = new RotatingFileLogger(Path.Combine(dataDir, "launcher.log"));

            var env = new Native.WindowsSystemSetupEnvironment();
            var systemSetup = new SystemSetupService(env, log);

            // Use configured ports (which may be ≠ defaults after allocation)
            var httpPort = ConsoleHttpServer.DefaultPort;
            // Port order: defaults, then config.json values above zero, then the environment
            // variable below. Example: config Port 0 and TV_LAUNCHER_PORT=8080 give 8080; a config
            // read error keeps the defaults.
            var discoveryPort = LanDiscoveryResponder.DefaultDiscoveryPort;
            try
            {
                var cfg = new ConsoleConfigStore(Path.Combine(dataDir, "config.json")).Current;
                if (cfg.Port > 0) httpPort = cfg.Port;
                if (cfg.DiscoveryPort > 0) discoveryPort = cfg.DiscoveryPort;
            }
            catch { /* Keep defaults */ }
            // TV_LAUNCHER_PORT wins over config.json, as in the daemon and --setup-system, so the
            // HTTP rule is looked for under the port it was created with.
            if (int.TryParse(Environment.GetEnvironmentVariable("TV_LAUNCHER_PORT"), out int envPort) && envPort > 0) httpPort = envPort;

            var plan = systemSetup.PlanUninstallCleanup(paths.AppDir, dataDir, httpPort, discoveryPort);

            log.Log("uninstall", $"Cleanup plan: needsElevation={plan.NeedsElevation}, " +
                $"firewall={plan.HasPcConsoleFirewallRules}, apollo={plan.ShouldUninstallApollo}, " +
                $"isElevated={env.IsElevated}");

            // When the plan needs no elevation nothing more is done; the plan has already been
            // logged above.
            if (!plan.NeedsElevation) return;

            if (env.IsElevated)
            {
                var result = systemSetup.RunCleanup(dataDir, plan.ShouldUninstallApollo, httpPort, discoveryPort);
                log.Log("uninstall", $"In-process uninstall cleanup completed " +
                    $"(ok={result.Ok}, steps={string.Join(",", result.Steps)}, err={result.Error})");
                return;
            }

            var exePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exePath)) return;

            // A trailing backslash before the closing quote would escape that quote when the child
            // parses its command line, so it is trimmed first.
            var normalizedDataDir = dataDir.TrimEnd('\\');
            var args = new List<string>
            {
                "--cleanup-system",
                "--data-dir",
                $"\"{normalizedDataDir}\"",
            };
            if (plan.ShouldUninstallApollo) args.Add("--uninstall-apollo");

            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = string.Join(" ", args),
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            log.Log("uninstall", $"Launching elevated uninstall cleanup: '{exePath}' {psi.Arguments}");
            // With shell execute, Start may return null when no new process is created; nothing is
            // then awaited.
            using var elevated = Process.Start(psi);

            if (elevated is null) return;

            var elapsedMs = (int)stopwatch.ElapsedMilliseconds;
            // Waits for whatever is left of the budget, but never less than one second. Example:
            // 3,000 ms already spent gives 22,000 ms; 26,000 ms spent still gives 1,000 ms.
            var remainingBudgetMs = Math.Max(1000, CallbackBudgetMs - elapsedMs);

            // A timeout only logs a warning; the child process is left running.
            if (!elevated.WaitForExit(remainingBudgetMs))
            {
                log.Log("uninstall", $"WARN: Elevated uninstall cleanup exceeded " +
                    $"{CallbackBudgetMs}ms callback budget.");
            }
            else
            {
                log.Log("uninstall", $"Elevated uninstall cleanup exited with code " +
                    $"{elevated.ExitCode} in {stopwatch.ElapsedMilliseconds}ms.");
            }
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // UAC prompt cancelled — this is normal.
            try { log?.Log("uninstall", "Elevated uninstall cleanup cancelled by user at UAC prompt."); }
            catch { /* Never throw from this path */ }
        }
        catch (Exception ex)
        {
            try { log?.Log("uninstall", $"WARN: Uninstall cleanup failed: {ex.Message}"); }
            catch { /* Swallow — cleanup must never crash the hook */ }
        }
    }
}
