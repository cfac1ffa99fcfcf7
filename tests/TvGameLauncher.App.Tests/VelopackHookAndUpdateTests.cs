/*
 * Starts the published TvGameLauncher.exe as a child process, giving each run its own temporary
 * data folder and no inherited update URL. The install and uninstall hook tests check that a
 * PcConsole value under the current user's Run key is written with the quoted exe path and
 * --daemon, then removed. The update-check test parses the JSON printed on standard output and
 * expects exit code 1 with a specific error string.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Xunit;

namespace TvGameLauncher.App.Tests;

/// <summary>TvGameLauncher.exe, published beside the tests, run as Velopack's installer and a user run it.</summary>
public sealed class VelopackHookAndUpdateTests
{
    private static readonly string LauncherExe = Path.Combine(AppContext.BaseDirectory, "TvGameLauncher.exe");

    private static (int ExitCode, string Output) RunLauncher(params string[] args)
    {
        var psi = new ProcessStartInfo(LauncherExe, args) { RedirectStandardOutput = true };
        // A fresh data folder per run, passed through the environment, keeps runs from seeing each
        // other's files.
        psi.Environment["TV_LAUNCHER_DATA_DIR"] = Directory.CreateTempSubdirectory("tvgl-app-").FullName;
        // Removing any inherited update URL makes the "feed not configured" case depend only on
        // the arguments given.
        psi.Environment.Remove("TV_LAUNCHER_UPDATE_URL");
        using var process = Process.Start(psi)!;
        // Standard output is read to the end before waiting, so a child that writes a lot cannot
        // block on a full pipe while the test waits for it.
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, output);
    }

    [Fact]
    public void InstallHookStartsTheDaemonAtLoginAndUninstallHookRemovesIt()
    {
        const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        Assert.Equal(0, RunLauncher("--veloapp-install", "1.0.0").ExitCode);
        using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(runKey))
            Assert.Equal($"\"{LauncherExe}\" --daemon", key?.GetValue("PcConsole"));

        Assert.Equal(0, RunLauncher("--veloapp-uninstall", "1.0.0").ExitCode);
        using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(runKey))
            Assert.Null(key?.GetValue("PcConsole"));
    }

    [Fact]
    public void UpdateCheckAnswersWithoutAFeedAndOutsideAVelopackInstall()
    {
        Assert.Equal((1, "update_feed_not_configured"), Error(RunLauncher("--check-update")));
        // Passing a feed gets past the configuration check, so the next failure is that the exe
        // was not installed through Velopack.
        Assert.Equal((1, "not_installed_via_velopack"), Error(RunLauncher("--check-update", "--feed", Path.GetTempPath())));

        static (int, string?) Error((int ExitCode, string Output) run) =>
            (run.ExitCode, System.Text.Json.JsonDocument.Parse(run.Output).RootElement.GetProperty("error").GetString());
    }
}
