using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Platforms;

/// <summary>A game store or launcher: its processes, how it launches games, how its windows are presented.</summary>
public interface IGamePlatform
{
    string Id { get; }
    string DisplayName { get; }
    IReadOnlyList<string> LauncherProcesses { get; }
    string? TrayWakeUri { get; }
    bool IsSecondaryPublisherLauncher { get; }
    bool AllowRestoreMinimizedLauncher { get; }
    bool MatchesGame(GameEntry game);
    string? GetLabelForProcess(string processName);
    bool CanPresentLauncherWindow(VisibleWindowInfo window, bool isNewWindow);
    bool TryLaunch(GameEntry game, IProcessSystem processes, ILauncherLogger log);
}
