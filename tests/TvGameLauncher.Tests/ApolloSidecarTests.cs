/*
 * Drives ApolloSidecarService with an in-memory process probe. Once the sidecar is enabled in a
 * saved config and apollo.exe exists under an apollo folder, EnsureStartedAsync starts that exe
 * and reports "ready" with the UUID the probe returns. It also saves that UUID over the old
 * SunshineHostUuid. Setting the probe's Running flag to false then makes GetStatus report
 * "stopped".
 */
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Services;
using Xunit;

namespace TvGameLauncher.Tests;

/// <summary>The managed Apollo sidecar as Program joins it, over a stand-in for Windows' process probe.</summary>
public sealed class ApolloSidecarTests
{
    /// <summary>
    /// The probe answers the server-info UUID only while Running is true, so the reported UUID
    /// depends on the start having happened.
    /// </summary>
    private sealed class ApolloProcesses(string hostUuid) : IApolloProcessProbe
    {
        public bool Running { get; set; }
        public string? StartedExe { get; private set; }
        public bool IsApolloRunning() => Running;
        public bool TryStartApollo(string exePath, string configPath)
        {
            StartedExe = exePath;
            // The assignment sets Running and returns true in one expression, so every start
            // succeeds.
            return Running = true;
        }
        public string? TryQueryServerInfoUuid(int port) => Running ? hostUuid : null;
    }

    [Fact]
    public async Task Enabled_sidecar_starts_apollo_is_ready_with_its_host_uuid_and_stopped_when_it_is_gone()
    {
        using var dir = new TempDir();
        var exe = Path.Combine(Directory.CreateDirectory(dir.File("apollo")).FullName, "apollo.exe");
        // An empty file is enough: the test only needs the exe path to exist.
        File.WriteAllText(exe, "");
        var store = new ConsoleConfigStore(dir.File("config.json"), []);
        var cfg = store.Current;
        cfg.StreamingSidecar.Enabled = true;
        cfg.SunshineHostUuid = "0F5E2C1A-OLD";
        store.Save(cfg);
        var processes = new ApolloProcesses("8C3B9A4E-7D21-4F60-9B1E-2A5C6D7E8F90");
        var sidecar = new ApolloSidecarService(store, processes, new NullLog(), dir.Path, dir.Path, _ => null, []);

        var status = await sidecar.EnsureStartedAsync();
        Assert.Equal(exe, processes.StartedExe);
        Assert.Equal(("ready", "8C3B9A4E-7D21-4F60-9B1E-2A5C6D7E8F90"), (status.Status, status.HostUuid));
        // A second store reading the same config file shows the new UUID was written to disk.
        Assert.Equal(status.HostUuid, new ConsoleConfigStore(dir.File("config.json"), []).Current.SunshineHostUuid);

        processes.Running = false;
        Assert.Equal("stopped", sidecar.GetStatus().Status);
    }
}
