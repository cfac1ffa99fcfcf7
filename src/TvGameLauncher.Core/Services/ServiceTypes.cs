namespace TvGameLauncher.Core.Services;

/// <summary>Who a gamepad event is for: the TV UI, or the in-stream overlay.</summary>
public enum GamepadStreamRole
{
    TvUi,
    Stream,
}

public enum CircuitState
{
    Closed,
    Open,
    HalfOpen,
}

/// <summary>The process a launch started or found already running.</summary>
public sealed record LaunchAttemptResult(int Pid, string? ProcessName, bool AlreadyRunning, long ExistingWindowHandle);
