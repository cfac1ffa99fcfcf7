/*
 * Exercises SystemSetupService's first-run setup, status probe, uninstall plan and cleanup against
 * Machine, an in-memory ISystemSetupEnvironment. Machine turns the processes the service runs into
 * state. Netsh add and delete calls change its rule set, the installer registers the service and
 * its exe, and `--creds` writes a state file, so later probes and plans read back what earlier
 * calls did. Each test builds one Machine but a new service for every call, so all state carried
 * between steps lives in the Machine. Assertions check returned step lists, Machine state and the
 * exact recorded command strings.
 */
using System.Text.RegularExpressions;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Services;
using Xunit;

namespace TvGameLauncher.Tests;

/// <summary>
/// First-run setup (--setup-system) and uninstall cleanup (--cleanup-system, the Velopack uninstall
/// hook) through SystemSetupService, over a machine double that keeps the firewall rules, services
/// and files the commands it is given imply.
/// </summary>
public sealed class SystemSetupTests
{
    /// <summary>
    /// Paths are only keys in Machine's dictionaries and never touch disk; Exe is what every rule
    /// must name as its program.
    /// </summary>
    const string AppDir = @"C:\App", DataDir = @"C:\Data", Exe = @"C:\App\TvGameLauncher.exe";
    /// <summary>
    /// Machine puts the exe here when the installer runs, and its `--creds` branch compares against
    /// this exact path, so it must match what the service builds from DefaultApolloInstallDir.
    /// </summary>
    static readonly string ApolloExe = Path.Combine(SystemSetupService.DefaultApolloInstallDir, "sunshine.exe");
    /// <summary>
    /// The marker setup writes when it installs Apollo itself; the cleanup plan relies on it to
    /// treat Apollo as ours.
    /// </summary>
    static readonly string Marker = Path.Combine(DataDir, "apollo", "sidecar.enabled");

    /// <summary>
    /// The password generator always returns "pw", which makes the credentials file content
    /// predictable for the assertion at the creds check below.
    /// </summary>
    static SystemSetupService Service(Machine m) => new(m, new NullLog(), () => "pw");

    [Fact]
    public void Setup_with_rules_missing_adds_the_http_and_discovery_rules_for_the_given_ports()
    {
        var m = new Machine();
        // SkipApollo limits the run to the firewall, which is why Steps holds a single entry.
        var result = Service(m).RunSetup(AppDir, DataDir, Exe, new SystemSetupOptions(SkipApollo: true, HttpPort: 49090, DiscoveryPort: 49098, NetworkProbePort: 49097));

        Assert.True(result.Ok);
        Assert.True(result.FirewallConfigured);
        Assert.Equal(new[] { "pc_console_firewall_configured" }, result.Steps);
        Assert.Contains($"netsh advfirewall firewall add rule name=\"PC Console Server (HTTP 49090)\" dir=in action=allow program=\"{Exe}\" protocol=TCP localport=49090 profile=private", m.Commands);
        // One UDP rule covers both the discovery and the network probe port, listed as
        // 49098,49097.
        Assert.Contains($"netsh advfirewall firewall add rule name=\"PC Console Server (LAN Discovery UDP 49098)\" dir=in action=allow program=\"{Exe}\" protocol=UDP localport=49098,49097 profile=private", m.Commands);
        // The probe finds the rule because Machine stored the name it parsed out of the add
        // command, and that name embeds 49090.
        Assert.True(Service(m).ProbeStatus(AppDir, DataDir, 49090, 49098).IsFirewallConfigured);
        // The rule name carries the port: a probe for the default port does not find it.
        Assert.False(Service(m).ProbeStatus(AppDir, DataDir).IsFirewallConfigured);
    }

