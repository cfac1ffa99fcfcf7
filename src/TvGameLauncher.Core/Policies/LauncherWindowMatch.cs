using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Policies;

/// <summary>
/// A visible window matched as a launcher candidate, with its label and whether
/// it needs to be re-centred.
/// </summary>
public sealed record LauncherWindowMatch(
    VisibleWindowInfo Window,
    string Label,
    bool NeedsRecenter);
