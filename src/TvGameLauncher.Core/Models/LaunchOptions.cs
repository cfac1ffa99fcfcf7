namespace TvGameLauncher.Core.Models;

/// <summary>
/// General options of the game launch flow.
/// </summary>
public sealed record LaunchOptions(
    bool SkipVddSwitch = false,
    bool NoNotify = false,
    int WindowTimeoutSec = 30);
