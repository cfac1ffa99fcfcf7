using TvGameLauncher.Core.Services;

namespace TvGameLauncher.Core.Abstractions;

/// <summary>Wakes the LG webOS TV and opens the PC Games app on it.</summary>
public interface IWebOsTvPowerService
{
    DateTime? LastTriggeredAtUtc { get; }
    string? LastResult { get; }

    Task<TvPowerActionResult> PairTvAsync(string? tvIpOverride = null, string? tvMacOverride = null, string? tvNameOverride = null, CancellationToken ct = default);

    Task<TvPowerActionResult> WakeAndLaunchPcGamesAsync(string triggerSource, CancellationToken ct = default);
}
