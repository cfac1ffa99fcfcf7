namespace TvGameLauncher.Core.Models;

/// <summary>
/// 游戏启动流程的通用选项。
/// </summary>
public sealed record LaunchOptions(
    bool SkipVddSwitch = false,
    bool NoNotify = false,
    int WindowTimeoutSec = 30);
