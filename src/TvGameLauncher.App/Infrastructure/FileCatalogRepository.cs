/*
 * Keeps the launcher's game catalog cache, library overrides and active-session snapshot as JSON
 * files under the base directory, reads resolution settings and the current launch id from the
 * optional games directory, and writes two Jinja template files into the optional config directory
 * whenever a catalog is saved. Every read swallows errors and falls back to null, empty or a
 * default, so a missing or corrupt file behaves like an absent one. The two catalog writers,
 * SaveCatalog and RecordGameLaunched, run their read-modify-write under one lock. Both keep the
 * newest last_played and re-sort entries before writing through AtomicFileWriter.
 */
using System.Text;
using System.Text.Json;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Library;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.App.Infrastructure;

public sealed partial class FileCatalogRepository : ICatalogRepository, ICatalogWriter
{
    /// <summary>
    /// The template files are written without a byte order mark, so the first template line starts
    /// with plain text.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);
    private readonly string _cachePath;
    private readonly string _overridesPath;
    private readonly string _haSettingsPath;
    private readonly string _haStatusPath;
    private readonly string _haTemplatesDir;
    private readonly string _sessionSnapshotPath;
    private readonly MoonlightSettingsStore? _settingsStore;
    private readonly ILauncherLogger? _log;
    /// <summary>
    /// Serialises the catalog read-merge-write sequences, so a launch record and a full save on
    /// this instance cannot interleave and lose each other's changes; LoadCatalog itself takes no
    /// lock.
    /// </summary>
    private readonly object _catalogLock = new();
    /// <summary>
    /// Shared by the catalog, overrides and snapshot: property names are matched case-insensitively
    /// on read and written indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>
    /// An empty haGamesDir leaves the settings and status paths empty, and File.Exists("") is
    /// false, so those readers return their defaults; an empty haConfigDir turns off template
    /// writing.
    /// </summary>
    public FileCatalogRepository(string baseDir, string haGamesDir = "", MoonlightSettingsStore? settingsStore = null, string haConfigDir = "", ILauncherLogger? log = null)
    {
        _cachePath = Path.Combine(baseDir, "games_cache.json");
        _overridesPath = Path.Combine(baseDir, "library_overrides.json");
        _sessionSnapshotPath = Path.Combine(baseDir, "active_session.json");
        _haSettingsPath = string.IsNullOrWhiteSpace(haGamesDir) ? "" : Path.Combine(haGamesDir, "moonlight_settings.json");
        _haStatusPath = string.IsNullOrWhiteSpace(haGamesDir) ? "" : Path.Combine(haGamesDir, "status.json");
        _haTemplatesDir = string.IsNullOrWhiteSpace(haConfigDir) ? "" : Path.Combine(haConfigDir, "custom_templates");
        _settingsStore = settingsStore;
        _log = log;
    }

