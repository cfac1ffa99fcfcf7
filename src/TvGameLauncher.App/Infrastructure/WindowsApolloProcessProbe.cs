/*
 * Checks for, starts and queries a local host process known by the names in ProcessNames and
 * ServiceNames. TryStartApollo first tries each service through sc.exe and confirms with
 * IsApolloRunning, then falls back to launching the given executable directly.
 * TryQueryServerInfoUuid reads the uniqueid value from the host's local HTTP serverinfo response.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.App.Infrastructure;

public sealed class WindowsApolloProcessProbe : IApolloProcessProbe
{
    private static readonly string[] ProcessNames = ["apollo", "sunshine"];
    private static readonly string[] ServiceNames = ["ApolloService", "SunshineService"];
    /// <summary>
    /// Captures the first uniqueid element's text without its surrounding whitespace, matching tag
    /// names in any case.
    /// </summary>
    private static readonly Regex UniqueIdRegex = new(@"<uniqueid>\s*([^<\s]+)\s*</uniqueid>",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// One client is shared by all instances, with a 2 second timeout so a silent endpoint blocks
    /// only briefly.
    /// </summary>
    private static readonly HttpClient LocalHttp = new() { Timeout = TimeSpan.FromSeconds(2) };
    private readonly ILauncherLogger _log;

    public WindowsApolloProcessProbe(ILauncherLogger log)
    {
        _log = log;
    }

    public bool IsApolloRunning()
    {
        foreach (var name in ProcessNames)
        {
            try
            {
                var processes = Process.GetProcessesByName(name);
                var running = processes.Length > 0;
                // Each returned Process holds a handle, so all are disposed before the result is
                // used.
                foreach (var process in processes) process.Dispose();
                if (running) return true;
            }
            catch { /* Non-fatal */ }
        }
        return false;
    }

    public bool TryStartApollo(string exePath, string configPath)
    {
        // Prefer starting the Windows service.
        foreach (var serviceName in ServiceNames)
        {
            try
            {
                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "sc.exe",
                        Arguments = $"start {serviceName}",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    },
                };

                if (process.Start())
                {
                    // Waits up to 3 seconds for sc.exe, then checks for a running process; if none
                    // is found, the next service name is tried.
                    process.WaitForExit(3000);
                    if (IsApolloRunning()) return true;
                }
            }
            catch { /* sc.exe or service may not exist */ }
        }

        // Fallback: launch process directly.
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = string.IsNullOrWhiteSpace(configPath) ? "" : $"\"{configPath}\"",
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? "",
                UseShellExecute = false,
                CreateNoWindow = true,
            });

            // True means only that a process was started, not that it kept running.
            return process is not null;
        }
        catch (Exception ex)
        {
            _log.Log("apollo", $"WARN: Failed to launch '{exePath}': {ex.Message}");
            return false;
        }
    }

    /// <summary>Reads <c>uniqueid</c> from the host HTTP serverinfo endpoint.</summary>
    public string? TryQueryServerInfoUuid(int port)
    {
        // A port of zero or below falls back to this fixed port.
        if (port <= 0) port = 47989;

        try
        {
            var url = $"http://127.0.0.1:{port}/serverinfo";
            // Blocks the calling thread for up to the 2 second timeout; timeouts, connection
            // errors and non-success status codes all end in the catch and a null result.
            var xml = LocalHttp.GetStringAsync(url).GetAwaiter().GetResult();
            var match = UniqueIdRegex.Match(xml);
            if (match.Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value))
            {
                // Example: "<uniqueid> abc </uniqueid>" yields "abc".
                return match.Groups[1].Value.Trim();
            }
        }
        catch { /* Endpoint may be unreachable */ }

        return null;
    }
}
