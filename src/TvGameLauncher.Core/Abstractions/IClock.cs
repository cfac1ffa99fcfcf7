namespace TvGameLauncher.Core.Abstractions;

/// <summary>Time source, so services can be driven by a fake clock.</summary>
public interface IClock
{
    DateTime UtcNow { get; }

    Task DelayAsync(TimeSpan delay, CancellationToken ct = default);
}
