using System;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Per-integration resilience tuning. Timeout bounds every outbound Win32/HTTP dependency so a single
/// hung dependency (Apollo HTTP, Display Config, process scan) cannot freeze the orchestrator.
/// MaxConcurrency caps fan-in to a single dependency; OpenDuration is how long
/// once the breaker trips before a post-cooldown probe is permitted.
/// </summary>
public sealed record ResiliencePolicyOptions(
    TimeSpan Timeout,
    TimeSpan OpenDuration,
    int FailureThreshold = 1,
    int MaxConcurrency = 1)
{
    /// <summary>
    /// Display gets one slot and trips on the first failure: a hung driver call holds its slot, so
    /// a second attempt would only queue behind it.
    /// </summary>
    public static ResiliencePolicyOptions DefaultDisplay { get; } = new(
        Timeout: TimeSpan.FromMilliseconds(2500),
        OpenDuration: TimeSpan.FromSeconds(30),
        FailureThreshold: 1,
        MaxConcurrency: 1);

    /// <summary>
    /// Apollo tolerates one stray failure: the breaker opens on the second consecutive one and
    /// stays open 30 s.
    /// </summary>
    public static ResiliencePolicyOptions DefaultApollo { get; } = new(
        Timeout: TimeSpan.FromSeconds(5),
        OpenDuration: TimeSpan.FromSeconds(30),
        FailureThreshold: 2,
        MaxConcurrency: 2);

    public static ResiliencePolicyOptions DefaultProcess { get; } = new(
        Timeout: TimeSpan.FromSeconds(3),
        OpenDuration: TimeSpan.FromSeconds(15),
        FailureThreshold: 2,
        MaxConcurrency: 2);
}
