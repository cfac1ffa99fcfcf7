/*
 * Decides whether an optional streaming-server child process should run, starts it on request, and
 * reports its state along with the host UUID that identifies it. Enablement comes from the config
 * store, an environment variable or a marker file. The install directory, executable and config
 * directory are resolved again from config and fallback locations on each call. The host UUID is
 * read from the live server over the network when allowed, otherwise from state files on disk, and
 * is written back to the shared config store. GetStatus skips the network query and hands it to a
 * throttled background task, while EnsureStartedAsync polls with network queries for up to 30
 * seconds.
 */
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Manages an optional Apollo child process for streaming.
/// The sidecar is opt‑in; if not enabled, startup is a no‑op.
/// </summary>
public sealed class ApolloSidecarService : IStreamingSidecarManager
{
    /// <summary>
    /// IsEnabled accepts only "1" or "true" here, in any case; any other value falls through to the
    /// marker files.
    /// </summary>
    public const string EnableEnvVar = "TV_LAUNCHER_APOLLO_SIDECAR";
    /// <summary>
    /// A file with this name in the sidecar subfolder of the data or app directory enables the
    /// sidecar.
    /// </summary>
    public const string EnableMarkerFileName = "sidecar.enabled";

    private readonly ConsoleConfigStore _configStore;
    private readonly IApolloProcessProbe _probe;
    private readonly ILauncherLogger _log;
    private readonly string _appDir;
    private readonly string _dataDir;
    /// <summary>
    /// Environment lookup, replaceable through the constructor; defaults to the process
    /// environment.
    /// </summary>
    private readonly Func<string, string?> _getEnv;
    /// <summary>
    /// Tried after the configured and app-local install folders, and also searched for state files
    /// when reading the UUID.
    /// </summary>
    private readonly string[] _extraInstallDirs;
    /// <summary>
    /// Set once a network query returned a UUID. It lets TrySyncHostUuid return the stored UUID
    /// without reading files when no network probe is allowed, and GetStatus clears it in every
    /// non-running case.
    /// </summary>
    private volatile bool _liveUuidVerified;
    /// <summary>
    /// 1 while a background UUID refresh runs, 0 otherwise; switched with Interlocked so at most
    /// one refresh runs at a time.
    /// </summary>
    private int _bgUuidRefreshInFlight;
    /// <summary>
    /// UTC ticks of the last background refresh start, read and written with Interlocked to space
    /// refreshes at least 3 seconds apart.
    /// </summary>
    private long _lastBgUuidRefreshTicksUtc;
    /// <summary>
    /// Last failure from EnsureStartedAsync, where empty means no error; GetStatus uses it to
    /// choose between stopped and error.
    /// </summary>
    private volatile string _lastError = "";

    public ApolloSidecarService(
        ConsoleConfigStore configStore,
        IApolloProcessProbe probe,
        ILauncherLogger log,
        string appDir,
        string dataDir,
        Func<string, string?>? getEnv = null,
        string[]? extraInstallDirs = null)
    {
        _configStore = configStore;
        _probe = probe;
        _log = log;
        _appDir = appDir;
        _dataDir = dataDir;
        _getEnv = getEnv ?? Environment.GetEnvironmentVariable;
        _extraInstallDirs = extraInstallDirs ?? new[] { @"C:\Program Files\Apollo" };
    }

    /// <summary>
    /// The sources are checked in order: the config flag, the environment variable, the
    /// data-directory marker, then the app-directory marker. For example, "TRUE" in the environment
    /// enables the sidecar, while "yes" falls through to the marker checks.
    /// </summary>
    public bool IsEnabled()
    {
        var cfg = _configStore.Current.StreamingSidecar;
        if (cfg is { Enabled: true }) return true;

        var envVal = _getEnv(EnableEnvVar);
        if (!string.IsNullOrWhiteSpace(envVal) &&
            (envVal.Equals("1", StringComparison.OrdinalIgnoreCase) ||
             envVal.Equals("true", StringComparison.OrdinalIgnoreCase))) return true;

        if (File.Exists(Path.Combine(_dataDir, "apollo", EnableMarkerFileName))) return true;
        if (File.Exists(Path.Combine(_appDir, "apollo", EnableMarkerFileName))) return true;

        return false;
    }

