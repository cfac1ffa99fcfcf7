/*
 * Describes a launcher platform entirely through data: an id, a display name, a map from launcher
 * process names to labels, and an optional URI prefix, hint regex and tray-wake URI. A game is
 * matched first by its explicit Launcher field, then by launch-URI prefix, then by the hint regex
 * over its name and install directory. Launching opens the game's URI through IProcessSystem. The
 * virtual members let subclasses such as SteamPlatform change window handling and launching.
 */
using System.Text.RegularExpressions;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Platforms;

public class GamePlatform : IGamePlatform
{
    private readonly IReadOnlyDictionary<string, string> _processLabels;
    private readonly Regex? _hintRegex;
    private readonly string? _uriPrefix;

    public string Id { get; }

    public string DisplayName { get; }

    public IReadOnlyList<string> LauncherProcesses { get; }

    public string? TrayWakeUri { get; }

    /// <summary>Secondary install target only — not the game's main launcher process.</summary>
    public bool IsSecondaryPublisherLauncher { get; }

    public GamePlatform(
        string id,
        string displayName,
        IReadOnlyDictionary<string, string> processLabels,
        string? trayWakeUri = null,
        string? uriPrefix = null,
        Regex? hintRegex = null,
        bool isSecondaryPublisherLauncher = false)
    {
        Id = id;
        DisplayName = displayName;
        // The copy uses a case-insensitive comparer, so "eadesktop" finds the "EADesktop" label.
        // Two input keys that differ only in case make this constructor throw ArgumentException.
        _processLabels = new Dictionary<string, string>(processLabels, StringComparer.OrdinalIgnoreCase);
        LauncherProcesses = _processLabels.Keys.ToArray();
        TrayWakeUri = trayWakeUri;
        _uriPrefix = uriPrefix;
        _hintRegex = hintRegex;
        IsSecondaryPublisherLauncher = isSecondaryPublisherLauncher;
    }

    public virtual bool AllowRestoreMinimizedLauncher => true;

    public virtual bool MatchesGame(GameEntry game)
    {
        // An explicit Launcher decides the result on its own. If it names another platform, this
        // returns false even when the URI or the name hints would match.
        if (!string.IsNullOrWhiteSpace(game.Launcher))
        {
            return string.Equals(game.Launcher.Trim(), Id, StringComparison.OrdinalIgnoreCase);
        }

        if (!string.IsNullOrEmpty(_uriPrefix) &&
            !string.IsNullOrWhiteSpace(game.LaunchUri) &&
            game.LaunchUri.StartsWith(_uriPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (_hintRegex != null)
        {
            // Name and InstallDir are joined with a space, and null parts concatenate as empty
            // text. The regex can therefore hit on either the title or the folder path.
            var haystack = game.Name + " " + game.InstallDir;
            if (_hintRegex.IsMatch(haystack))
            {
                return true;
            }
        }

        return false;
    }

    public virtual string? GetLabelForProcess(string processName)
    {
        return _processLabels.TryGetValue(processName, out var label) ? label : null;
    }

    public virtual bool CanPresentLauncherWindow(VisibleWindowInfo window, bool isNewWindow) => true;

    public virtual bool TryLaunch(GameEntry game, IProcessSystem processes, ILauncherLogger log)
    {
        // With no URI nothing is logged or started, and false is returned.
        if (string.IsNullOrWhiteSpace(game.LaunchUri))
        {
            return false;
        }

        log.Log("launch", $"Launching '{game.Name}' ({game.Id}) via {DisplayName} URI: {game.LaunchUri}");
        processes.StartUri(game.LaunchUri);
        return true;
    }
}
