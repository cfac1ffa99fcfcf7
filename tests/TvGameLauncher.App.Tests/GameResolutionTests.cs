/*
 * Writes a throwaway games_cache.json to a temp folder and checks
 * FileCatalogRepository.ResolveGame: ids match regardless of case, the installed entry wins among
 * exact name matches, quotes and spaces are trimmed before a part-of-name match, a GUID comes back
 * as an id though no entry has it, and no match gives null.
 */
using TvGameLauncher.App.Infrastructure;
using Xunit;

namespace TvGameLauncher.App.Tests;

/// <summary>The launch's catalog lookup (job 4) in the data folder's games_cache.json.</summary>
public sealed class GameResolutionTests
{
    [Fact]
    public void AGameIsFoundByIdThenExactNameThenPartOfTheNameAndAGuidPassesThrough()
    {
        string dir = Directory.CreateTempSubdirectory("tvgl-catalog-").FullName;
        try
        {
            // Both Doom entries differ only in installed, so the exact-name assertion shows which
            // one wins.
            File.WriteAllText(Path.Combine(dir, "games_cache.json"), """
                { "count": 4, "games": [
                  { "id": "old-doom", "name": "Doom", "installed": false },
                  { "id": "doom-2016", "name": "Doom", "installed": true },
                  { "id": "steam-570", "name": "Dota 2", "installed": true },
                  { "id": "epic-fn", "name": "Fortnite Battle Royale", "installed": true } ] }
                """);
            var catalog = new FileCatalogRepository(dir);

            // An upper-case query against a lower-case id, so id matching must ignore case.
            Assert.Equal("steam-570", catalog.ResolveGame("STEAM-570")?.Id);
            Assert.Equal("doom-2016", catalog.ResolveGame("doom")?.Id);          // the installed one of two exact names
            Assert.Equal("epic-fn", catalog.ResolveGame(" \"battle\" ")?.Id);    // quotes trimmed, part of the name
            Assert.Equal("3f2504e0-4f89-11d3-9a0c-0305e82c3301", catalog.ResolveGame("3f2504e0-4f89-11d3-9a0c-0305e82c3301")?.Id);
            Assert.Null(catalog.ResolveGame("Nope"));
        }
        finally
        {
            // This runs even when an assertion throws, so no temp folder is left behind.
            Directory.Delete(dir, recursive: true);
        }
    }
}