    public bool IsStreamingServerRunning() => _probe.IsApolloRunning();

    /// <summary>
    /// Returns true when enabled; otherwise returns true only if a server process is running and an
    /// install directory with an executable can be found.
    /// </summary>
    public bool ShouldWaitForDynamicVirtualDisplay()
    {
        if (IsEnabled()) return true;
        if (!_probe.IsApolloRunning()) return false;

        // Upgrade path: existing Apollo streams should keep their configured display
        // arrangement even if the managed-sidecar marker was not created yet.
        var cfg = _configStore.Current.StreamingSidecar ?? new StreamingSidecarConfig();
        return !string.IsNullOrWhiteSpace(ResolveInstallDir(cfg));
    }

    /// <summary>
    /// The outcome is chosen in order. Neither enabled nor running gives disabled, running gives
    /// ready, no install directory gives unavailable, and otherwise the result is stopped or error
    /// depending on whether an error was recorded. Only the ready case can start a background UUID
    /// refresh.
    /// </summary>
    public StreamingSidecarStatus GetStatus()
    {
        var cfg = _configStore.Current.StreamingSidecar ?? new StreamingSidecarConfig();
        // A missing or blank provider is reported as the default provider name.
        var provider = string.IsNullOrWhiteSpace(cfg.Provider) ? "apollo" : cfg.Provider.Trim();

        var enabled = IsEnabled();
        var running = _probe.IsApolloRunning();

        if (!enabled && !running)
        {
            _liveUuidVerified = false;
            return new StreamingSidecarStatus(
                Enabled: false,
                Provider: provider,
                Status: "disabled",
                HostUuid: _configStore.Current.SunshineHostUuid ?? "",
                InstallDir: "",
                ConfigDir: "",
                Error: "");
        }

        var installDir = ResolveInstallDir(cfg);
        var configDir = ResolveConfigDir(cfg, installDir);
        // Reads the UUID without a network call, so status polling does not wait on the server;
        // the stored UUID fills in when nothing is found.
        var currentUuid = TrySyncHostUuid(configDir, allowNetworkProbe: false);
        var hostUuid = string.IsNullOrWhiteSpace(currentUuid)
            ? _configStore.Current.SunshineHostUuid ?? ""
            : currentUuid!;

        if (running)
        {
            // Hands the network query to a background task when the UUID was never verified live
            // or is still unknown.
            if (!_liveUuidVerified || string.IsNullOrWhiteSpace(hostUuid))
                TriggerBackgroundUuidRefresh(configDir);

            return new StreamingSidecarStatus(
                Enabled: enabled,
                Provider: provider,
                Status: "ready",
                HostUuid: hostUuid,
                InstallDir: installDir ?? "",
                ConfigDir: configDir,
                Error: "");
        }

        if (string.IsNullOrWhiteSpace(installDir))
        {
            _liveUuidVerified = false;
            return new StreamingSidecarStatus(
                Enabled: true,
                Provider: provider,
                Status: "unavailable",
                HostUuid: hostUuid,
                InstallDir: "",
                ConfigDir: configDir,
                Error: string.IsNullOrWhiteSpace(_lastError) ? "Apollo installation not found" : _lastError);
        }

        _liveUuidVerified = false;
        return new StreamingSidecarStatus(
            Enabled: true,
            Provider: provider,
            Status: string.IsNullOrWhiteSpace(_lastError) ? "stopped" : "error",
            HostUuid: hostUuid,
            InstallDir: installDir,
            ConfigDir: configDir,
            Error: _lastError);
    }

