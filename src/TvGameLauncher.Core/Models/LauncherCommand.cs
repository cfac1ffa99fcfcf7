/*
 * Holds a command kind, raw argument and launch settings.
 */
namespace TvGameLauncher.Core.Models;

/// <summary>
/// Defaults: 2560x1440 display output, 30-second window timeout, no dry run.
/// </summary>
public sealed record LauncherCommand(
    CommandKind Kind,
    string RawArgument = "",
    bool SkipVddSwitch = false,
    bool NoNotify = false,
    int WindowTimeoutSec = 30,
    bool DisplayToVdd = true,
    int DisplayWidth = 2560,
    int DisplayHeight = 1440,
    bool DryRun = false,
    string? LaunchId = null);
