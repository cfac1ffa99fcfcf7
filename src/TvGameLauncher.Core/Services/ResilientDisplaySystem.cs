using System;
using TvGameLauncher.Core.Abstractions;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Bounded + circuit-broken decorator around any <see cref="IDisplaySystem"/>. <c>ChangeDisplaySettingsExW</c>
/// can hang on driver soft-faults; bounding it caps worst-case orchestration latency at
/// <see cref="ResiliencePolicyOptions.Timeout"/> per attempt.
/// </summary>
public sealed class ResilientDisplaySystem : IDisplaySystem
{
    public const string CircuitKey = "win32:display";
    private readonly IDisplaySystem _inner;
    private readonly ResilienceRegistry _resilience;

    public ResilientDisplaySystem(IDisplaySystem inner, ResilienceRegistry resilience)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _resilience = resilience ?? throw new ArgumentNullException(nameof(resilience));
    }

    public string SwitchPrimary(bool toVdd, uint targetWidth = 2560, uint targetHeight = 1440, bool dryRun = false)
    {
        // No failure classifier is passed, so an error string returned by the inner display system
        // counts as success and closes the breaker.
        return _resilience.ExecuteSync(
            key: CircuitKey,
            action: () => _inner.SwitchPrimary(toVdd, targetWidth, targetHeight, dryRun),
            onTimeout: "ERR_TIMEOUT:display",
            onCircuitOpen: "ERR_CIRCUIT_OPEN:display");
    }
}