    /// <summary>
    /// When not enabled, returns the current status without starting anything. Otherwise it
    /// resolves the executable and starts it if the probe says it is not running, passing the
    /// config file only when it exists. It then polls every 500 ms for up to 30 seconds until the
    /// process runs and a UUID is found. A timeout records no error, and cancellation ends only the
    /// wait.
    /// </summary>
    public async Task<StreamingSidecarStatus> EnsureStartedAsync(CancellationToken ct = default)
    {
        if (!IsEnabled())
            return GetStatus();

        var cfg = _configStore.Current.StreamingSidecar ?? new StreamingSidecarConfig();
        var installDir = ResolveInstallDir(cfg);
        var configDir = ResolveConfigDir(cfg, installDir);

        if (string.IsNullOrWhiteSpace(installDir))
        {
            _lastError = "Apollo executable not found in configured or default directories.";
            _log.Log("apollo", $"WARN: {_lastError}");
            return GetStatus();
        }

        var exe = ResolveApolloExecutable(installDir);
        if (!File.Exists(exe))
        {
            _lastError = $"Apollo executable not found at '{exe}'.";
            _log.Log("apollo", $"WARN: {_lastError}");
            return GetStatus();
        }

        if (!_probe.IsApolloRunning())
        {
            var configFile = Path.Combine(configDir, "sunshine.conf");
            var conf = File.Exists(configFile) ? configFile : null;
            _log.Log("apollo", $"Starting managed Apollo sidecar from '{exe}'...");
            if (!_probe.TryStartApollo(exe, conf))
            {
                _lastError = $"Failed to start Apollo sidecar from '{exe}'.";
                _log.Log("apollo", $"ERROR: {_lastError}");
                return GetStatus();
            }
        }

        // Cleared before the wait, so after a successful start the status shows ready or stopped
        // rather than an earlier failure.
        _lastError = "";

        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            var uuid = TrySyncHostUuid(configDir, allowNetworkProbe: true);
            if (_probe.IsApolloRunning() && !string.IsNullOrWhiteSpace(uuid))
            {
                _log.Log("apollo", $"Managed Apollo sidecar is ready (host_uuid={uuid}).");
                break;
            }
            // Task.Delay throws on cancellation; catching it ends the loop instead of propagating.
            try { await Task.Delay(500, ct); } catch (OperationCanceledException) { break; }
        }

