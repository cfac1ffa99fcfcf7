namespace TvGameLauncher.Core.Services;

/// <summary>
/// Outcome of a power action against the LG webOS TV.
/// </summary>
public sealed record TvPowerActionResult(
    bool Success,
    string Status,
    string? Error = null,
    bool Paired = false);
