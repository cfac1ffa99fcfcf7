/*
 * Holds the console configuration in memory and persists it as indented JSON through
 * AtomicFileWriter. The constructor loads the file once, fills in missing defaults and a detected
 * host UUID, and writes back only when something changed and the file was readable. Each update
 * method takes one lock, changes the shared in-memory object and rewrites the whole file inside
 * that lock. Current returns that same live object rather than a copy.
 */
using System.Text.Json;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Services;

public sealed class ConsoleConfigStore
{
    /// <summary>
    /// Property names match in any case on load, and output is indented on save.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private readonly string _configPath;
    private readonly object _lock = new();
    /// <summary>
    /// State files searched for a host UUID at load time when the config has none.
    /// </summary>
    private readonly string[] _sunshineStateCandidates;
    private ConsoleConfig _current;

    public ConsoleConfigStore(string configPath, string[]? sunshineStateCandidates = null)
    {
        _configPath = configPath;
        _sunshineStateCandidates = sunshineStateCandidates ?? DefaultSunshineStatePaths();
        _current = LoadOrCreateUnlocked();
    }

    public ConsoleConfig Current
    {
        get
        {
            lock (_lock)
                return _current;
        }
    }

    /// <summary>
    /// The in-memory config is replaced before the write, so a failed write throws with the new
    /// config already live.
    /// </summary>
    public void Save(ConsoleConfig config)
    {
        lock (_lock)
        {
            _current = config;
            AtomicFileWriter.WriteText(_configPath, JsonSerializer.Serialize(_current, JsonOpts));
        }
    }

    /// <summary>Updates <see cref="ConsoleConfig.SunshineHostUuid"/> when Apollo refreshes its identity.</summary>
    public bool SetSunshineHostUuid(string? hostUuid)
    {
        // Blank input changes nothing and returns false.
        if (string.IsNullOrWhiteSpace(hostUuid))
            return false;

        var normalized = hostUuid.Trim();
        lock (_lock)
        {
            // Compared after trimming and ignoring case, so " ABC " against a stored "abc" is no
            // change and returns false without writing.
            if (string.Equals(_current.SunshineHostUuid, normalized, StringComparison.OrdinalIgnoreCase))
                return false;
            _current.SunshineHostUuid = normalized;
            try
            {
                AtomicFileWriter.WriteText(_configPath, JsonSerializer.Serialize(_current, JsonOpts));
            }
            catch
            {
                // Discovery still uses the in-memory UUID; disk write can retry on the next save.
            }

            // True means the in-memory value changed, whether or not the file was written.
            return true;
        }
    }

    /// <summary>
    /// Returns true only when the flag actually flips; a failed write is swallowed, just as for the
    /// host UUID.
    /// </summary>
    public bool SetTvPerfDiagnostics(bool enabled)
    {
        lock (_lock)
        {
            if (_current.TvPerfDiagnostics == enabled) return false;
            _current.TvPerfDiagnostics = enabled;
            try
            {
                AtomicFileWriter.WriteText(_configPath, JsonSerializer.Serialize(_current, JsonOpts));
            }
            catch
            {
                // Toggle applies immediately; disk write can retry on the next save.
            }

            return true;
        }
    }


    /// <summary>
    /// Creates a client with a new 32-digit hex id, a default name when none is given, and a
    /// round-trip ISO 8601 timestamp, then saves. Here a failed write throws after the client was
    /// already added in memory.
    /// </summary>
    public PairedClient AddPairedClient(string? clientName, DateTime utcNow)
    {
        lock (_lock)
        {
            var paired = new PairedClient
            {
                ClientId = Guid.NewGuid().ToString("N"),
                Name = string.IsNullOrWhiteSpace(clientName) ? "TV Client" : clientName.Trim(),
                PairedAt = utcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            };
            _current.PairedClients.Add(paired);
            AtomicFileWriter.WriteText(_configPath, JsonSerializer.Serialize(_current, JsonOpts));
            return paired;
        }
    }

    /// <summary>
    /// Removes every client whose id matches the trimmed key exactly, and writes only when at least
    /// one was removed.
    /// </summary>
    public bool RemovePairedClient(string? clientId)
    {
        if (string.IsNullOrWhiteSpace(clientId))
            return false;
        var key = clientId.Trim();
        lock (_lock)
        {
            var removed = _current.PairedClients
                .RemoveAll(c => string.Equals(c.ClientId, key, StringComparison.Ordinal));
            if (removed <= 0)
                return false;
            AtomicFileWriter.WriteText(_configPath, JsonSerializer.Serialize(_current, JsonOpts));
            return true;
        }
    }

    /// <summary>
    /// Creates the section when absent, lets the caller change it under the lock, saves, and
    /// returns the live section object.
    /// </summary>
    public TvPowerShortcutConfig UpdateTvPowerShortcut(Action<TvPowerShortcutConfig> mutate)
    {
        lock (_lock)
        {
            var config = _current;
            config.TvPowerShortcut ??= new TvPowerShortcutConfig();
            mutate(_current.TvPowerShortcut);
            AtomicFileWriter.WriteText(_configPath, JsonSerializer.Serialize(_current, JsonOpts));
            return _current.TvPowerShortcut;
        }
    }