        return GetStatus();
    }

    /// <summary>
    /// Candidates are the configured directory (trimmed), the app-local sidecar folder, then the
    /// extra directories. The first one that holds a recognized executable wins, and null means
    /// none does, which callers treat as not installed.
    /// </summary>
    private string? ResolveInstallDir(StreamingSidecarConfig cfg)
    {
        var candidates = new List<string>();

        if (!string.IsNullOrWhiteSpace(cfg.InstallDir))
            candidates.Add(cfg.InstallDir.Trim());

        candidates.Add(Path.Combine(_appDir, "apollo"));
        candidates.AddRange(_extraInstallDirs);

        foreach (var dir in candidates)
        {
            if (!string.IsNullOrWhiteSpace(dir) && File.Exists(ResolveApolloExecutable(dir)))
                return dir;
        }

        return null;
    }

    /// <summary>
    /// Uses the explicit config directory first, then a config folder inside the install directory
    /// if it exists. Otherwise it returns the sidecar folder under the data directory, whether or
    /// not that folder exists.
    /// </summary>
    private string ResolveConfigDir(StreamingSidecarConfig cfg, string? installDir)
    {
        if (!string.IsNullOrWhiteSpace(cfg.ConfigDir))
            return cfg.ConfigDir.Trim();

        if (!string.IsNullOrWhiteSpace(installDir))
        {
            var adjacent = Path.Combine(installDir, "config");
            if (Directory.Exists(adjacent)) return adjacent;
        }

        return Path.Combine(_dataDir, "apollo");
    }

    /// <summary>
    /// Prefers the primary executable name, then the alternate one. If neither exists, it still
    /// returns the primary path so callers can test it with File.Exists and show it in error
    /// messages.
    /// </summary>
    private static string ResolveApolloExecutable(string installDir)
    {
        var apollo = Path.Combine(installDir, "apollo.exe");
        if (File.Exists(apollo)) return apollo;

        var sunshine = Path.Combine(installDir, "sunshine.exe");
        if (File.Exists(sunshine)) return sunshine;

        return apollo;
    }

    /// <summary>
    /// Returns the stored UUID directly when it was verified live and no network probe is allowed.
    /// Otherwise it tries a network query first, when allowed and the process runs, then state
    /// files in a fixed order. A found value is saved and logged only if it differs from the stored
    /// one; null means no source gave a UUID.
    /// </summary>
    private string? TrySyncHostUuid(string configDir, bool allowNetworkProbe)
    {
        var currentUuid = _configStore.Current.SunshineHostUuid;
        if (_liveUuidVerified && !allowNetworkProbe && !string.IsNullOrWhiteSpace(currentUuid))
        {
            return currentUuid;
        }

        string? liveUuid = null;

        if (allowNetworkProbe && _probe.IsApolloRunning())
        {
            // Uses the configured port when it is positive, otherwise the built-in default.
            var port = _configStore.Current.StreamingSidecar?.Port is > 0
                ? _configStore.Current.StreamingSidecar!.Port
                : 47989;
            liveUuid = _probe.TryQueryServerInfoUuid(port);
            if (!string.IsNullOrWhiteSpace(liveUuid))
                _liveUuidVerified = true;
        }

        if (string.IsNullOrWhiteSpace(liveUuid))
        {
            var stateFiles = new List<string>();

            if (!string.IsNullOrWhiteSpace(configDir))
                stateFiles.Add(Path.Combine(configDir, "sunshine_state.json"));

            stateFiles.Add(Path.Combine(_appDir, "apollo", "config", "sunshine_state.json"));
            stateFiles.Add(Path.Combine(_dataDir, "apollo", "sunshine_state.json"));

            foreach (var dir in _extraInstallDirs)
            {
                if (!string.IsNullOrWhiteSpace(dir))
                    stateFiles.Add(Path.Combine(dir, "config", "sunshine_state.json"));
            }

            // The first readable file with a non-blank uniqueid wins; missing or malformed files
            // are skipped.
            liveUuid = ConsoleConfigStore.TryDetectSunshineUuid(stateFiles);
        }

        if (!string.IsNullOrWhiteSpace(liveUuid))
        {
            if (_configStore.SetSunshineHostUuid(liveUuid))
            {
                if (string.IsNullOrWhiteSpace(currentUuid))
                    _log.Log("apollo", $"Auto-detected Apollo streaming host_uuid: {liveUuid}");
                else
                    _log.Log("apollo", $"Updated stale streaming host_uuid: {currentUuid} -> {liveUuid}");
            }
            return liveUuid;
        }

        return null;
    }

    /// <summary>
    /// Starts at most one background network UUID query, and no more often than every 3 seconds.
    /// For example, calls at 0 s, 1 s and 4 s start refreshes only at 0 s and 4 s, provided the
    /// first one has finished by then. The flag is released in finally, so a throwing query does
    /// not block later refreshes.
    /// </summary>
    private void TriggerBackgroundUuidRefresh(string configDir)
    {
        var now = DateTime.UtcNow.Ticks;
        var last = Interlocked.Read(ref _lastBgUuidRefreshTicksUtc);
        if (now - last < TimeSpan.FromSeconds(3).Ticks) return;
        if (Interlocked.CompareExchange(ref _bgUuidRefreshInFlight, 1, 0) != 0) return;

        // The timestamp is written only after the flag is claimed, so a call rejected as in flight
        // does not move the next window.
        Interlocked.Exchange(ref _lastBgUuidRefreshTicksUtc, now);
        _ = Task.Run(() =>
        {
            try
            {
                _ = TrySyncHostUuid(configDir, allowNetworkProbe: true);
            }
            catch (Exception ex)
            {
                _log.Log("apollo", $"WARN: Background host_uuid refresh failed: {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref _bgUuidRefreshInFlight, 0);
            }
        });
    }
}
