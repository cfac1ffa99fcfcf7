namespace TvGameLauncher.Core.Library;

/// <summary>A source of the game catalog (native scanners or Playnite).</summary>
public interface ILibraryProvider
{
    string Id { get; }

    Task<LibrarySyncResult> SyncAsync(LibrarySyncOptions options, CancellationToken ct);
}

/// <summary>Reads per-game play statistics from the GOG Galaxy database, keyed by its release key.</summary>
public interface IGogGalaxyStatsReader
{
    IReadOnlyDictionary<string, PlatformGameStats> ReadStats(string dbPath);
}
