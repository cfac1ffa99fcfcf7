/*
 * Acts as the single entry point of the launcher executable and picks one of several modes from
 * the command line. Velopack lifecycle hooks run first. The one-shot admin commands (system setup,
 * cleanup and update) then run and exit, printing JSON on stdout, and a display switch runs in
 * this process. Any other parsed command is forwarded over a named pipe to a daemon, which is
 * spawned if none answers. Daemon mode holds a named mutex, wires the platform services,
 * decorators and session coordinator together, starts its servers and runs a hidden WinForms
 * message loop. When that loop ends, any active session is stopped, with an emergency rescue as
 * fallback.
 */
using System.ComponentModel;
using System.Diagnostics;
using Velopack;
using TvGameLauncher.App.Infrastructure;
using TvGameLauncher.App.Infrastructure.Artwork;
using TvGameLauncher.App.Ipc;
using TvGameLauncher.App.Native;
using TvGameLauncher.App.UI;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Library;
using TvGameLauncher.Core.Library.Artwork;
using TvGameLauncher.Core.Library.Scanners;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;
using TvGameLauncher.Server;

namespace TvGameLauncher.App;

/// <summary>
/// The daemon, setup, cleanup and update modes each open a RotatingFileLogger on launcher.log
/// inside the data directory they resolve. The CLI client and display-switch paths write only to
/// the console.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Derives the Home Assistant config directory from the HA games directory path.
    /// e.g. "C:\HA\config\www\games" → "C:\HA\config"
    /// Returns empty string if the path doesn't end with "\www\games".
    /// </summary>
    private static string DeriveHaConfigDir(string haGamesDir)
    {
        if (string.IsNullOrWhiteSpace(haGamesDir)) return "";
        // Trailing separators are trimmed first, so "C:\HA\config\www\games\" still matches and
        // yields "C:\HA\config". The suffix test uses backslashes only, so
        // "C:/HA/config/www/games" returns empty.
        string normalized = haGamesDir.TrimEnd('\\', '/');
        if (normalized.EndsWith(@"\www\games", StringComparison.OrdinalIgnoreCase))
            return normalized[..^(@"\www\games".Length)];
        return "";
    }

    /// <summary>
    /// The daemon's WinForms controls and message loop need a single-threaded apartment on the
    /// thread that runs Main.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Paths are resolved before the Velopack builder so that the uninstall hook can capture
        // them for system cleanup.
        AppPaths paths = ResolveAppPaths();
        bool isFirstRun = false;

        // Run invokes whichever lifecycle callback applies to this start. isFirstRun is assigned
        // from inside that call, so it holds its final value only after Run returns.
        VelopackApp.Build()
            .OnAfterInstallFastCallback(v =>
            {
                // After an install, other daemon instances are stopped before autostart is
                // registered. The before-update hook below stops them too, so running daemons are
                // gone while files are replaced.
                VelopackLifecycle.StopOtherDaemonInstances();
                VelopackLifecycle.RegisterAutostart();
            })
            .OnAfterUpdateFastCallback(v =>
            {
                VelopackLifecycle.RegisterAutostart();
            })
            .OnBeforeUpdateFastCallback(v =>
            {
                VelopackLifecycle.StopOtherDaemonInstances();
            })
            .OnBeforeUninstallFastCallback(v =>
            {
                // Uninstall order: autostart is removed first, then running daemons are stopped,
                // then system cleanup runs against the paths resolved above.
                VelopackLifecycle.UnregisterAutostart();
                VelopackLifecycle.StopOtherDaemonInstances();
                VelopackLifecycle.RunSystemCleanupIfNeeded(paths);
            })
            .OnFirstRun(v =>
            {
                isFirstRun = true;
            })
            .Run();

        // Admin commands are tested in a fixed order. If several flags are present, --setup-system
        // wins over --cleanup-system, which wins over the update flags. Each of them returns
        // without starting a daemon.
        if (args.Any(a => a.Equals("--setup-system", StringComparison.OrdinalIgnoreCase)))
        {
            return RunSystemSetup(paths, args);
        }
        if (args.Any(a => a.Equals("--cleanup-system", StringComparison.OrdinalIgnoreCase)))
        {
            return RunSystemCleanup(paths, args);
        }
        if (args.Any(a => a.Equals("--check-update", StringComparison.OrdinalIgnoreCase)
                      || a.Equals("--apply-update", StringComparison.OrdinalIgnoreCase)))
        {
            return RunUpdateCommand(paths, args);
        }

        // A flag counts anywhere in the argument list. A bare start with no arguments is also
        // treated as a daemon start.
        bool daemonFlag = args.Any(a => a.Equals("--daemon", StringComparison.OrdinalIgnoreCase));
        if (daemonFlag || args.Length == 0)
        {
            // Only pop open the web UI when the launcher is started without arguments
            // (e.g. by double-clicking its icon); `--daemon` starts stay silent.
            bool openUi = !daemonFlag && (isFirstRun || args.Length == 0);
            // Manual launch (double-click tile icon with no args) → ensure the web
            // UI pops up whether this process is the first daemon or a second
            // instance that finds the daemon already running.
            bool manualTileLaunch = args.Length == 0;
            return RunDaemon(paths, openUiOnStart: openUi, openUiIfAlreadyRunning: manualTileLaunch);
        }

        // --no-spawn is stripped before parsing and forwarding, so neither the parser nor the
        // daemon ever sees it. Its only effect is to stop RunCliClientAsync from launching a
        // daemon.
        bool noSpawn = args.Any(a => a.Equals("--no-spawn", StringComparison.OrdinalIgnoreCase));
        string[] cleanArgs = noSpawn ? args.Where(a => !a.Equals("--no-spawn", StringComparison.OrdinalIgnoreCase)).ToArray() : args;
        LauncherCommand parsed = CommandParser.Parse(cleanArgs);

        if (parsed.Kind == CommandKind.SwitchDisplay)
        {
            // Display switching runs here without the daemon. It passes null where the daemon
            // passes the primary_display.state path.
            var displaySystem = new CcdDisplaySystem(null);
            string res = displaySystem.SwitchPrimary(parsed.DisplayToVdd, (uint)parsed.DisplayWidth, (uint)parsed.DisplayHeight, parsed.DryRun);
            Console.WriteLine(res);
            // The result text is printed and mapped to an exit code: 1 when it starts with ERR_ or
            // NOT_FOUND (case-insensitive), and 0 otherwise.
            return res.StartsWith("ERR_", StringComparison.OrdinalIgnoreCase) || res.StartsWith("NOT_FOUND", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }

        // A command the parser cannot classify exits with 1 and never contacts the daemon.
        if (parsed.Kind == CommandKind.Unknown)
        {
            return 1;
        }

        // The cleaned raw arguments are sent rather than the parsed command, and the daemon parses
        // them again with the same CommandParser.
        return RunCliClientAsync(cleanArgs, noSpawn).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Returns 0 both when another daemon already owns the mutex and after a normal shutdown. An
    /// exception thrown during startup wiring is not caught here and propagates out of Main.
    /// </summary>
    private static int RunDaemon(AppPaths paths, bool openUiOnStart = false, bool openUiIfAlreadyRunning = false)
    {
        // The named mutex stays owned for the whole method through the using declaration, so a
        // daemon started while this one runs sees createdNew as false.
        using var mutex = new Mutex(true, PipeIpcConstants.DaemonMutexName, out bool createdNew);
        if (!createdNew)
        {
            // A second instance works out the port itself from the environment variable or the
            // config file, not from the running daemon, and only opens the browser for a
            // no-argument launch.
            if (openUiIfAlreadyRunning)
            {
                int existingPort = ResolveHttpPort(paths);
                TryOpenWebUi(existingPort);
            }
            return 0;
        }

        // This must run before any control is created, and HiddenMessageHost below creates one.
        ApplicationConfiguration.Initialize();
        // Unhandled UI-thread exceptions are caught and routed to ThreadException
        // (logged below) instead of tearing down the whole process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        string appDir = paths.AppDir;
        string dataDir = paths.DataDir;
        Directory.CreateDirectory(dataDir);

        var logger = new RotatingFileLogger(Path.Combine(dataDir, "launcher.log"));
        // UI-thread exceptions are only logged, so the message loop keeps running after them.
        Application.ThreadException += (_, e) => logger.Log("fatal-ui", $"Unhandled UI thread exception (continuing): {e.Exception}");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            logger.Log("fatal-task", $"Unobserved task exception: {e.Exception}");
            // Marking the exception observed keeps an unobserved task fault from escalating once
            // it has been logged.
            e.SetObserved();
        };
        logger.Log("daemon", $"Starting TvGameLauncher daemon (PID={Environment.ProcessId}, appDir='{appDir}', dataDir='{dataDir}', portable={paths.IsPortableMode})");

        // Hidden control for UI thread invocation (BeginInvoke from background threads).
        // The control owns no visible window.
        using var host = new HiddenMessageHost();
        _ = host.Handle; // Force handle creation so BeginInvoke is usable from the start.

        var clock = new SystemClock();
        var configStore = new ConsoleConfigStore(Path.Combine(dataDir, "config.json"));
        // cfg is a snapshot read once at startup. Ports, the HA directory and the webhook URL
        // below come from it, while lambdas that call configStore.Current see later changes.
        ConsoleConfig cfg = configStore.Current;

        // Home Assistant integration: when enabled, the HA games directory holds the game assets
        // and a moonlight_settings.json that is read while the local settings file is missing.
        string haGamesDir = (cfg.Integrations?.HomeAssistant?.Enabled == true && !string.IsNullOrWhiteSpace(cfg.HaGamesDir))
            ? cfg.HaGamesDir : "";
        // Empty when the integration is off or the path lacks the \www\games suffix. Consumers
        // receive an empty string, never null.
        string haConfigDir = DeriveHaConfigDir(haGamesDir);

        var tracker = new ConsoleStateTracker(clock);
        var pairingManager = new PairingManager(configStore, clock);
        // The HA copy is passed as the fallback read path only when an HA games directory is
        // configured; settings are always written locally.
        var settingsStore = new MoonlightSettingsStore(Path.Combine(dataDir, "moonlight_settings.json"), clock, haGamesDir is { Length: > 0 } ? Path.Combine(haGamesDir, "moonlight_settings.json") : null);
        var windowSystem = new Win32WindowSystem(logger);
        var processSystem = new WindowsProcessSystem(appDir, logger);
        var primaryMonitorPath = Path.Combine(dataDir, "primary_display.state");
        // Unlike the in-process display switch, the daemon's display system is given a state file
        // in the data directory.
        var displaySystem = new CcdDisplaySystem(primaryMonitorPath);
        var environmentProbe = new WindowsEnvironmentProbe();

        using var trace = new DiagnosticsTraceRecorder(clock, tracker, environmentProbe);
        trace.UpdatePrimaryScreen(windowSystem.GetPrimaryScreenBounds());

        var resilience = new ResilienceRegistry(clock, logger);
        var displaySystemResilient = new ResilientDisplaySystem(displaySystem, resilience);
        var windowSystemTraced = new TracingWindowSystem(windowSystem, trace, windowSystem);
        var processSystemTraced = new TracingProcessSystem(processSystem, trace);
        // Display calls pass through tracing on the outside and resilience inside, then reach the
        // CCD implementation. Window and process calls get tracing only. The recovery and
        // emergency-rescue services below take the undecorated systems; the coordinator takes the
        // traced ones.
        var displaySystemTraced = new TracingDisplaySystem(displaySystemResilient, trace);

        var gamepadHub = new GamepadNavigationHub();
        // The MAC lookup for the TV is supplied as a lambda that resolves an IP through the
        // Windows ARP resolver.
        var webOsPower = new WebOsTvPowerService(configStore, logger, ip => WindowsArpResolver.TryResolveMac(ip));
        using var gamepadBridge = new PcGamepadBridgeService(
            gamepadHub,
            tracker,
            logger,
            configStore,
            webOsPower);
        // The overlay reads its backdrop style and gamepad state lazily through these delegates.
        // The controller style is "playstation" when any connected controller reports that kind,
        // and "xbox" otherwise, including when none are connected.
        using var overlay = new WinFormsOverlaySystem(
            host,
            dataDir,
            haConfigDir,
            logger,
            () => settingsStore.GetBackdropStyle(),
            gamepadBridge.ReadMergedSnapshot,
            () => gamepadHub.CurrentSummary.Controllers.Any(c => string.Equals(c.Kind, "playstation", StringComparison.OrdinalIgnoreCase)) ? "playstation" : "xbox");
        using var notifier = new HaWebhookNotifier(cfg.ResolveHomeAssistantWebhookUrl(), logger);

        var catalogRepository = new FileCatalogRepository(dataDir, haGamesDir, settingsStore, haConfigDir, logger);
        // One instance serves three roles: closer for stale-session recovery, the inner closer
        // wrapped in ResilientStreamingSessionCloser for the coordinator, and PIN approver for the
        // HTTP server.
        using var staleCloser = new ApolloLocalPinApprover(appDir, dataDir, logger);
        var audioEndpointSystem = new WindowsCoreAudioEndpointSystem(logger);
        var recoveryService = new StaleSessionRecoveryService(catalogRepository, windowSystem, processSystem, displaySystem, staleCloser, notifier, tracker, clock, logger, audioEndpointSystem);

        try
        {
            // Recovery runs before any server starts, blocking the main thread with a token that
            // cancels after 8 seconds. A timeout or failure is only logged, and startup continues.
            using var recoveryCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            Task.Run(() => recoveryService.RecoverIfNeededAsync(recoveryCts.Token)).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            logger.Log("recovery", $"WARN: Stale session recovery timed out or failed: {ex.Message}");
        }

        var libraryEnv = new WindowsLibraryEnvironment(dataDir);
        var gogStatsReader = new GogGalaxySqliteStatsReader(logger);
        using var artworkDownloader = new LocalArtworkDownloader(dataDir);
        ILibraryScanner[] libScanners =
        {
            new SteamLibraryScanner(),
            new EpicLibraryScanner(),
            new EaLibraryScanner(),
            new GogLibraryScanner(gogStatsReader),
            new UbisoftLibraryScanner(),
            new BattleNetLibraryScanner(),
            new XboxLibraryScanner(),
            new RiotLibraryScanner()
        };
        // Artwork fetchers are combined into one IArtworkFetcher, which the native library
        // provider receives together with the scanners above.
        IArtworkFetcher artworkChain = new CompositeArtworkFetcher(
            new IArtworkFetcher[]
            {
                new EpicArtworkFetcher(libraryEnv, artworkDownloader, logger),
                new GogArtworkFetcher(artworkDownloader, logger),
                new SteamStoreArtworkFetcher(artworkDownloader, logger),
                new LutrisCoverFetcher(artworkDownloader, logger)
            },
            logger);
        var backdropProcessor = new GdiBackdropImageProcessor(dataDir, logger);
        var nativeProvider = new NativeLibraryProvider(libScanners, libraryEnv, catalogRepository, clock, logger, artworkChain);
        var playniteProvider = new PlayniteLibraryProvider(processSystemTraced, catalogRepository, clock, logger);

        // The configured source and the Playnite check are passed as lambdas, so each sync sees
        // the current config and install state instead of startup values.
        var syncService = new LibrarySyncService(
            [nativeProvider, playniteProvider],
            getConfiguredSource: () => configStore.Current.LibrarySource,
            isPlayniteDetected: () => libraryEnv.IsPlayniteInstalled(),
            notifier,
            logger,
            tracker);

        var apolloProcessProbe = new WindowsApolloProcessProbe(logger);
        var sidecarManager = new ApolloSidecarService(configStore, apolloProcessProbe, logger,
            appDir: appDir, dataDir: dataDir);
        var systemSetupEnv = new WindowsSystemSetupEnvironment();
        var systemSetupService = new SystemSetupService(systemSetupEnv, logger);

        using var audioMute = new PcAudioMuteService(
            audioEndpointSystem,
            logger,
            settingsStore);

        // The emergency rescue works on the raw window and display systems plus the audio mute
        // service, bypassing the tracing and resilience layers.
        var emergencyRescue = new EmergencyRescueService(
            windowSystem,
            displaySystem,
            audioMute,
            logger);
        // Registered only once emergencyRescue exists. A terminating exception triggers a rescue
        // before the process goes down. A non-Exception object is stringified, and a null one logs
        // "unknown".
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            string detail = e.ExceptionObject is Exception ex ? ex.ToString() : e.ExceptionObject?.ToString() ?? "unknown";
            logger.Log("fatal", $"Unhandled AppDomain exception (terminating={e.IsTerminating}): {detail}");
            if (e.IsTerminating)
            {
                emergencyRescue.Execute("unhandled_exception");
            }
        };

        using var coordinator = new SessionCoordinator(
            windowSystemTraced, processSystemTraced, displaySystemTraced, overlay, notifier,
            catalogRepository, clock, logger, syncService: syncService, stateTracker: tracker,
            sidecarManager: sidecarManager,
            streamingSessionCloser: new ResilientStreamingSessionCloser(staleCloser, resilience),
            readGamepad: () => gamepadBridge.ReadMergedSnapshot(),
            onBigPictureDetected: () => configStore.MarkBigPictureDetected(),
            audioMute: audioMute);

        // Each pipe request is parsed here and executed by the coordinator. The server is started
        // only after the HTTP server has been built.
        using var ipcServer = new PipeIpcServer(async rawArgs =>
        {
            LauncherCommand command = CommandParser.Parse(rawArgs);
            return await coordinator.ExecuteAsync(command);
        }, logger);

        // A positive integer in TV_LAUNCHER_PORT overrides the config port. Values such as "0",
        // "-5" or "abc" fall back to cfg.Port.
        int httpPort = int.TryParse(Environment.GetEnvironmentVariable("TV_LAUNCHER_PORT"), out int envPort) && envPort > 0 ? envPort : cfg.Port;

        // The HTTP server and the UDP discovery/probe services stay loopback-only / stopped
        // until the firewall rules are configured. Portable mode skips the check.
        SystemSetupStatus? setupStatus = paths.IsPortableMode
            ? null
            : systemSetupService.ProbeStatus(appDir, dataDir, httpPort, cfg.DiscoveryPort);
        // In non-portable mode setupStatus is always assigned just above, so the null-forgiving
        // access holds; portable mode counts as configured.
        bool firewallConfigured = paths.IsPortableMode || setupStatus!.IsFirewallConfigured;
        if (!firewallConfigured)
        {
            logger.Log("setup", "Windows Firewall rules not yet configured — starting HTTP server in loopback-only mode until setup completes.");
        }

        ConsoleHttpServer? httpServer = null;
        // Discovery and probe are constructed here but started only in the firewall branch further
        // down or by ActivateLanServicesIfPossible.
        using var discovery = new LanDiscoveryResponder(configStore, logger, "1.0.0", cfg.DiscoveryPort, false);
        using var netProbe = new UdpNetworkProbeServer(logger, cfg.NetworkProbePort, false);
        // An int so that it can be swapped atomically. It starts at 1 when the firewall is already
        // configured, which turns the activation function into a no-op. Otherwise the first caller
        // flips it to 1 and is the only one that switches the HTTP server and starts the UDP
        // services.
        int lanActivated = firewallConfigured ? 1 : 0;

        void ActivateLanServicesIfPossible()
        {
            if (Interlocked.Exchange(ref lanActivated, 1) != 0) return;
            logger.Log("setup", "Firewall configured — switching HTTP server to LAN mode and starting UDP discovery/probe.");
            // The null-conditional covers a call made before httpServer is assigned below; in that
            // case only the UDP services start.
            httpServer?.SwitchToLanMode();
            discovery.Start();
            netProbe.Start();
        }

        httpServer = new ConsoleHttpServer(coordinator, tracker, settingsStore, catalogRepository, logger, dataDir, haGamesDir, httpPort,
            loopbackOnly: !firewallConfigured, configStore, pairingManager, trace, appDir: appDir,
            sidecarManager: sidecarManager,
            pinApprover: staleCloser,
            probeSystemSetup: () =>
            {
                // Each probe re-reads the setup status using the startup snapshot's discovery
                // port. If the firewall is now configured and LAN services are still off,
                // activation is queued on the thread pool after 250 ms, and the status is returned
                // without waiting for it.
                SystemSetupStatus status = systemSetupService.ProbeStatus(appDir, dataDir, httpPort, cfg.DiscoveryPort);
                if (status.IsFirewallConfigured && Volatile.Read(ref lanActivated) == 0)
                {
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(250);
                        ActivateLanServicesIfPossible();
                    });
                }
                return status;
            },
            onFirewallConfigured: ActivateLanServicesIfPossible,
            runElevatedSystemSetup: (skipApollo, forceApollo, switchNetPrivate) =>
                RunElevatedSystemSetupAsync(dataDir, skipApollo, forceApollo, switchNetPrivate, logger),
            backdropProcessor: backdropProcessor,
            gamepadHub: gamepadHub,
            tvPower: webOsPower,
            processes: processSystemTraced,
            pcPowerActions: new WindowsPcPowerActionService());
        using ConsoleHttpServer ownedHttpServer = httpServer;

        // The tray icon gets the server's diagnostics export as a delegate, so it can build the
        // JSON on demand.
        using var trayLauncher = new ConsoleTrayIcon(host, coordinator, tracker, pairingManager, settingsStore, httpPort, logger, httpServer.BuildDiagnosticsExportJson);
        using var pairingPrompt = new PairingPromptCoordinator(host, pairingManager, settingsStore, logger);
        // IPC, HTTP and gamepad services start unconditionally.
        ipcServer.Start();
        httpServer.Start();
        gamepadBridge.Start();
        // UDP services start here only when LAN mode was granted at startup. In that case
        // lanActivated is already 1, so the activation function never starts them a second time.
        if (firewallConfigured)
        {
            discovery.Start();
            netProbe.Start();
        }

        if (openUiOnStart)
        {
            // When admin setup is still needed, the first-run modal replaces the browser launch.
            // If TV_LAUNCHER_NO_OPEN_UI is "1" or "true", neither the modal nor the browser
            // appears.
            if (!paths.IsPortableMode && setupStatus is not null && setupStatus.NeedsAdminSetup)
            {
                string? skipOpen = Environment.GetEnvironmentVariable("TV_LAUNCHER_NO_OPEN_UI");
                if (!string.Equals(skipOpen, "1", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(skipOpen, "true", StringComparison.OrdinalIgnoreCase))
                {
                    var setupModal = new FirstRunSetupModal(
                        setupStatus,
                        () => systemSetupService.ProbeStatus(appDir, dataDir, httpPort, cfg.DiscoveryPort),
                        (skipApollo, forceApollo, switchNetPrivate) =>
                            RunElevatedSystemSetupAsync(dataDir, skipApollo, forceApollo, switchNetPrivate, logger),
                        ActivateLanServicesIfPossible,
                        pairingManager,
                        () => httpServer.BoundUrls.FirstOrDefault(u => !u.Contains("127.0.0.1")) ?? $"http://127.0.0.1:{httpPort}",
                        logger);
                    setupModal.Show();
                    setupModal.Activate();
                }
            }
            else
            {
                TryOpenWebUi(httpPort);
            }
        }

        // Lazy-start the Apollo sidecar if enabled and not already running.
        if (sidecarManager.IsEnabled())
        {
            // Started in the background without waiting; failures are logged and do not stop the
            // daemon.
            _ = Task.Run(async () =>
            {
                try { await sidecarManager.EnsureStartedAsync(CancellationToken.None); }
                catch (Exception ex) { logger.Log("apollo", "WARN: Startup Apollo sidecar check failed: " + ex.Message); }
            });
        }

        // Kick off a background native library scan on every daemon start.
        if (string.Equals(syncService.ConfiguredSource, "native", StringComparison.OrdinalIgnoreCase))
        {
            // The startup scan runs only when the configured source is "native", suppresses
            // notifications, and only logs its failures.
            _ = Task.Run(async () =>
            {
                try
                {
                    await syncService.SyncAsync(
                            new LibrarySyncOptions(),
                            noNotify: true,
                            CancellationToken.None);
                }
                catch (Exception ex)
                {
                    logger.Log("sync", "WARN: Startup native library scan failed: " + ex.Message);
                }
            });
        }

        // The implicit conversion yields the hidden Control inside HiddenMessageHost, which is
        // what BeginInvoke is called on.
        Control uiHost = host;

        using var daemonWatchdog = new DaemonWatchdog(
            action =>
            {
                // Reports false to the watchdog, rather than throwing, when the host is disposed,
                // has no handle, or BeginInvoke itself fails.
                if (uiHost.IsDisposed || !uiHost.IsHandleCreated) return false;
                try { uiHost.BeginInvoke(action); return true; } catch { return false; }
            },
            reason =>
            {
                // A background thread kills the process after 4 seconds in case the rescue below
                // never returns. If the rescue finishes first, the direct Kill call ends the
                // process sooner.
                new Thread(() =>
                {
                    Thread.Sleep(TimeSpan.FromSeconds(4)); // Short failsafe timeout
                    Process.GetCurrentProcess().Kill();
                })
                { IsBackground = true, Name = "DaemonWatchdogKillFailsafe" }.Start();

                emergencyRescue.Execute(reason);
                Process.GetCurrentProcess().Kill();
            },
            logger,
            clock,
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(25),
            () => Debugger.IsAttached);
        daemonWatchdog.Start();

        // Blocks on the hidden host's message loop. Because the context has no main form, it
        // returns only when the loop is told to exit.
        Application.Run(host);

        // The watchdog is disposed here, ahead of the session stop below, rather than at the end
        // of the using scope.
        daemonWatchdog.Dispose();

        // If a session is still active when the message loop ends, stop it gracefully and
        // fall back to the emergency rescue when that fails.
        {
            var exitSession = coordinator.CurrentSession;
            if (exitSession is not null)
            {
                logger.Log("daemon", "Daemon exiting normally with active session — running graceful session stop.");
                try
                {
                    using var gracefulExitCts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                    // Wait with the 6-second token only stops the waiting. On timeout it throws
                    // OperationCanceledException while the stop task keeps running, and the catch
                    // runs the emergency rescue. A fault inside the stop arrives as an
                    // AggregateException and takes the same path.
                    Task.Run(() => coordinator.StopSessionAsync(closeGame: true, keepDisplay: false, reason: "daemon_exit")).Wait(gracefulExitCts.Token);
                }
                catch (Exception ex)
                {
                    logger.Log("daemon", $"WARN: Graceful exit session stop timed out or failed: {ex.Message}");
                    emergencyRescue.Execute("daemon_exit_fallback");
                }
            }
        }

        return 0;
    }

    private static async Task<int> RunCliClientAsync(string[] args, bool noSpawn = false)
    {
        // A quick 250 ms attempt. When a daemon answers, its message and exit code become this
        // process's output.
        CommandResult? result = await PipeIpcClient.TrySendAsync(args, timeoutMs: 250);
        if (result is not null)
        {
            if (!string.IsNullOrEmpty(result.Message)) Console.WriteLine(result.Message);
            return result.ExitCode;
        }

        if (noSpawn)
        {
            Console.Error.WriteLine("Daemon not running.");
            return 1;
        }

        // If the executable path is unknown, no daemon is spawned, but the loop below still polls
        // in case one appears.
        string? daemonExe = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(daemonExe))
        {
            // The child is started with --daemon, so it stays silent and opens no UI.
            Process.Start(new ProcessStartInfo
            {
                FileName = daemonExe,
                Arguments = "--daemon",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }

        // Polls for up to 4 seconds: each round waits 120 ms and then tries a 400 ms send. If
        // every send uses its full timeout, about 7 rounds fit (4000 / 520 ≈ 7.7). Returns 1 if no
        // daemon answers in time.
        DateTime deadline = DateTime.UtcNow.AddSeconds(4);
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(120);
            result = await PipeIpcClient.TrySendAsync(args, timeoutMs: 400);
            if (result is not null)
            {
                if (!string.IsNullOrEmpty(result.Message)) Console.WriteLine(result.Message);
                return result.ExitCode;
            }
        }

        return 1;
    }

    /// <summary>
    /// Returns ok, then cancelled (true only for a declined UAC prompt), then an error code or
    /// message, which is null on success.
    /// </summary>
    private static async Task<(bool ok, bool cancelled, string? error)> RunElevatedSystemSetupAsync(
        string dataDir,
        bool skipApollo,
        bool forceApollo,
        bool switchNetworkToPrivate,
        RotatingFileLogger logger)
    {
        string? exePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath))
        {
            return (false, false, "executable_path_unknown");
        }

        // The data directory is wrapped in quotes so that a path with spaces stays one argument.
        // ResolveDataDirArg strips the quotes again in the elevated child.
        var args = new List<string>
        {
            "--setup-system",
            "--data-dir",
            $"\"{dataDir}\""
        };

        if (skipApollo)
        {
            args.Add("--skip-apollo");
        }

        if (forceApollo)
        {
            args.Add("--force-apollo");
        }

        if (switchNetworkToPrivate)
        {
            args.Add("--switch-network-private");
        }

        string arguments = string.Join(" ", args);

        try
        {
            // The runas verb needs UseShellExecute and is what triggers the elevation prompt.
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            logger.Log("setup", $"Launching elevated system setup: '{exePath}' {arguments}");

            using Process? setupProc = Process.Start(psi);
            if (setupProc is null)
            {
                return (false, false, "failed_to_start_elevated_setup");
            }

            // Waits up to 3 minutes. A timeout throws OperationCanceledException, which the
            // general catch turns into (false, false, message) while the child process keeps
            // running.
            using var setupTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            await setupProc.WaitForExitAsync(setupTimeout.Token);
            bool setupOk = setupProc.ExitCode == 0;

            logger.Log("setup", $"Elevated system setup exited with code {setupProc.ExitCode}");
            return (setupOk, false, setupOk ? null : $"setup_exit_code_{setupProc.ExitCode}");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // UAC cancelled by user
            logger.Log("setup", "Elevated system setup was cancelled by user at UAC prompt.");
            return (false, true, "uac_cancelled");
        }
        catch (Exception ex)
        {
            logger.Log("setup", $"ERROR: Elevated system setup failed: {ex.Message}");
            return (false, false, ex.Message);
        }
    }

    /// <summary>
    /// The loop stops one short of the end so that a value always follows the flag. A trailing or
    /// blank --data-dir falls back to paths.DataDir. A quoted value like "C:\My Data\" becomes
    /// C:\My Data.
    /// </summary>
    private static string ResolveDataDirArg(AppPaths paths, string[] args)
    {
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals("--data-dir", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(args[i + 1]))
            {
                return args[i + 1].Trim().Trim('"').TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        return paths.DataDir;
    }

    /// <summary>
    /// Reads config from the resolved data directory, prints the setup result as JSON, and exits 0
    /// only when result.Ok is true.
    /// </summary>
    private static int RunSystemSetup(AppPaths paths, string[] args)
    {
        string dataDir = ResolveDataDirArg(paths, args);
        Directory.CreateDirectory(dataDir);

        var logger = new RotatingFileLogger(Path.Combine(dataDir, "launcher.log"));
        var environment = new WindowsSystemSetupEnvironment();
        var setupService = new SystemSetupService(environment, logger);

        var configStore = new ConsoleConfigStore(Path.Combine(dataDir, "config.json"));
        ConsoleConfig cfg = configStore.Current;
        // Precedence is a positive environment value, then a positive config port, then
        // ConsoleHttpServer.DefaultPort. For example, with the variable unset and cfg.Port at 0,
        // the default is used.
        int httpPort = int.TryParse(Environment.GetEnvironmentVariable("TV_LAUNCHER_PORT"), out int envPort) && envPort > 0 ? envPort : (cfg.Port > 0 ? cfg.Port : ConsoleHttpServer.DefaultPort);

        // Each option is true when its flag appears anywhere in the arguments. Non-positive
        // configured ports are replaced by the service defaults.
        var options = new SystemSetupOptions(
            SkipApollo: args.Any(a => a.Equals("--skip-apollo", StringComparison.OrdinalIgnoreCase)),
            ForceInstallApollo: args.Any(a => a.Equals("--force-apollo", StringComparison.OrdinalIgnoreCase)),
            SkipFirewall: args.Any(a => a.Equals("--skip-firewall", StringComparison.OrdinalIgnoreCase)),
            SwitchNetworkToPrivate: args.Any(a => a.Equals("--switch-network-private", StringComparison.OrdinalIgnoreCase)),
            HttpPort: httpPort,
            DiscoveryPort: cfg.DiscoveryPort > 0 ? cfg.DiscoveryPort : LanDiscoveryResponder.DefaultDiscoveryPort,
            NetworkProbePort: cfg.NetworkProbePort > 0 ? cfg.NetworkProbePort : UdpNetworkProbeServer.DefaultProbePort);

        const string exeFileName = "TvGameLauncher.exe";
        // Falls back to the executable name inside the app directory when the process path is
        // unknown.
        string exePath = Environment.ProcessPath ?? Path.Combine(paths.AppDir, exeFileName);

        SystemSetupResult result = setupService.RunSetup(
            appDir: paths.AppDir,
            dataDir: dataDir,
            exePath: exePath,
            options: options);

        string json = System.Text.Json.JsonSerializer.Serialize(result);
        logger.Log("setup", $"--setup-system completed (ok={result.Ok}, dataDir='{dataDir}'): {json}");

        Console.WriteLine(json);
        return result.Ok ? 0 : 1;
    }

    /// <summary>
    /// Resolves the data directory and HTTP port the same way as RunSystemSetup. Only
    /// --uninstall-apollo is read as an option, and the JSON result and exit code follow the same
    /// rule.
    /// </summary>
    private static int RunSystemCleanup(AppPaths paths, string[] args)
    {
        string dataDir = ResolveDataDirArg(paths, args);
        Directory.CreateDirectory(dataDir);

        var logger = new RotatingFileLogger(Path.Combine(dataDir, "launcher.log"));
        var environment = new WindowsSystemSetupEnvironment();
        var setupService = new SystemSetupService(environment, logger);

        var configStore = new ConsoleConfigStore(Path.Combine(dataDir, "config.json"));
        ConsoleConfig cfg = configStore.Current;

        int httpPort = int.TryParse(Environment.GetEnvironmentVariable("TV_LAUNCHER_PORT"), out int envPort) && envPort > 0 ? envPort : (cfg.Port > 0 ? cfg.Port : ConsoleHttpServer.DefaultPort);

        bool uninstallApollo = args.Any(a => a.Equals("--uninstall-apollo", StringComparison.OrdinalIgnoreCase));

        SystemSetupResult result = setupService.RunCleanup(
            dataDir: dataDir,
            uninstallApollo: uninstallApollo,
            httpPort: httpPort,
            discoveryPort: cfg.DiscoveryPort > 0 ? cfg.DiscoveryPort : LanDiscoveryResponder.DefaultDiscoveryPort);

        string json = System.Text.Json.JsonSerializer.Serialize(result);
        logger.Log("setup", $"--cleanup-system completed (ok={result.Ok}, dataDir='{dataDir}'): {json}");

        Console.WriteLine(json);
        return result.Ok ? 0 : 1;
    }

    private static int RunUpdateCommand(AppPaths paths, string[] args)
    {
        // Update commands always use paths.DataDir; a --data-dir argument is ignored here.
        Directory.CreateDirectory(paths.DataDir);

        var logger = new RotatingFileLogger(Path.Combine(paths.DataDir, "launcher.log"));

        bool applyUpdate = args.Any(a => a.Equals("--apply-update", StringComparison.OrdinalIgnoreCase));
        string? feedUrl = null;
        // The loop bound guarantees a value after --feed. If --feed is the last argument, feedUrl
        // stays null.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals("--feed", StringComparison.OrdinalIgnoreCase))
            {
                feedUrl = args[i + 1];
                break;
            }
        }

        AppUpdateCheckResult result = AppUpdateService
            .CheckAndOptionallyApplyAsync(feedUrl, applyUpdate, logger)
            .GetAwaiter()
            .GetResult();

        Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(result));
        // Any non-empty Error in the result gives exit code 1, whether or not an update was
        // applied.
        return string.IsNullOrEmpty(result.Error) ? 0 : 1;
    }

    /// <summary>
    /// Applies the same environment override as the daemon, but reads the config itself. It
    /// substitutes ConsoleHttpServer.DefaultPort when the config port is not positive or the config
    /// cannot be loaded.
    /// </summary>
    private static int ResolveHttpPort(AppPaths paths)
    {
        if (int.TryParse(Environment.GetEnvironmentVariable("TV_LAUNCHER_PORT"), out int envPort) && envPort > 0)
        {
            return envPort;
        }
        try
        {
            var configStore = new ConsoleConfigStore(Path.Combine(paths.DataDir, "config.json"));
            return configStore.Current.Port > 0 ? configStore.Current.Port : ConsoleHttpServer.DefaultPort;
        }
        catch { return ConsoleHttpServer.DefaultPort; }
    }

    /// <summary>
    /// Setting TV_LAUNCHER_NO_OPEN_UI to "1" or "true" (any casing) suppresses the browser launch.
    /// </summary>
    private static void TryOpenWebUi(int httpPort)
    {
        string? skipOpen = Environment.GetEnvironmentVariable("TV_LAUNCHER_NO_OPEN_UI");
        if (string.Equals(skipOpen, "1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(skipOpen, "true", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            string url = $"http://127.0.0.1:{httpPort}/ui";
            // Shell execution hands the URL to the default handler; any failure to launch is
            // ignored.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch { }
    }

    private static AppPaths ResolveAppPaths()
    {
        // The trailing separator is trimmed so that the directory is passed to the policy without
        // one.
        string appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string? envDataDir = Environment.GetEnvironmentVariable("TV_LAUNCHER_DATA_DIR");
        return AppPathsPolicy.Resolve(appDir, localAppData, envDataDir, null, null);
    }

    /// <summary>
    /// An ApplicationContext with no main form, so the message loop it drives has no visible
    /// window. It wraps a bare Control that background code marshals work onto.
    /// </summary>
    private sealed class HiddenMessageHost : ApplicationContext
    {
        private readonly Control _invoker;

        public IntPtr Handle => _invoker.Handle;

        /// <summary>
        /// Lets the host be passed wherever a Control is expected, handing over the wrapped
        /// invoker.
        /// </summary>
        public static implicit operator Control(HiddenMessageHost host) => host._invoker;

        public HiddenMessageHost()
        {
            _invoker = new Control();
            _invoker.CreateControl();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The wrapped control is disposed only on explicit disposal, before the base
                // context cleans up.
                _invoker.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
