/*
 * Holds the known game platforms in a fixed order and answers lookups over them. It finds which
 * platform owns a game, which platform owns a running process name, and which launcher processes
 * to target for a platform. The constructor builds a case-insensitive process-name index and a
 * deduplicated list of all launcher processes once. Neither changes afterwards. Default is a
 * shared instance of ten built-in platforms with Steam first. Order matters because ResolveForGame
 * returns the first match and the process index keeps the first owner.
 */
using TvGameLauncher.Core.Models;

using System.Text.RegularExpressions;

namespace TvGameLauncher.Core.Platforms;

public sealed partial class PlatformRegistry
{
    /// <summary>
    /// Built once, when the type is first accessed, and shared by every caller that does not pass
    /// its own registry.
    /// </summary>
    public static PlatformRegistry Default { get; } = CreateDefault();

    public IReadOnlyList<IGamePlatform> Platforms { get; }

    public IReadOnlyList<string> AllLauncherProcesses { get; }

    private readonly Dictionary<string, IGamePlatform> _byProcessName =
        new(StringComparer.OrdinalIgnoreCase);

    public PlatformRegistry(IEnumerable<IGamePlatform> platforms)
    {
        Platforms = platforms.ToArray();
        var all = new List<string>();
        foreach (var p in Platforms)
        {
            foreach (var proc in p.LauncherProcesses)
            {
                // TryAdd keeps the first platform that lists a process name. A later platform
                // listing the same name still adds it to AllLauncherProcesses, but
                // FindByProcessName returns the earlier platform.
                _byProcessName.TryAdd(proc, p);
                all.Add(proc);
            }
        }

        // Duplicates are dropped ignoring case, and the first spelling seen is the one kept.
        AllLauncherProcesses = all.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// An exact, case-insensitive Id match on the trimmed Launcher comes first. If no Id matches,
    /// the MatchesGame scan runs. With built-in GamePlatform instances that scan also compares
    /// Launcher to Id, so an unknown value such as "itch" resolves to null.
    /// </summary>
    public IGamePlatform? ResolveForGame(GameEntry game)
    {
        if (!string.IsNullOrWhiteSpace(game.Launcher))
        {
            var key = game.Launcher.Trim();
            var match = Platforms.FirstOrDefault(p =>
                p.Id.Equals(key, StringComparison.OrdinalIgnoreCase));

            if (match != null)
            {
                return match;
            }
        }

        // The first platform whose MatchesGame accepts wins. For example, a game named "Epic
        // Battlefield" hits the EA hint (Battlefield) before Epic's, so it resolves to EA.
        return Platforms.FirstOrDefault(p => p.MatchesGame(game));
    }

    public IGamePlatform? FindByProcessName(string processName)
    {
        return _byProcessName.TryGetValue(processName, out var p) ? p : null;
    }

    /// <summary>
    /// Null or Steam gets every launcher process. Any other platform gets its own processes plus
    /// those of every secondary publisher launcher. With the defaults, "epic" yields
    /// EpicGamesLauncher, UbisoftConnect, upc, Launcher, SocialClubHelper, REDprelauncher and
    /// REDlauncher.
    /// </summary>
    public IReadOnlyList<string> GetTargetLauncherProcesses(IGamePlatform? platform)
    {
        // This is a type check, so only a SteamPlatform instance qualifies. A plain GamePlatform
        // whose Id is "steam" would take the narrower path.
        if (platform == null || platform is SteamPlatform)
        {
            return AllLauncherProcesses;
        }

        var extra = Platforms
            .Where(p => p.IsSecondaryPublisherLauncher)
            .SelectMany(p => p.LauncherProcesses);

        return platform.LauncherProcesses
            .Concat(extra)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static PlatformRegistry CreateDefault()
    {
        // List order is lookup priority. Steam is first, and Ubisoft, Rockstar and REDlauncher are
        // flagged as secondary publisher launchers.
        return new PlatformRegistry(new IGamePlatform[]
        {
            new SteamPlatform(),
            new GamePlatform(
                "ea",
                "EA App",
                new Dictionary<string, string>
                {
                    ["EADesktop"] = "EA App",
                    ["EALauncher"] = "EA App",
                    ["Origin"] = "EA Origin",
                },
                trayWakeUri: "origin2://",
                uriPrefix: "origin2://",
                hintRegex: EaHintRegex()),
            new GamePlatform(
                "epic",
                "Epic Games",
                new Dictionary<string, string>
                {
                    ["EpicGamesLauncher"] = "Epic Games",
                },
                trayWakeUri: "com.epicgames.launcher://",
                uriPrefix: "com.epicgames.launcher://",
                hintRegex: EpicHintRegex()),
            new GamePlatform(
                "ubisoft",
                "Ubisoft Connect",
                new Dictionary<string, string>
                {
                    ["UbisoftConnect"] = "Ubisoft Connect",
                    ["upc"] = "Ubisoft Connect",
                },
                uriPrefix: "uplay://",
                hintRegex: UbisoftHintRegex(),
                isSecondaryPublisherLauncher: true),
            new GamePlatform(
                "gog",
                "GOG Galaxy",
                new Dictionary<string, string>
                {
                    ["GalaxyClient"] = "GOG Galaxy",
                },
                uriPrefix: "goggalaxy://",
                hintRegex: GogHintRegex()),
            new GamePlatform(
                "rockstar",
                "Rockstar Games",
                new Dictionary<string, string>
                {
                    ["Launcher"] = "Rockstar Games",
                    ["SocialClubHelper"] = "Rockstar Games",
                },
                hintRegex: RockstarHintRegex(),
                isSecondaryPublisherLauncher: true),
            new GamePlatform(
                "battlenet",
                "Battle.net",
                new Dictionary<string, string>
                {
                    ["Battle.net"] = "Battle.net",
                },
                uriPrefix: "battlenet://",
                hintRegex: BattleNetHintRegex()),
            new GamePlatform(
                "xbox",
                "Xbox",
                new Dictionary<string, string>
                {
                    ["XboxPcApp"] = "Xbox",
                },
                uriPrefix: "shell:AppsFolder\\"),
            new GamePlatform(
                "redlauncher",
                "REDlauncher",
                new Dictionary<string, string>
                {
                    ["REDprelauncher"] = "REDlauncher",
                    ["REDlauncher"] = "REDlauncher",
                },
                isSecondaryPublisherLauncher: true),
            new GamePlatform(
                "riot",
                "Riot Games",
                new Dictionary<string, string>
                {
                    ["Riot Client"] = "Riot Client",
                    ["RiotClientUx"] = "Riot Client",
                    ["RiotClientServices"] = "Riot Client",
                },
                hintRegex: RiotHintRegex()),
        });
    }

    /// <summary>
    /// Word-bounded, case-insensitive alternatives; "FC\s*\d+" accepts both "FC 24" and "FC24".
    /// Short tokens such as "EA" match any standalone word, including a folder name inside
    /// InstallDir.
    /// </summary>
    [GeneratedRegex(@"\b(EA|FIFA|FC\s*\d+|Electronic Arts|Origin|Battlefield|Need for Speed|Star Wars|Sims|Mass Effect|Dragon Age)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex EaHintRegex();

    [GeneratedRegex(@"\b(Ubisoft|Assassin|Far Cry|Watch Dogs|Rainbow Six|Anno|Rayman|Trackmania)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex UbisoftHintRegex();

    [GeneratedRegex(@"\b(Epic|Fortnite|Rocket League|Alan Wake)\b", RegexOptions.IgnoreCase)]
    private static partial Regex EpicHintRegex();

    [GeneratedRegex(@"\b(Rockstar|GTA|Grand Theft Auto|Red Dead)\b", RegexOptions.IgnoreCase)]
    private static partial Regex RockstarHintRegex();

    [GeneratedRegex(@"\b(Diablo|Overwatch|Warcraft|StarCraft|Call of Duty|Hearthstone)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex BattleNetHintRegex();

    /// <summary>
    /// Unlike the other hints, this has no word boundaries and matches the literal phrase "GOG
    /// Galaxy" anywhere in the name or path.
    /// </summary>
    [GeneratedRegex(@"GOG Galaxy", RegexOptions.IgnoreCase)]
    private static partial Regex GogHintRegex();

    [GeneratedRegex(@"\b(Riot|League of Legends|VALORANT|Teamfight Tactics|Legends of Runeterra)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex RiotHintRegex();
}