    [Fact]
    public async Task Setup_run_over_http_answers_before_the_firewall_callback_switches_a_loopback_server_to_lan()
    {
        var m = new Machine();
        var switched = new TaskCompletionSource();
        ServerTestHost? host = null;
        // host is assigned before any request, so the callback's host! dereference only runs once
        // the server exists.
        host = new ServerTestHost(
            // The probe runs netsh and PowerShell: it takes longer than the callback's deferral.
            probeSystemSetup: () => { Thread.Sleep(1500); return Service(m).ProbeStatus(AppDir, DataDir); },
            runElevatedSystemSetup: (skipApollo, _, _) =>
            {
                // Only skipApollo is forwarded; the tuple's middle value is always false here.
                var result = Service(m).RunSetup(AppDir, DataDir, Exe, new SystemSetupOptions(SkipApollo: skipApollo));
                return Task.FromResult((result.Ok, false, result.Error ?? ""));
            },
            onFirewallConfigured: () => { host!.Server.SwitchToLanMode(); switched.SetResult(); });
        using (host)
        {
            // The response carries the status from the 1.5 s probe, so the firewall callback fires
            // while the request is still being answered; the reply must still arrive with ok set.
            using var response = await host.Http.PostAsync("/api/system-setup/run", new StringContent("{\"skip_apollo\":true}", System.Text.Encoding.UTF8, "application/json"));
            var json = await ServerHostTests.Json(response);
            Assert.True(json.GetProperty("ok").GetBoolean());
            Assert.True(json.GetProperty("status").GetProperty("firewall_configured").GetBoolean());

            // WaitAsync throws if the callback has not run within 10 s, failing the test instead
            // of hanging.
            await switched.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // After the switch to LAN mode, the same client must still reach the server.
            Assert.True((await host.Http.GetAsync("/api/health")).IsSuccessStatusCode);
        }
    }

    [Fact]
    public void Cleanup_uninstalls_apollo_that_setup_installed_but_leaves_an_external_sunshine()
    {
        var ours = new Machine();
        // An installer file in the app dir is what makes setup install Apollo; running it makes
        // Machine register the service and exe.
        ours.Files[Path.Combine(AppDir, "apollo", "Apollo-Setup.exe")] = "";
        var setup = Service(ours).RunSetup(AppDir, DataDir, Exe);
        Assert.True(setup.Ok, setup.Error);
        Assert.True(setup.ApolloInstalled);
        // Order matters: the marker is written right after install, and the service is started
        // only after headless mode and credentials are in place.
        Assert.Equal(new[] { "pc_console_firewall_configured", "apollo_installed", "apollo_marker_written", "apollo_firewall_configured",
            "apollo_headless_mode_configured", "apollo_creds_bootstrapped", "apollo_service_started" }, setup.Steps);
        // The credentials file holds the fixed user name and the generated password.
        Assert.Contains(@"{""username"":""pcconsole"",""password"":""pw""}", ours.Files.Values);

        var plan = Service(ours).PlanUninstallCleanup(AppDir, DataDir);
        // Read with the last test, the second flag tracks our firewall rules and the third tracks
        // the ours-marker; the first is true when either is.
        Assert.Equal(new UninstallCleanupPlan(true, true, true), plan);
        var cleanup = Service(ours).RunCleanup(DataDir, plan.ShouldUninstallApollo);
        // Cleanup deletes every rule, stops and deletes the service, and removes the marker.
        Assert.Equal(new[] { "firewall_rules_removed", "apollo_uninstalled" }, cleanup.Steps);
        Assert.Empty(ours.Rules);
        Assert.False(ours.Services.ContainsKey(SystemSetupService.ApolloServiceName));
        Assert.False(ours.Files.ContainsKey(Marker));

        var external = new Machine();
        // An installed, running SunshineService with no marker makes setup leave streaming alone.
        external.Services["SunshineService"] = true;
        var skipped = Service(external).RunSetup(AppDir, DataDir, Exe);
        Assert.True(skipped.ApolloSkippedDueToSunshine);
        Assert.Equal(new[] { "pc_console_firewall_configured", "apollo_skipped_existing_sunshine" }, skipped.Steps);

        plan = Service(external).PlanUninstallCleanup(AppDir, DataDir);
        // There is no marker, so the plan does not uninstall Apollo, although our rule still needs
        // removing.
        Assert.Equal(new UninstallCleanupPlan(true, true, false), plan);
        Assert.Equal(new[] { "firewall_rules_removed" }, Service(external).RunCleanup(DataDir, plan.ShouldUninstallApollo).Steps);
        // The external service stays installed and running after cleanup.
        Assert.True(external.Services["SunshineService"]);
    }

