using System.Globalization;
using Microsoft.Data.Sqlite;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Library;

namespace TvGameLauncher.App.Infrastructure;

/// <summary>
/// Reads GOG Galaxy's local <c>storage.db</c> SQLite database for per-game playtime
/// (<c>GameTimes</c>) and last-played dates (<c>LastPlayedDates</c>).
///
/// - release keys are <c>"gog_&lt;productId&gt;"</c>
/// - <c>GameTimes.minutesInGame</c> is minutes; the largest value per product is kept and stored as seconds
/// - <c>LastPlayedDates.lastPlayedDate</c> is normalised to round-trip UTC ISO form
///
/// A direct read-only open is tried first; on a SQLite failure the database is read from a
/// shared-read temp copy instead.
/// </summary>
public sealed class GogGalaxySqliteStatsReader : IGogGalaxyStatsReader
{
    private const string GogReleaseKeyPrefix = "gog_";
    /// <summary>
    /// This cap keeps the conversion of minutes to seconds from overflowing long.
    /// </summary>
    private const long MaxMinutes = long.MaxValue / 60;

    private readonly ILauncherLogger? _log;

    public GogGalaxySqliteStatsReader(ILauncherLogger? log = null)
    {
        _log = log;
    }

    public IReadOnlyDictionary<string, PlatformGameStats> ReadStats(string dbPath)
    {
        var result = new Dictionary<string, PlatformGameStats>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
        {
            return result;
        }

        try
        {
            ReadFromDatabase(dbPath, result);
        }
        catch (SqliteException ex)
        {
            // A SQLite error such as a lock or busy database triggers a retry on a private copy;
            // other exceptions are only logged.
            if (!TryReadViaTempCopy(dbPath, result))
            {
                _log?.Log("sync", $"WARN: [native:gog] Could not read GOG Galaxy DB '{dbPath}': {ex.Message}");
            }
        }
        catch (Exception ex)
        {
            _log?.Log("sync", $"WARN: [native:gog] Could not read GOG Galaxy DB '{dbPath}': {ex.Message}");
        }

        return result;
    }

