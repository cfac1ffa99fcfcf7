using System.Text.RegularExpressions;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Platforms;

public sealed partial class SteamPlatform : GamePlatform
{
    public SteamPlatform() : base(
        id: "steam",
        displayName: "Steam",
        processLabels: new Dictionary<string, string>
        {
            ["steamwebhelper"] = "Steam",
        },
        uriPrefix: "steam://")
    {
    }

    public override bool AllowRestoreMinimizedLauncher => false;

    public override bool CanPresentLauncherWindow(VisibleWindowInfo window, bool isNewWindow)
    {
        if (window.IsMinimized)
        {
            return false;
        }

        if (!isNewWindow)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(window.Title))
        {
            return false;
        }

        // Exact-title comparison ignoring case. Steam's main window and its store page, in English
        // or Polish ("Oferty specjalne"), are never presented.
        return !string.Equals(window.Title, "Steam", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(window.Title, "Oferty specjalne", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(window.Title, "Special Offers", StringComparison.OrdinalIgnoreCase);
    }

    public override bool TryLaunch(GameEntry game, IProcessSystem processes, ILauncherLogger log)
    {
        if (string.IsNullOrWhiteSpace(game.LaunchUri))
        {
            return false;
        }

        var match = SteamRunGameRegex().Match(game.LaunchUri);
        if (match.Success)
        {
            var appId = match.Groups[1].Value;
            var steamExe = processes.FindSteamExecutable();
            if (!string.IsNullOrEmpty(steamExe))
            {
                var args = "-silent -applaunch " + appId;
                log.Log("launch", $"Launching '{game.Name}' ({game.Id}) silently via Steam: {steamExe} {args}");
                processes.StartExecutable(steamExe, args);
                return true;
            }
        }

        // Reached when the URI is not a plain rungameid or the Steam executable was not found. The
        // base method then opens the URI itself.
        return base.TryLaunch(game, processes, log);
    }

    [GeneratedRegex(@"^steam://rungameid/(\d+)$", RegexOptions.IgnoreCase)]
    private static partial Regex SteamRunGameRegex();
}