    [Fact]
    public void Probe_lists_what_admin_setup_still_has_to_do()
    {
        // A public profile adds network_private to the missing items.
        var m = new Machine { Profile = "public" };
        var fresh = Service(m).ProbeStatus(AppDir, DataDir);
        Assert.True(fresh.NeedsAdminSetup);
        // Missing items come in a fixed order: network, firewall, then Apollo.
        Assert.Equal(new[] { "network_private", "firewall", "apollo" }, fresh.MissingItems);
        // With no Apollo service installed there is no streaming backend.
        Assert.Equal("none", fresh.StreamingBackend);

        // Apollo installed and marked as ours, its rules and ours present, but no credentials.
        m.Profile = "private";
        // Installed but stopped is enough for the backend to read as apollo.
        m.Services[SystemSetupService.ApolloServiceName] = false;
        m.Files[Marker] = "enabled";
        // 47999 and 48098 name the rules that ProbeStatus looks for when it is given no ports.
        foreach (var rule in new[] { SystemSetupService.GetHttpFirewallRuleName(47999), SystemSetupService.GetDiscoveryFirewallRuleName(48098),
                     SystemSetupService.ApolloTcpFirewallRuleName, SystemSetupService.ApolloUdpFirewallRuleName })
            m.Rules.Add(rule);
        var noCreds = Service(m).ProbeStatus(AppDir, DataDir);
        Assert.Equal(new[] { "apollo_creds" }, noCreds.MissingItems);
        Assert.Equal("apollo", noCreds.StreamingBackend);

        // One of Apollo's two rules missing counts as the firewall step missing.
        m.Rules.Remove(SystemSetupService.ApolloUdpFirewallRuleName);
        // Writing the credentials file means only the firewall item can remain.
        m.Files[Path.Combine(DataDir, "apollo", SystemSetupService.SidecarCredsFileName)] = "{}";
        var oneRule = Service(m).ProbeStatus(AppDir, DataDir);
        Assert.False(oneRule.IsFirewallConfigured);
        Assert.Equal(new[] { "firewall" }, oneRule.MissingItems);

        m.Rules.Add(SystemSetupService.ApolloUdpFirewallRuleName);
        var done = Service(m).ProbeStatus(AppDir, DataDir);
        Assert.False(done.NeedsAdminSetup);
        Assert.Empty(done.MissingItems);
    }

    [Fact]
    public void Setup_and_cleanup_change_nothing_without_elevation()
    {
        // Without elevation, both entry points must refuse before running anything.
        var m = new Machine { IsElevated = false };
        Assert.Equal("elevation_required", Service(m).RunSetup(AppDir, DataDir, Exe).Error);
        Assert.Equal("elevation_required", Service(m).RunCleanup(DataDir, uninstallApollo: true).Error);
        // No process ran at all, not even a read-only one.
        Assert.Empty(m.Commands);
    }

    [Fact]
    public void Cleanup_plan_counts_any_of_our_rules_and_only_apollo_marked_as_ours()
    {
        var m = new Machine();
        // On an empty machine there is nothing to clean.
        Assert.Equal(new UninstallCleanupPlan(false, false, false), Service(m).PlanUninstallCleanup(AppDir, DataDir));

        // The legacy rule name still counts as one of our rules.
        m.Rules.Add(SystemSetupService.LegacyFirewallRuleName);
        // An installed service without the marker is not ours, so the third flag stays false.
        m.Services[SystemSetupService.ApolloServiceName] = true;
        Assert.Equal(new UninstallCleanupPlan(true, true, false), Service(m).PlanUninstallCleanup(AppDir, DataDir));

        m.Rules.Clear();
        // The marker also counts when it sits under the app dir instead of the data dir.
        m.Files[Path.Combine(AppDir, "apollo", "sidecar.enabled")] = "enabled";
        Assert.Equal(new UninstallCleanupPlan(true, false, true), Service(m).PlanUninstallCleanup(AppDir, DataDir));
    }