    private static void ReadFromDatabase(string dbPath, Dictionary<string, PlatformGameStats> result)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            // Read-only; pooling off so the handle is closed promptly; short busy timeout.
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 2,
        };

        using var conn = new SqliteConnection(builder.ToString());
        conn.Open();

        var secondsByGame = ReadPlaytimes(conn);
        var lastPlayedByGame = ReadLastPlayedDates(conn);

        var gameIds = new HashSet<string>(secondsByGame.Keys, StringComparer.OrdinalIgnoreCase);
        gameIds.UnionWith(lastPlayedByGame.Keys);

        foreach (var gameId in gameIds)
        {
            secondsByGame.TryGetValue(gameId, out var playtimeSec);
            lastPlayedByGame.TryGetValue(gameId, out var lastPlayed);
            // Games with neither playtime nor a date are dropped, so every entry carries at least
            // one value.
            if (playtimeSec > 0 || !string.IsNullOrWhiteSpace(lastPlayed))
            {
                result[gameId] = new PlatformGameStats(lastPlayed, playtimeSec);
            }
        }
    }

    private bool TryReadViaTempCopy(string dbPath, Dictionary<string, PlatformGameStats> result)
    {
        // A unique folder per attempt keeps parallel reads from colliding, and deleting the whole
        // folder also removes any -shm file SQLite creates.
        var tempDir = Path.Combine(Path.GetTempPath(), $"pcconsole-gogdb-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(tempDir);
            var destination = Path.Combine(tempDir, Path.GetFileName(dbPath));
            CopySharedFile(dbPath, destination);

            // Copy the WAL companion file too when present.
            var walSource = dbPath + "-wal";
            if (File.Exists(walSource))
            {
                try
                {
                    CopySharedFile(walSource, destination + "-wal");
                }
                catch (FileNotFoundException)
                {
                    // race: file went away between check and open
                }
            }

            ReadFromDatabase(destination, result);
            return true;
        }
        catch (Exception ex)
        {
            _log?.Log("sync", $"WARN: [native:gog] Temp-copy fallback failed for '{dbPath}': {ex.Message}");
            return false;
        }
        finally
        {
            try
            {
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
            }
            catch
            {
                // best-effort temp cleanup
            }
        }
    }

    private static void CopySharedFile(string sourcePath, string destPath)
    {
        // Open the source with full sharing so a still-running GOG Galaxy process doesn't block us.
        using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var dest = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);
        source.CopyTo(dest);
    }

    private static Dictionary<string, long> ReadPlaytimes(SqliteConnection conn)
    {
        var secondsByGame = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                              SELECT releaseKey, MAX(minutesInGame)
                              FROM GameTimes
                              WHERE releaseKey LIKE 'gog_%' AND minutesInGame > 0
                              GROUP BY releaseKey
                              """;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                if (reader.IsDBNull(0) || reader.IsDBNull(1))
                {
                    continue;
                }

                var gameId = ExtractGogGameId(reader.GetString(0));
                var minutes = reader.GetInt64(1);
                if (string.IsNullOrWhiteSpace(gameId) || minutes <= 0)
                {
                    continue;
                }

                // Multiplying by 60 stores the value as seconds, e.g. 90 minutes becomes 5400.
                var seconds = Math.Min(minutes, MaxMinutes) * 60L;
                if (!secondsByGame.TryGetValue(gameId, out var current) || seconds > current)
                {
                    secondsByGame[gameId] = seconds;
                }
            }
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 1)
        {
            // Table absent on some builds — leave playtime empty rather than failing the adapter.
        }

        return secondsByGame;
    }

    private static Dictionary<string, string> ReadLastPlayedDates(SqliteConnection conn)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                              SELECT gameReleaseKey, lastPlayedDate
                              FROM LastPlayedDates
                              WHERE gameReleaseKey LIKE 'gog_%' AND lastPlayedDate IS NOT NULL
                              """;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                if (reader.IsDBNull(0) || reader.IsDBNull(1))
                {
                    continue;
                }

                var gameId = ExtractGogGameId(reader.GetString(0));
                var lastPlayed = TryParseGalaxyUtcTimestamp(reader.GetString(1));
                if (string.IsNullOrWhiteSpace(gameId) || string.IsNullOrWhiteSpace(lastPlayed))
                {
                    continue;
                }

                // Several rows for one product keep the newest date.
                if (!result.TryGetValue(gameId, out var existing) ||
                    LibraryScannerHelpers.IsNewerIsoTimestamp(lastPlayed, existing))
                {
                    result[gameId] = lastPlayed;
                }
            }
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 1)
        {
            // Table absent on some builds — leave last-played empty rather than failing the adapter.
        }

        return result;
    }

    /// <summary>
    /// Galaxy stores <c>lastPlayedDate</c> as text (often naive UTC, sometimes with an
    /// offset). Normalise to the launcher's round-trip UTC ISO form; a string without an offset
    /// is treated as UTC. Dates before 2000 are ignored.
    /// </summary>
    internal static string? TryParseGalaxyUtcTimestamp(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // AssumeUniversal treats a string without an offset as UTC; AdjustToUniversal converts an
        // offset time, so "2023-05-01 10:00:00+02:00" becomes 08:00Z.
        if (DateTimeOffset.TryParse(
                raw.Trim(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsed))
        {
            // Dates before 2000 are treated as placeholders rather than real plays.
            if (parsed.UtcDateTime.Year < 2000)
            {
                return null;
            }

            return parsed.UtcDateTime.ToString("o");
        }

        return null;
    }

    /// <summary>
    /// <c>releaseKey</c> is <c>gog_&lt;productId&gt;</c>; returns the trimmed part after the prefix.
    /// </summary>
    private static string? ExtractGogGameId(string releaseKey)
    {
        if (string.IsNullOrWhiteSpace(releaseKey))
        {
            return null;
        }

        var trimmed = releaseKey.Trim();
        // The prefix is matched case-insensitively; "gog_ 123 " yields "123", and "gog_" alone
        // yields null.
        if (!trimmed.StartsWith(GogReleaseKeyPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var remainder = trimmed[GogReleaseKeyPrefix.Length..].Trim();
        return string.IsNullOrWhiteSpace(remainder) ? null : remainder;
    }
}
