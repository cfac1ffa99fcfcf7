using TvGameLauncher.Core.Library;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Abstractions;

/// <summary>Read side of the game catalog and the active-session snapshot.</summary>
public interface ICatalogRepository
{
    GameEntry? ResolveGame(string query);
    int GetCachedGameCount();
    Resolution GetTargetVddResolution();
    string ReadCurrentLaunchId();
    void SaveActiveSessionSnapshot(ActiveSession? session);
    bool TryLoadStaleSessionSnapshot(out StaleSessionSnapshot? snapshot);
    void RecordGameLaunched(string gameId, DateTime playedAtUtc);
}

/// <summary>Write side of the catalog used by the library sync.</summary>
public interface ICatalogWriter
{
    GameCatalog? LoadPreviousCatalog();
    LibraryOverrides? LoadOverrides();
    void SaveCatalog(GameCatalog catalog);
}