    /// <summary>A Windows PC: netsh adds and deletes named rules, sc keeps services, the Apollo
    /// installer registers ApolloService and its exe, and `sunshine.exe --creds` writes its state.</summary>
    sealed class Machine : ISystemSetupEnvironment
    {
        /// <summary>
        /// Defaults to elevated, so only the elevation test has to opt out.
        /// </summary>
        public bool IsElevated { get; set; } = true;
        /// <summary>
        /// The profile may be null, for no active network.
        /// </summary>
        public string? Profile = "private";
        public HashSet<string> Rules { get; } = new();
        public Dictionary<string, bool> Services { get; } = new();
        public Dictionary<string, string> Files { get; } = new();
        public List<string> Commands { get; } = new();

        public string? GetActiveNetworkProfile() => Profile;
        /// <summary>
        /// Always succeeds and switches the profile to private.
        /// </summary>
        public bool TrySetPrivateNetworkProfile(out string? error) { Profile = "private"; error = null; return true; }
        public bool FirewallRuleExists(string rule) => Rules.Contains(rule);
        public bool FileExists(string path) => Files.ContainsKey(path);
        public string? ReadFileText(string path) => Files.GetValueOrDefault(path);
        public void WriteFileText(string path, string text) => Files[path] = text;
        public void DeleteFileIfExists(string path) => Files.Remove(path);
        /// <summary>
        /// Directories are not modelled; files exist as soon as they are written.
        /// </summary>
        public void EnsureDirectory(string path) { }
        public bool IsServiceInstalled(string name) => Services.ContainsKey(name);
        /// <summary>
        /// A missing service reads as not running, because GetValueOrDefault yields false.
        /// </summary>
        public bool IsServiceRunning(string name) => Services.GetValueOrDefault(name);
        public bool TryStartService(string name, out string? error) => SetService(name, true, out error);
        public bool TryStopService(string name, out string? error) => SetService(name, false, out error);
        /// <summary>
        /// &amp;&amp; short-circuits: the entry is removed only when the stop succeeded, that is,
        /// when the service existed.
        /// </summary>
        public bool TryStopAndDeleteService(string name, out string? error) => SetService(name, false, out error) && Services.Remove(name);
        /// <summary>
        /// Both always report that nothing was done.
        /// </summary>
        public bool TryKillProcessByName(string name) => false;
        public bool TryRemoveSudoVdaDriver(out string? error) { error = null; return false; }

        bool SetService(string name, bool running, out string? error)
        {
            // Starting or stopping an unknown service fails with an error and leaves Services
            // unchanged.
            error = Services.ContainsKey(name) ? null : $"service {name} is not installed";
            if (error is null) Services[name] = running;
            return error is null;
        }

        public bool TryRunProcess(string file, string args, string? workDir, int timeoutMs, out int exitCode, out string output)
        {
            // Every call is recorded before it is interpreted, including ones Machine does not
            // model.
            Commands.Add($"{file} {args}");
            exitCode = 0;
            output = "";
            // Takes the first quoted name= value; when there is none, Value is an empty string.
            string name = Regex.Match(args, "name=\"([^\"]*)\"").Groups[1].Value;
            // Firewall calls are recognised by their arguments alone, whatever file runs them.
            if (args.StartsWith("advfirewall firewall add rule")) Rules.Add(name);
            else if (args.StartsWith("advfirewall firewall delete rule")) Rules.Remove(name);
            else if (file.EndsWith("Apollo-Setup.exe"))
            {
                // The installer leaves the service registered and running, and its exe present.
                Services[SystemSetupService.ApolloServiceName] = true;
                Files[ApolloExe] = "";
            }
            else if (file == ApolloExe && args.StartsWith("--creds "))
                Files[Path.Combine(SystemSetupService.DefaultApolloInstallDir, "config", "sunshine_state.json")] = "{\"root\":{\"uniqueid\":\"u1\"}}";
            // Every process reports success with exit code 0 and no output.
            return true;
        }
    }
}
