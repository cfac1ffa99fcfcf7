/*
 * Inspects and changes this machine's setup for network streaming: inbound firewall rules, the
 * active network profile, and an Apollo service installed alongside the app. Every system query or
 * change goes through the injected ISystemSetupEnvironment, and the class keeps no state between
 * calls. ProbeStatus reads the current state and returns a list of missing actions. RunSetup
 * requires elevation and runs, in order, the network switch, the app firewall rules, and the
 * Apollo install and configuration, stopping at the first failure. PlanUninstallCleanup and
 * RunCleanup decide on and carry out removal of the rules, the service and the marker files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Services
{
    /// <summary>
    /// Each method rereads the system through _env, so repeated calls reflect changes made in
    /// between and the same instance can be reused.
    /// </summary>
    public sealed class SystemSetupService
    {
        /// <summary>
        /// Existing installs are detected and uninstalled only at these fixed paths; the service's
        /// real install location is never queried.
        /// </summary>
        public const string DefaultApolloInstallDir = @"C:\Program Files\Apollo";
        public const string DefaultSunshineInstallDir = @"C:\Program Files\Sunshine";
        /// <summary>
        /// The one service name used for the probe, stop, start and delete calls.
        /// </summary>
        public const string ApolloServiceName = "ApolloService";
        /// <summary>
        /// ProbeStatus looks for this file in three directories, but InstallAndConfigureApollo
        /// writes it only under dataDir\apollo and RunCleanup deletes only that copy.
        /// </summary>
        public const string SidecarCredsFileName = "sidecar_creds.json";
        /// <summary>
        /// Never created here; it is only deleted, during every firewall setup and every cleanup.
        /// </summary>
        public const string LegacyFirewallRuleName = "TvGameLauncher";
        /// <summary>
        /// The TCP and UDP rule names are always deleted, recreated and probed as a pair.
        /// </summary>
        public const string ApolloTcpFirewallRuleName = "PC Console Apollo Sidecar (TCP)";
        public const string ApolloUdpFirewallRuleName = "PC Console Apollo Sidecar (UDP)";

        private readonly ISystemSetupEnvironment _env;
        private readonly ILauncherLogger _log;
        /// <summary>
        /// Supplies the password passed to the credentials bootstrap and stored in the credentials
        /// stamp file.
        /// </summary>
        private readonly Func<string> _passwordGenerator;

        public SystemSetupService(
            ISystemSetupEnvironment env,
            ILauncherLogger log,
            Func<string>? passwordGenerator = null)
        {
            _env = env;
            _log = log;
            // The default yields a fresh GUID as 32 hex digits without hyphens on each call; a
            // fixed generator can be injected for predictable output.
            _passwordGenerator = passwordGenerator ?? (() => Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Rules are matched by exact name, so probes and deletes must use the same port as the one
        /// used at creation; for example, 47999 gives "PC Console Server (HTTP 47999)".
        /// </summary>
        public static string GetHttpFirewallRuleName(int httpPort)
        {
            return $"PC Console Server (HTTP {httpPort})";
        }

        public static string GetDiscoveryFirewallRuleName(int discoveryPort)
        {
            return $"PC Console Server (LAN Discovery UDP {discoveryPort})";
        }

        /// <summary>
        /// Read-only: combines firewall, service and file checks into a status. The port defaults
        /// match the ones RunSetup falls back to.
        /// </summary>
        public SystemSetupStatus ProbeStatus(string appDir, string dataDir, int httpPort = 47999, int discoveryPort = 48098)
        {
            string serverRule = GetHttpFirewallRuleName(httpPort);
            string discoveryRule = GetDiscoveryFirewallRuleName(discoveryPort);

            bool serverRuleExists = _env.FirewallRuleExists(serverRule);
            bool discoveryRuleExists = _env.FirewallRuleExists(discoveryRule);

            // Counts as installed if the service is registered or either executable exists under
            // the default install directory.
            bool apolloServiceInstalled = _env.IsServiceInstalled(ApolloServiceName) ||
                                            _env.FileExists(Path.Combine(DefaultApolloInstallDir, "sunshine.exe")) ||
                                            _env.FileExists(Path.Combine(DefaultApolloInstallDir, "apollo.exe"));
            bool apolloServiceRunning = _env.IsServiceRunning(ApolloServiceName);
            // The marker is accepted from dataDir or appDir, although setup writes it only to
            // dataDir.
            bool apolloSidecarMarkerExists = _env.FileExists(Path.Combine(dataDir, "apollo", "sidecar.enabled")) ||
                                             _env.FileExists(Path.Combine(appDir, "apollo", "sidecar.enabled"));
            // Credentials count as configured if the stamp exists in any of the three locations.
            bool apolloCredsExist = _env.FileExists(Path.Combine(dataDir, "apollo", SidecarCredsFileName)) ||
                                    _env.FileExists(Path.Combine(appDir, "apollo", SidecarCredsFileName)) ||
                                    _env.FileExists(Path.Combine(DefaultApolloInstallDir, "config", SidecarCredsFileName));

            // The external server is recognised under either of two service names or by its
            // executable in the default directory.
            bool sunshineServiceInstalled = _env.IsServiceInstalled("SunshineService") ||
                                              _env.IsServiceInstalled("sunshinesvc") ||
                                              _env.FileExists(Path.Combine(DefaultSunshineInstallDir, "sunshine.exe"));
            bool sunshineServiceRunning = _env.IsServiceRunning("SunshineService") ||
                                          _env.IsServiceRunning("sunshinesvc");

            // The bundled installer is looked up only under appDir\apollo, the same path
            // InstallAndConfigureApollo runs it from.
            bool bundledInstallerExists = _env.FileExists(Path.Combine(appDir, "apollo", "Apollo-Setup.exe"));

            // Treat Apollo TCP+UDP as a unit—if either is missing, treat Apollo as incomplete and rewrite both.
            bool apolloFirewallRulesExist = !apolloServiceInstalled || 
                                             (_env.FirewallRuleExists(ApolloTcpFirewallRuleName) && 
                                              _env.FirewallRuleExists(ApolloUdpFirewallRuleName));

            // The Apollo rules feed this flag, but RunSetup's firewall step writes only the app
            // rules; the Apollo pair is rewritten inside InstallAndConfigureApollo.
            bool needsFirewall = !serverRuleExists || !discoveryRuleExists || !apolloFirewallRulesExist;

            string runtimeMode;
            // Both services running at once is reported as "conflict" before any install checks
            // are made.
            if (apolloServiceRunning && sunshineServiceRunning)
            {
                runtimeMode = "conflict";
            }
            else if (apolloServiceInstalled)
            {
                // Example: Apollo installed but not running, with no marker and Sunshine
                // installed, gives "sunshine"; the same case without Sunshine gives "apollo". A
                // marker or a running service always gives "apollo".
                runtimeMode = (apolloSidecarMarkerExists || apolloServiceRunning || !sunshineServiceInstalled) ? "apollo" : (sunshineServiceInstalled ? "sunshine" : "none");
            }
            else if (sunshineServiceInstalled)
            {
                runtimeMode = "sunshine";
            }
            else
            {
                runtimeMode = "none";
            }

            // A null profile, or any name other than "public" (compared without regard to case),
            // leaves isPublic false.
            string? activeNetwork = _env.GetActiveNetworkProfile();
            bool isPublic = string.Equals(activeNetwork, "public", StringComparison.OrdinalIgnoreCase);

            // Action codes are added in a fixed order: network, firewall, install, credentials.
            var actions = new List<string>();
            if (isPublic) actions.Add("network_private");
            if (needsFirewall) actions.Add("firewall");
            // An install is requested only when neither backend is present, so an existing
            // external server suppresses it.
            if (!apolloServiceInstalled && !sunshineServiceInstalled) actions.Add("apollo");
            // Missing credentials matter only once the sidecar marker exists; an Apollo found
            // without a marker is not flagged.
            if (apolloServiceInstalled && apolloSidecarMarkerExists && !apolloCredsExist) actions.Add("apollo_creds");

            // The first positional argument is true exactly when no firewall rule is missing.
            // NeedsAdminSetup is true whenever at least one action code was collected.
            return new SystemSetupStatus(
                !needsFirewall,
                IsApolloInstalled: apolloServiceInstalled,
                IsApolloRunning: apolloServiceRunning,
                IsApolloSidecarEnabled: apolloSidecarMarkerExists,
                IsApolloCredsConfigured: apolloCredsExist,
                IsExternalSunshineDetected: sunshineServiceInstalled,
                IsExternalSunshineRunning: sunshineServiceRunning,
                HasBundledApolloInstaller: bundledInstallerExists,
                StreamingBackend: runtimeMode,
                NeedsAdminSetup: actions.Count > 0,
                MissingItems: actions.ToArray(),
                IsElevated: _env.IsElevated,
                NetworkProfile: activeNetwork,
                IsPublicNetwork: isPublic
            );
        }

        /// <summary>Runs an idempotent, conservative setup pass (Private LAN, firewall rules, Apollo sidecar setup).</summary>
        public SystemSetupResult RunSetup(
            string appDir,
            string dataDir,
            string exePath,
            SystemSetupOptions? options = null)
        {
            // With no options given, all four booleans are false, so the network profile is left
            // alone while the firewall and Apollo steps both run.
            options ??= new SystemSetupOptions(false, false, false, false, 47999, 48098, 48097);
            // Collects step codes in execution order; failure results also carry them, showing how
            // far the setup got.
            var stepsExecuted = new List<string>();

            // Nothing is changed without elevation; this result has no steps and the error
            // "elevation_required".
            if (!_env.IsElevated)
            {
                return new SystemSetupResult(false, false, false, false, stepsExecuted.ToArray(), "elevation_required", false);
            }

            bool networkSwitched = false;
            if (options.SwitchNetworkToPrivate)
            {
                // A failed profile switch ends setup before any firewall or Apollo work.
                if (!_env.TrySetPrivateNetworkProfile(out string? netError))
                {
                    return new SystemSetupResult(false, false, false, false, stepsExecuted.ToArray(), $"network_private_failed: {netError}", false);
                }
                networkSwitched = true;
                stepsExecuted.Add("network_switched_to_private");
            }

            bool pcFirewallConfigured = false;
            if (!options.SkipFirewall)
            {
                // On failure every result flag is false, even if the network switch already
                // succeeded; Steps still lists that switch.
                if (!ConfigurePcConsoleFirewall(exePath, options, out string? firewallError))
                {
                    return new SystemSetupResult(false, false, false, false, stepsExecuted.ToArray(), firewallError, false);
                }
                pcFirewallConfigured = true;
                stepsExecuted.Add("pc_console_firewall_configured");
            }

            bool apolloConfigured = false;
            bool apolloSkippedExternal = false;
            if (!options.SkipApollo)
            {
                // The probe runs after the firewall step so it sees current state; only its
                // Sunshine and Apollo install flags are used.
                var status = ProbeStatus(appDir, dataDir, options.HttpPort, options.DiscoveryPort);
                // An existing external server skips the install unless it is forced, and setup
                // still returns Ok.
                if (status.IsExternalSunshineDetected && !options.ForceInstallApollo)
                {
                    apolloSkippedExternal = true;
                    stepsExecuted.Add("apollo_skipped_existing_sunshine");
                    _log.Log("setup", "Existing Sunshine installation detected; skipping Apollo sidecar installation to avoid port conflict.");
                }
                else
                {
                    // Passing IsApolloInstalled skips the installer for an existing install. If
                    // this step fails, the result still reports whether the app firewall step
                    // finished.
                    if (!InstallAndConfigureApollo(appDir, dataDir, status.IsApolloInstalled, stepsExecuted, out string? apolloError))
                    {
                        return new SystemSetupResult(false, false, false, pcFirewallConfigured, stepsExecuted.ToArray(), apolloError, false);
                    }
                    apolloConfigured = true;
                }
            }

            return new SystemSetupResult(
                Ok: true,
                ApolloInstalled: apolloConfigured,
                ApolloSkippedDueToSunshine: apolloSkippedExternal,
                FirewallConfigured: pcFirewallConfigured,
                Steps: stepsExecuted.ToArray(),
                Error: null,
                NetworkSwitchedToPrivate: networkSwitched
            );
        }

        /// <summary>
        /// Read-only: any one of the six rule names, or an Apollo install with a marker, means
        /// elevation is needed.
        /// </summary>
        public UninstallCleanupPlan PlanUninstallCleanup(string appDir, string dataDir, int httpPort = 47999, int discoveryPort = 48098)
        {
            bool firewallRulesExist = _env.FirewallRuleExists(GetHttpFirewallRuleName(httpPort)) ||
                                      _env.FirewallRuleExists(GetDiscoveryFirewallRuleName(discoveryPort)) ||
                                      _env.FirewallRuleExists(LegacyFirewallRuleName) ||
                                      _env.FirewallRuleExists("tvgamelauncher.exe") ||
                                      _env.FirewallRuleExists(ApolloTcpFirewallRuleName) ||
                                      _env.FirewallRuleExists(ApolloUdpFirewallRuleName);
            // Only marker files count, so an Apollo installed without this app's marker is never
            // planned for uninstall.
            bool apolloTouched = _env.FileExists(Path.Combine(dataDir, "apollo", "sidecar.enabled")) ||
                                 _env.FileExists(Path.Combine(appDir, "apollo", "sidecar.enabled"));
            // Unlike ProbeStatus, this also accepts Uninstall.exe in the default directory as
            // proof of an install.
            bool apolloInstalled = _env.IsServiceInstalled(ApolloServiceName) ||
                                   _env.FileExists(Path.Combine(DefaultApolloInstallDir, "Uninstall.exe")) ||
                                   _env.FileExists(Path.Combine(DefaultApolloInstallDir, "sunshine.exe")) ||
                                   _env.FileExists(Path.Combine(DefaultApolloInstallDir, "apollo.exe"));
            bool bundledCleanup = apolloTouched && apolloInstalled;

            return new UninstallCleanupPlan(
                NeedsElevation: firewallRulesExist || bundledCleanup,
                HasPcConsoleFirewallRules: firewallRulesExist,
                ShouldUninstallApollo: bundledCleanup);
        }

        /// <summary>
        /// Removes the firewall rules and, when asked, the Apollo service, its processes, the
        /// driver and the marker files. Only files under dataDir are deleted.
        /// </summary>
        public SystemSetupResult RunCleanup(
            string dataDir,
            bool uninstallApollo = false,
            int httpPort = 47999,
            int discoveryPort = 48098)
        {
            var stepsExecuted = new List<string>();

            if (!_env.IsElevated)
            {
                return new SystemSetupResult(false, false, false, false, stepsExecuted.ToArray(), "elevation_required", false);
            }

            // All six names are deleted whether or not they exist, and netsh results are ignored,
            // so the step is always recorded.
            DeleteFirewallRule(LegacyFirewallRuleName);
            DeleteFirewallRule("tvgamelauncher.exe");
            DeleteFirewallRule(GetHttpFirewallRuleName(httpPort));
            DeleteFirewallRule(GetDiscoveryFirewallRuleName(discoveryPort));
            DeleteFirewallRule(ApolloTcpFirewallRuleName);
            DeleteFirewallRule(ApolloUdpFirewallRuleName);
            stepsExecuted.Add("firewall_rules_removed");

            if (uninstallApollo)
            {
                // The service is stopped and deleted and both process names are killed before the
                // uninstaller runs; all of these results are ignored.
                _env.TryStopAndDeleteService(ApolloServiceName, out _);
                _env.TryKillProcessByName("sunshine");
                _env.TryKillProcessByName("apollo");

                string uninstaller = Path.Combine(DefaultApolloInstallDir, "Uninstall.exe");
                if (_env.FileExists(uninstaller))
                {
                    // Runs silently with a 20 second limit and the install directory as working
                    // directory.
                    bool ran = _env.TryRunProcess(uninstaller, "/S _?=C:\\Program Files\\Apollo", DefaultApolloInstallDir, 20000, out int exitCode, out string uninstallOutput);
                    // Uninstall.exe is deleted only after a clean exit; otherwise a warning is
                    // logged and cleanup continues.
                    if (ran && exitCode == 0)
                    {
                        _env.DeleteFileIfExists(uninstaller);
                    }
                    else
                    {
                        _log.Log("setup", $"WARN: Apollo Uninstall.exe did not complete cleanly (ran={ran}, exit={exitCode}): {uninstallOutput}");
                    }
                }
                // Repeated after the uninstaller so the service is removed whatever the
                // uninstaller did.
                _env.TryStopAndDeleteService(ApolloServiceName, out _);

                // A failure with an empty message is ignored without a log entry.
                if (_env.TryRemoveSudoVdaDriver(out string? driverError))
                {
                    stepsExecuted.Add("sudovda_driver_removed");
                }
                else if (!string.IsNullOrWhiteSpace(driverError))
                {
                    _log.Log("setup", $"WARN: SudoVDA driver removal reported: {driverError}");
                }

                // Removing the marker and stamp means later probes no longer treat this machine as
                // set up for the sidecar.
                _env.DeleteFileIfExists(Path.Combine(dataDir, "apollo", "sidecar.enabled"));
                _env.DeleteFileIfExists(Path.Combine(dataDir, "apollo", SidecarCredsFileName));
                // Recorded whether or not the uninstaller ran or succeeded.
                stepsExecuted.Add("apollo_uninstalled");
            }

            // Once elevated, cleanup always reports Ok, since none of its steps can fail the
            // result.
            return new SystemSetupResult(true, false, false, false, stepsExecuted.ToArray(), null, false);
        }

        /// <summary>
        /// Deletes and then re-adds both rules so repeated runs leave a single copy of each. Fails
        /// on the first rule that cannot be added.
        /// </summary>
        private bool ConfigurePcConsoleFirewall(string exePath, SystemSetupOptions options, out string? error)
        {
            string serverRule = GetHttpFirewallRuleName(options.HttpPort);
            string discoveryRule = GetDiscoveryFirewallRuleName(options.DiscoveryPort);

            // Legacy cleanup
            DeleteFirewallRule(LegacyFirewallRuleName);
            DeleteFirewallRule("tvgamelauncher.exe");

            // Cleanup old app-scoped duplicates
            _env.TryRunProcess("netsh", $"advfirewall firewall delete rule name=all program=\"{exePath}\"", null, 10000, out _, out _);

            // Cleanup standard-name scoped duplicates
            DeleteFirewallRule(serverRule);
            DeleteFirewallRule(discoveryRule);

            // Rule 1: HTTP API/UI
            string httpRuleArgs = $"advfirewall firewall add rule name=\"{serverRule}\" dir=in action=allow program=\"{exePath}\" protocol=TCP localport={options.HttpPort} profile=private";
            // A process that could not run and a non-zero exit code both fail the step, and the
            // netsh output text goes into the error.
            if (!_env.TryRunProcess("netsh", httpRuleArgs, null, 15000, out int exitCode, out string err) || exitCode != 0)
            {
                error = $"firewall_http_failed: {err}";
                return false;
            }

            // Rule 2: Discovery UDP
            string discoveryRuleArgs = $"advfirewall firewall add rule name=\"{discoveryRule}\" dir=in action=allow program=\"{exePath}\" protocol=UDP localport={options.DiscoveryPort},{options.NetworkProbePort} profile=private";
            if (!_env.TryRunProcess("netsh", discoveryRuleArgs, null, 15000, out exitCode, out err) || exitCode != 0)
            {
                error = $"firewall_udp_failed: {err}";
                return false;
            }

            // Success is signalled by the return value; the error is an empty string here.
            error = "";
            return true;
        }

        /// <summary>
        /// Runs in order: install, marker, firewall pair, stop, headless config, sanitise,
        /// credentials bootstrap, sanitise again, start. A failure returns false and leaves the
        /// earlier steps' effects in place.
        /// </summary>
        private bool InstallAndConfigureApollo(string appDir, string dataDir, bool alreadyInstalled, List<string> steps, out string? error)
        {
            string installer = Path.Combine(appDir, "apollo", "Apollo-Setup.exe");

            // The install flag comes from ProbeStatus, so a registered service or an existing
            // executable skips the installer.
            if (!alreadyInstalled)
            {
                if (!_env.FileExists(installer))
                {
                    error = $"apollo_installer_not_found: {installer}";
                    return false;
                }

                _log.Log("setup", $"Installing bundled Apollo sidecar silently from '{installer}'...");
                // Silent install with a three-minute limit, run from the installer's own folder.
                if (!_env.TryRunProcess(installer, "/S", Path.GetDirectoryName(installer), 180000, out int exitCode, out string output) || exitCode != 0)
                {
                    error = $"apollo_install_failed (exit {exitCode}): {output}";
                    return false;
                }
                steps.Add("apollo_installed");
            }
            else
            {
                steps.Add("apollo_already_installed");
            }

            // Write sidecar marker
            string apolloRoot = Path.Combine(dataDir, "apollo");
            // The marker is written even for an existing install; ProbeStatus uses it to choose
            // "apollo" and to check for credentials.
            _env.EnsureDirectory(apolloRoot);
            _env.WriteFileText(Path.Combine(apolloRoot, "sidecar.enabled"), "enabled");
            steps.Add("apollo_marker_written");

            // Configure firewall ports for Apollo/Sunshine streaming (TCP + UDP)
            DeleteFirewallRule(ApolloTcpFirewallRuleName);
            DeleteFirewallRule(ApolloUdpFirewallRuleName);
            
            if (!_env.TryRunProcess("netsh", $"advfirewall firewall add rule name=\"{ApolloTcpFirewallRuleName}\" dir=in action=allow protocol=TCP localport=47984,47989,48010 profile=private", null, 15000, out int tcpCode, out string tcpErr)
                || tcpCode != 0)
            {
                error = $"firewall_apollo_tcp_failed: {tcpErr}";
                return false;
            }

            if (!_env.TryRunProcess("netsh", $"advfirewall firewall add rule name=\"{ApolloUdpFirewallRuleName}\" dir=in action=allow protocol=UDP localport=47998-48010 profile=private", null, 15000, out int udpCode, out string udpErr)
                || udpCode != 0)
            {
                error = $"firewall_apollo_udp_failed: {udpErr}";
                return false;
            }
            steps.Add("apollo_firewall_configured");

            // Credential seeding & configuration
            string apolloBin = Path.Combine(DefaultApolloInstallDir, "sunshine.exe");
            string apolloConfigDir = Path.Combine(DefaultApolloInstallDir, "config");
            string apolloConfFile = Path.Combine(apolloConfigDir, "sunshine.conf");
            string apolloStateFile = Path.Combine(apolloConfigDir, "sunshine_state.json");
            // The stamp lives in dataDir\apollo, one of the locations ProbeStatus checks.
            string apolloCredsStamp = Path.Combine(apolloRoot, SidecarCredsFileName);

            // Stop Apollo processes before reading/writing sunshine_state.json to release
            // file handles Apollo holds — otherwise credential-bootstrap reads can observe
            // a zero-length or locked file and incorrectly treat Apollo as un-initialized.
            _env.TryStopService(ApolloServiceName, out _);
            // The service is started again only at the end of this method, by TryStartService.
            _env.TryKillProcessByName("sunshine");

            // Runs on every pass, before any state-file work.
            EnsureApolloHeadlessMode(apolloConfigDir, apolloConfFile, steps);

            // Normalize any legacy string booleans in the state file before touching it.
            SanitizeApolloStateBooleans(apolloStateFile);

            // Example: if both the state file and the stamp exist, the bootstrap is skipped and no
            // new password is made. Deleting the stamp forces a new bootstrap.
            if (_env.FileExists(apolloBin) && (!_env.FileExists(apolloStateFile) || !_env.FileExists(apolloCredsStamp)))
            {
                string? preservedStateJson = null;

                // Preserve pre-existing Apollo paired clients, UUID, and unique ID before handoff.
                if (_env.FileExists(apolloStateFile))
                {
                    string currentStateRaw = _env.ReadFileText(apolloStateFile);
                    // Only a state with paired devices or a unique id is kept; an empty or
                    // unusable file is deleted instead.
                    if (HasPreservableApolloState(currentStateRaw))
                    {
                        preservedStateJson = currentStateRaw;
                        _log.Log("setup", "Preserving pre-existing Apollo sunshine_state.json (paired clients/UUID) during credentials bootstrap.");
                    }
                    else
                    {
                        // State is zero-length or contains no preservable root — remove it so
                        // the bootstrap CLI can initialize a fresh state file.
                        _env.DeleteFileIfExists(apolloStateFile);
                    }
                }

                // A new password is generated for each bootstrap, so any earlier stamp is
                // replaced.
                string pass = _passwordGenerator();
                // The fixed username and the password are passed as command-line arguments.
                if (!_env.TryRunProcess(apolloBin, $"--creds pcconsole {pass}", DefaultApolloInstallDir, 30000, out int credsExit, out string credsStdOut)
                    || credsExit != 0)
                {
                    _log.Log("setup", $"ERROR: Apollo --creds bootstrap failed (exit {credsExit}): {credsStdOut}");
                    error = $"apollo_creds_failed (exit {credsExit}): {credsStdOut}";
                    return false;
                }

                // Restoring after the bootstrap fills named_devices or uniqueid back in if the
                // bootstrap left them empty.
                if (preservedStateJson != null)
                {
                    RestorePreservedApolloRoot(apolloStateFile, preservedStateJson);
                }

                // The stamp is written only after a successful bootstrap, so a failed run leaves
                // it missing and the next setup retries.
                string credsJson = JsonSerializer.Serialize(new
                {
                    username = "pcconsole",
                    password = pass
                });
                _env.WriteFileText(apolloCredsStamp, credsJson);
                steps.Add("apollo_creds_bootstrapped");
            }

            // Normalize legacy booleans again (in case --creds just wrote them) before
            // the service starts and reads the state file.
            SanitizeApolloStateBooleans(apolloStateFile);

            // A failed start fails the whole step, after the marker, rules and config have already
            // been written.
            if (!_env.TryStartService(ApolloServiceName, out string? svcError))
            {
                _log.Log("setup", $"ERROR: Failed to start ApolloService: {svcError}");
                error = $"apollo_service_start_failed: {svcError}";
                return false;
            }
            steps.Add("apollo_service_started");

            error = "";
            return true;
        }

        /// <summary>
        /// Rewrites the whole config file with every blank line removed, and sets every
        /// headless_mode key line to enabled, appending one if none exists.
        /// </summary>
        private void EnsureApolloHeadlessMode(string apolloConfigDir, string apolloConfFile, List<string> steps)
        {
            _env.EnsureDirectory(apolloConfigDir);
            // A null read counts as an empty file. Splitting on "\r\n" before "\n" keeps stray
            // carriage returns out of the lines.
            var lines = (_env.ReadFileText(apolloConfFile) ?? "")
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .ToList();

            bool changed = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string trimmed = lines[i].TrimStart();
                // The text before '=' must equal the key exactly: "headless_mode=disabled"
                // matches, but "headless_mode_x = 1" and "#headless_mode = ..." do not.
                if (trimmed.StartsWith("headless_mode", StringComparison.OrdinalIgnoreCase) &&
                    trimmed.IndexOf('=') > 0 &&
                    trimmed[..trimmed.IndexOf('=')].Trim().Equals("headless_mode", StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = "headless_mode = enabled";
                    changed = true;
                }
            }

            if (!changed)
            {
                lines.Add("headless_mode = enabled");
            }

            // The file is always rewritten with the platform newline and a trailing newline, even
            // when the line already said enabled.
            _env.WriteFileText(apolloConfFile, string.Join(Environment.NewLine, lines) + Environment.NewLine);
            steps.Add("apollo_headless_mode_configured");
        }

        /// <summary>
        /// True only for a JSON object whose "root" object has a non-empty named_devices array or a
        /// non-blank string uniqueid. Example: {"root":{"named_devices":[]}} gives false.
        /// </summary>
        private static bool HasPreservableApolloState(string? rawJson)
        {
            if (string.IsNullOrWhiteSpace(rawJson))
            {
                return false;
            }

            try
            {
                using JsonDocument document = JsonDocument.Parse(rawJson);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }

                if (!document.RootElement.TryGetProperty("root", out JsonElement rootElement) ||
                    rootElement.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }

                if (rootElement.TryGetProperty("named_devices", out JsonElement devicesElement) &&
                    devicesElement.ValueKind == JsonValueKind.Array &&
                    devicesElement.GetArrayLength() > 0)
                {
                    return true;
                }

                return rootElement.TryGetProperty("uniqueid", out JsonElement uniqueIdElement) &&
                       uniqueIdElement.ValueKind == JsonValueKind.String &&
                       !string.IsNullOrWhiteSpace(uniqueIdElement.GetString());
            }
            catch (JsonException)
            {
                // Unparsable JSON counts as nothing to preserve, so the caller deletes the file.
                return false;
            }
        }

        /// <summary>
        /// Fills only empty fields: current values that are not empty are never overwritten by the
        /// preserved copy.
        /// </summary>
        private void RestorePreservedApolloRoot(string stateFile, string preservedStateJson)
        {
            try
            {
                var preservedNode = JsonNode.Parse(preservedStateJson) as JsonObject;
                if (preservedNode?["root"] is not JsonObject preservedRoot)
                {
                    return;
                }

                string currentStateRaw = _env.ReadFileText(stateFile);
                // A blank, missing or non-object current file becomes a new object with an empty
                // root.
                JsonObject? currentNode = !string.IsNullOrWhiteSpace(currentStateRaw)
                    ? JsonNode.Parse(currentStateRaw) as JsonObject
                    : null;

                currentNode ??= new JsonObject();
                if (currentNode["root"] is not JsonObject currentRoot)
                {
                    currentRoot = new JsonObject();
                    currentNode["root"] = currentRoot;
                }

                bool changed = false;

                if (preservedRoot["named_devices"] is JsonArray preservedNamedDevices &&
                    preservedNamedDevices.Count > 0 &&
                    (currentRoot["named_devices"] is not JsonArray currentNamedDevices ||
                     currentNamedDevices.Count == 0))
                {
                    // DeepClone is needed because a JsonNode can belong to only one parent.
                    currentRoot["named_devices"] = preservedNamedDevices.DeepClone();
                    changed = true;
                }

                // The preserved id is copied only when the current one is missing or blank.
                if (preservedRoot["uniqueid"] is JsonValue preservedUuid &&
                    !string.IsNullOrWhiteSpace(preservedUuid.ToString()) &&
                    (currentRoot["uniqueid"] is null || string.IsNullOrWhiteSpace(currentRoot["uniqueid"]?.ToString())))
                {
                    currentRoot["uniqueid"] = preservedUuid.DeepClone();
                    changed = true;
                }

                if (changed)
                {
                    // The file is rewritten, indented, only when something was actually merged.
                    _env.WriteFileText(stateFile, currentNode.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                }
            }
            catch (Exception ex)
            {
                // Any parse or I/O error is logged as a warning and does not fail the setup.
                _log.Log("setup", $"WARN: Failed to merge preserved Apollo root state: {ex.Message}");
            }
        }

        /// <summary>
        /// Converts string booleans in three device fields to JSON booleans; for example
        /// {"allow_client_commands":"True"} becomes true. Other strings, such as "yes", are left
        /// unchanged.
        /// </summary>
        private void SanitizeApolloStateBooleans(string stateFile)
        {
            if (!_env.FileExists(stateFile)) return;

            string raw = _env.ReadFileText(stateFile);
            if (string.IsNullOrWhiteSpace(raw)) return;

            bool changed = false;
            try
            {
                var node = JsonNode.Parse(raw) as JsonObject;
                // Without a root object holding a named_devices array, nothing is changed.
                if (node?["root"] is not JsonObject root || root["named_devices"] is not JsonArray devices)
                {
                    return;
                }

                string[] fieldsToSanitize = new[]
                {
                    "allow_client_commands",
                    "always_use_virtual_display",
                    "enable_legacy_ordering"
                };

                foreach (var deviceNode in devices)
                {
                    // Array entries that are not objects are skipped.
                    if (deviceNode is not JsonObject device) continue;
                    foreach (var field in fieldsToSanitize)
                    {
                        // TryGetValue<string> succeeds only for string values, so fields that are
                        // already JSON booleans are left untouched.
                        if (device[field] is JsonValue val && val.TryGetValue<string>(out string? s) && bool.TryParse(s, out bool b))
                        {
                            device[field] = b;
                            changed = true;
                        }
                    }
                }

                if (changed)
                {
                    // The file is written, indented, only when at least one field was converted.
                    _env.WriteFileText(stateFile, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                    _log.Log("setup", $"Normalized legacy string booleans in Apollo sunshine_state.json.");
                }
            }
            catch (Exception ex)
            {
                _log.Log("setup", $"WARN: Failed to sanitize Apollo state booleans: {ex.Message}");
            }
        }

        /// <summary>
        /// The result is ignored, so deleting a rule that does not exist is not an error.
        /// </summary>
        private void DeleteFirewallRule(string ruleName)
        {
            _env.TryRunProcess("netsh", $"advfirewall firewall delete rule name=\"{ruleName}\"", null, 10000, out _, out _);
        }
    }
}
