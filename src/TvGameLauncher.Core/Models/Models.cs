namespace TvGameLauncher.Core.Models;

/// <summary>
/// Represents a single running OS process.
/// </summary>
public sealed record ProcessSummary(
    int Pid,
    string ProcessName,
    string MainWindowTitle,
    long MainWindowHandle,
    string ExecutablePath
);

/// <summary>
/// Represents display dimensions.
/// </summary>
public readonly record struct WindowSize(int Width, int Height);