    public GameEntry? ResolveGame(string query)
    {
        // Strips surrounding whitespace and then any leading or trailing quote characters, so
        // "'Hades'" becomes Hades.
        var q = query.Trim().Trim('"', '\'');
        if (string.IsNullOrWhiteSpace(q))
        {
            return null;
        }

        var catalog = LoadCatalog();
        if (catalog != null)
        {
            // Tries matches in falling strictness: exact id, exact name of an installed game,
            // exact name of any game, name substring of an installed game, then substring of any
            // game. For query "doom", an uninstalled "Doom" is found at the third step before an
            // installed "DOOM Eternal" is found by substring.
            var match = catalog.Games.FirstOrDefault(g => g.Id.Equals(q, StringComparison.OrdinalIgnoreCase))
                          ?? catalog.Games.FirstOrDefault(g => g.Installed && g.Name.Equals(q, StringComparison.OrdinalIgnoreCase))
                          ?? catalog.Games.FirstOrDefault(g => g.Name.Equals(q, StringComparison.OrdinalIgnoreCase))
                          ?? catalog.Games.FirstOrDefault(g => g.Installed && g.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                          ?? catalog.Games.FirstOrDefault(g => g.Name.Contains(q, StringComparison.OrdinalIgnoreCase));

            if (match != null)
            {
                return match;
            }
        }

        // A well-formed GUID that matches nothing in the catalog still resolves, to a placeholder
        // whose Id and Name are both the query.
        if (GuidRegex().IsMatch(q))
        {
            return new GameEntry { Id = q, Name = q };
        }

        return null;
    }

    public int GetCachedGameCount()
    {
        // Zero when the cache file is missing or cannot be parsed.
        return LoadCatalog()?.Count ?? 0;
    }

    public Resolution GetTargetVddResolution()
    {
        // A settings store, when given, takes precedence, and the JSON file is read only without
        // one.
        if (_settingsStore != null)
        {
            return _settingsStore.GetTargetResolution();
        }
        try
        {
            if (File.Exists(_haSettingsPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(_haSettingsPath, Encoding.UTF8));
                // Both values must be integers within 1280–7680 by 720–4320; a stored 1024x768, a
                // missing field or a string value all fall through to Resolution.Default.
                if (doc.RootElement.TryGetProperty("width", out var width) &&
                    doc.RootElement.TryGetProperty("height", out var height) &&
                    width.TryGetInt32(out var parsedWidth) &&
                    height.TryGetInt32(out var parsedHeight) &&
                    parsedWidth is >= 1280 and <= 7680 &&
                    parsedHeight is >= 720 and <= 4320)
                {
                    return new Resolution(parsedWidth, parsedHeight);
                }
            }
        }
        catch
        {
            // keep default
        }

        return Resolution.Default;
    }

    public string ReadCurrentLaunchId()
    {
        try
        {
            if (File.Exists(_haStatusPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(_haStatusPath, Encoding.UTF8));
                // Only a string launch_id counts; a numeric or missing one yields an empty string.
                if (doc.RootElement.TryGetProperty("launch_id", out var launchId) && launchId.ValueKind == JsonValueKind.String)
                {
                    return launchId.GetString() ?? "";
                }
            }
        }
        catch
        {
            // keep default
        }

        return "";
    }

    public void SaveActiveSessionSnapshot(ActiveSession? session)
    {
        try
        {
            // A null session removes the snapshot, so a later TryLoadStaleSessionSnapshot reports
            // nothing stale.
            if (session == null)
            {
                if (File.Exists(_sessionSnapshotPath))
                {
                    File.Delete(_sessionSnapshotPath);
                }
                return;
            }

            // The snake_case keys must match those read back in TryLoadStaleSessionSnapshot;
            // install_dir, phase and started_at_utc are written but not read there.
            var payload = new
            {
                session_id = session.SessionId,
                game_id = session.GameId,
                game_name = session.GameName,
                pid = session.Pid,
                process_name = session.ProcessName,
                install_dir = session.InstallDir,
                phase = session.Phase.ToString(),
                started_at_utc = session.StartedAtUtc.ToString("o"),
            };

            var json = JsonSerializer.Serialize(payload, JsonOpts);
            // Atomic temp+rename so a reader never sees a torn file.
            AtomicFileWriter.WriteText(_sessionSnapshotPath, json);
        }
        catch
        {
            // Best-effort snapshot only.
        }
    }

    /// <summary>
    /// Returns true whenever the file parses as JSON, even if fields are missing; missing or
    /// wrongly typed fields become an empty string or pid 0, while a pid number that does not fit
    /// Int32 throws and makes it return false.
    /// </summary>
    public bool TryLoadStaleSessionSnapshot(out StaleSessionSnapshot? snapshot)
    {
        snapshot = null;
        try
        {
            if (!File.Exists(_sessionSnapshotPath))
            {
                return false;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(_sessionSnapshotPath, Encoding.UTF8));
            var root = doc.RootElement;

            var sessionId = root.TryGetProperty("session_id", out var sid) && sid.ValueKind == JsonValueKind.String ? sid.GetString() ?? "" : "";
            var gameId = root.TryGetProperty("game_id", out var gid) && gid.ValueKind == JsonValueKind.String ? gid.GetString() ?? "" : "";
            var gameName = root.TryGetProperty("game_name", out var gname) && gname.ValueKind == JsonValueKind.String ? gname.GetString() ?? "" : "";
            var pid = root.TryGetProperty("pid", out var pidEl) && pidEl.ValueKind == JsonValueKind.Number ? pidEl.GetInt32() : 0;
            var processName = root.TryGetProperty("process_name", out var procEl) && procEl.ValueKind == JsonValueKind.String ? procEl.GetString() ?? "" : "";

            snapshot = new StaleSessionSnapshot(sessionId, gameId, gameName, pid, processName);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public GameCatalog? LoadPreviousCatalog() => LoadCatalog();

    public LibraryOverrides? LoadOverrides()
    {
        try
        {
            if (!File.Exists(_overridesPath))
            {
                return null;
            }

            var json = File.ReadAllText(_overridesPath, Encoding.UTF8);
            return JsonSerializer.Deserialize<LibraryOverrides>(json, JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    public void SaveCatalog(GameCatalog catalog)
    {
        lock (_catalogLock)
        {
            // The cached copy is read inside the lock, so a last_played stored by
            // RecordGameLaunched just before is not overwritten by an older scan.
            var existing = LoadCatalog();
            MergePlaytimesFromExisting(existing, catalog);
            var json = JsonSerializer.Serialize(catalog, JsonOpts);
            AtomicFileWriter.WriteText(_cachePath, json);
        }

        // Runs outside the lock and uses the incoming catalog as merged, including games just
        // re-sorted.
        TryUpdateAlexaTemplates(catalog);
    }

    /// <summary>
    /// When the persisted catalog has a newer ISO <c>last_played</c> for a game than the incoming one,
    /// keep the persisted value and re-sort.
    /// </summary>
    private void MergePlaytimesFromExisting(GameCatalog? existing, GameCatalog catalog)
    {
        if (existing == null || existing.Games.Count == 0 || catalog.Games.Count == 0)
        {
            return;
        }

        // Ids are compared case-insensitively; entries with a blank id or no last_played are
        // skipped, and for duplicate ids the later entry wins.
        var previousById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var game in existing.Games)
        {
            if (!string.IsNullOrWhiteSpace(game.Id) && !string.IsNullOrWhiteSpace(game.LastPlayed))
            {
                previousById[game.Id] = game.LastPlayed;
            }
        }

        var changed = false;
        foreach (var game in catalog.Games)
        {
            if (!previousById.TryGetValue(game.Id, out var previous))
            {
                continue;
            }
            // Keeps the stored stamp when IsNewerIsoTimestamp ranks it newer than the incoming
            // one, for example a launch recorded after the scan that produced this catalog began.
            if (LibraryScannerHelpers.IsNewerIsoTimestamp(previous, game.LastPlayed))
            {
                game.LastPlayed = previous;
                changed = true;
            }
        }

        if (changed)
        {
            // Re-sorting is done only when a stamp changed, because the last-played order can
            // change only then.
            catalog.Games = SortGames(catalog.Games);
        }
    }

    /// <summary>
    /// Persist a launch into the catalog cache so the library's "Last played" sort reflects it
    /// before the next scan. Best-effort — a catalog read/write failure is only logged.
    /// </summary>
    public void RecordGameLaunched(string gameId, DateTime playedAtUtc)
    {
        if (string.IsNullOrWhiteSpace(gameId))
        {
            return;
        }

        // Local and Unspecified kinds are converted with ToUniversalTime, which treats Unspecified
        // as local; the "o" form of a UTC value ends in Z, matching the stamps compared elsewhere.
        var stamp = (playedAtUtc.Kind == DateTimeKind.Utc ? playedAtUtc : playedAtUtc.ToUniversalTime())
            .ToString("o");
        try
        {
            lock (_catalogLock)
            {
                var catalog = LoadCatalog();
                // Without a cache or a matching entry, the launch is not recorded; the next scan
                // is left to supply it.
                if (catalog == null || catalog.Games.Count == 0)
                {
                    return;
                }

                var entry = catalog.Games.FirstOrDefault(g => g.Id.Equals(gameId, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                {
                    return;
                }

                // An equal or older stamp leaves the file untouched, so repeated calls with the
                // same time write nothing.
                if (!LibraryScannerHelpers.IsNewerIsoTimestamp(stamp, entry.LastPlayed))
                {
                    return;
                }

                entry.LastPlayed = stamp;
                catalog.Games = SortGames(catalog.Games);
                var json = JsonSerializer.Serialize(catalog, JsonOpts);
                AtomicFileWriter.WriteText(_cachePath, json);
            }
        }
        catch (Exception ex)
        {
            _log?.Log("catalog", $"WARN: Failed to persist last_played for '{gameId}': {ex.Message}");
        }
    }

    /// <summary>
    /// Installed games come first, then newest last_played, then name. Ordinal descending order
    /// works because round-trip UTC strings of equal form sort chronologically, and a null stamp
    /// sorts as "" after every dated game.
    /// </summary>
    private static List<GameEntry> SortGames(IEnumerable<GameEntry> games)
    {
        return games
            .OrderByDescending(g => g.Installed)
            .ThenByDescending(g => g.LastPlayed ?? "", StringComparer.Ordinal)
            .ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private void TryUpdateAlexaTemplates(GameCatalog catalog)
    {
        // The template directory is never created here; without it, saves simply skip template
        // output.
        if (string.IsNullOrWhiteSpace(_haTemplatesDir) || !Directory.Exists(_haTemplatesDir))
        {
            return;
        }

        try
        {
            var catalogLines = new List<string>();
            var nameLines = new List<string>();
            foreach (var game in catalog.Games)
            {
                // The catalog list holds only installed games, while the name lookup below covers
                // every game.
                if (game.Installed)
                {
                    catalogLines.Add($"- {game.Name} (id: {game.Id})");
                }

                // Backslashes are doubled before quotes are escaped, so a name A"B becomes A\"B
                // and an existing backslash is not escaped twice.
                var id = (game.Id ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
                var name = (game.Name ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
                nameLines.Add($"  \"{id}\": \"{name}\"");
            }

            File.WriteAllText(Path.Combine(_haTemplatesDir, "pc_games_catalog.jinja"), string.Join("\n", catalogLines) + "\n", Utf8NoBom);
            // Builds a macro holding a dictionary literal from id to name; the id is trimmed
            // before lookup, and an unknown id yields an empty string.
            var nameLookup = "{% macro resolve_game_name(game_id) -%}\n"
                             + "{%- set names = {\n"
                             + string.Join(",\n", nameLines)
                             + "\n} -%}\n"
                             + "{{- names.get(game_id | string | trim, '') -}}"
                             + "{%- endmacro %}\n";
            File.WriteAllText(Path.Combine(_haTemplatesDir, "pc_games_names.jinja"), nameLookup, Utf8NoBom);
        }
        catch
        {
            // Best-effort Alexa aliases.
        }
    }

    /// <summary>
    /// Any read or parse error returns null, which every caller treats the same as no cache.
    /// </summary>
    private GameCatalog? LoadCatalog()
    {
        try
        {
            if (!File.Exists(_cachePath))
            {
                return null;
            }

            var json = File.ReadAllText(_cachePath, Encoding.UTF8);
            return JsonSerializer.Deserialize<GameCatalog>(json, JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Matches only the bare 8-4-4-4-12 hex form, without braces or surrounding text.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$")]
    private static partial System.Text.RegularExpressions.Regex GuidRegex();
}
