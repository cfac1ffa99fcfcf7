namespace TvGameLauncher.App.Ipc;

/// <summary>
/// Shared constants for the TV launcher named-pipe IPC channel.
/// </summary>
public static class PipeIpcConstants
{
    /// <summary>
    /// The version suffix is part of the name; every process using the channel must agree on it.
    /// </summary>
    public const string PipeName = "TvGameLauncher_IPC_v1";
    /// <summary>
    /// The "Local\\" prefix scopes the mutex to the current session.
    /// </summary>
    public const string DaemonMutexName = "Local\\TvGameLauncherDaemonMutex_v1";
}