    /// <summary>Updates Xbox Game Bar preference and returns the live config for diagnostics reporting.</summary>
    public ConsoleConfig UpdateOverlayCoexistence(Action<ConsoleConfig> mutate)
    {
        lock (_lock)
        {
            // The caller's change and the save happen under one lock, so no other store update can
            // run between them.
            mutate(_current);
            AtomicFileWriter.WriteText(_configPath, JsonSerializer.Serialize(_current, JsonOpts));
            return _current;
        }
    }

    /// <summary>Marks that Big Picture was detected so the console can show a one-time switch prompt.</summary>
    public bool MarkBigPictureDetected()
    {
        // Once the hint is pending or dismissed, returns false without writing, so repeated
        // detections write only the first time.
        lock (_lock)
        {
            if (_current.BigPictureHintDismissed || _current.BigPictureHintPending)
                return false;
            _current.BigPictureHintPending = true;
            AtomicFileWriter.WriteText(_configPath, JsonSerializer.Serialize(_current, JsonOpts));
            return true;
        }
    }

    /// <summary>
    /// Tries each path in order and returns the first non-blank uniqueid, trimmed, checking under a
    /// root object before the top level. For example, {"root":{"uniqueid":" "},"uniqueid":"X"}
    /// returns "X". A missing, unreadable or malformed file is skipped, so null means no path
    /// yielded a value.
    /// </summary>
    public static string? TryDetectSunshineUuid(IEnumerable<string> candidatePaths)
    {
        foreach (var path in candidatePaths)
        {
            try
            {
                if (!File.Exists(path)) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(path, System.Text.Encoding.UTF8));
                if (doc.RootElement.TryGetProperty("root", out var root) &&
                    root.TryGetProperty("uniqueid", out var uuid) &&
                    uuid.ValueKind == JsonValueKind.String)
                {
                    var value = uuid.GetString();
                    if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
                }
                if (doc.RootElement.TryGetProperty("uniqueid", out var topLevel) &&
                    topLevel.ValueKind == JsonValueKind.String)
                {
                    var value = topLevel.GetString();
                    if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
                }
            }
            catch
            {
                // Ignore malformed state files during auto-detect.
            }
        }

        return null;
    }

    /// <summary>
    /// Starts from the file's contents, or from fresh defaults when the file is missing or
    /// deserializes to null. A blank server name, a non-positive port, and a discovery port that is
    /// non-positive or inside an excluded range are replaced. A blank host UUID is filled from the
    /// state files when one is found, and a failed save is ignored.
    /// </summary>
    private ConsoleConfig LoadOrCreateUnlocked()
    {
        ConsoleConfig? loaded = null;
        var unreadable = false;
        if (File.Exists(_configPath))
        {
            try
            {
                var raw = File.ReadAllText(_configPath, System.Text.Encoding.UTF8);
                loaded = JsonSerializer.Deserialize<ConsoleConfig>(raw, JsonOpts);
            }
            catch
            {
                // Fallback below.
                unreadable = true;
            }
        }

        // A missing or unparseable file counts as "loaded is null" and gets fresh defaults; they
        // are written only where no file exists, so a file that is locked or fails to parse keeps
        // its paired clients and settings on disk.
        var needsSave = loaded is null;
        var config = loaded ?? new ConsoleConfig();
        if (string.IsNullOrWhiteSpace(config.ServerName))
        {
            config.ServerName = Environment.MachineName;
            needsSave = true;
        }

        if (config.Port <= 0)
        {
            config.Port = 47999;
            needsSave = true;
        }

        // For example, 48000 falls inside the excluded range and becomes the default, while 48011
        // is kept.
        if (config.DiscoveryPort <= 0 || config.DiscoveryPort is >= 47998 and <= 48010)
        {
            config.DiscoveryPort = 48098;
            needsSave = true;
        }

        if (string.IsNullOrWhiteSpace(config.SunshineHostUuid))
        {
            var detected = TryDetectSunshineUuid(_sunshineStateCandidates);
            if (!string.IsNullOrWhiteSpace(detected))
            {
                config.SunshineHostUuid = detected;
                needsSave = true;
            }
        }

        if (needsSave && !unreadable)
        {
            try
            {
                AtomicFileWriter.WriteText(_configPath, JsonSerializer.Serialize(config, JsonOpts));
            }
            catch
            {
                // Non-critical; fall back to in-memory defaults.
            }
        }

        return config;
    }

    /// <summary>
    /// Fixed absolute folders plus folders under the machine-wide and per-user application data
    /// directories.
    /// </summary>
    private static string[] DefaultSunshineStatePaths()
    {
        // Keep this list aligned with ApolloSidecarService candidate paths.
        return
        [
            @"C:\Program Files\Sunshine\config\sunshine_state.json",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Sunshine", "sunshine_state.json"),
            @"C:\Program Files\Apollo\config\sunshine_state.json",
            @"C:\Program Files\PC Console\apollo\config\sunshine_state.json",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PcConsole", "apollo", "sunshine_state.json"),
        ];
    }
}
