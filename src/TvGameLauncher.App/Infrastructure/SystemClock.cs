/*
 * Supplies real wall-clock UTC time and real delays behind the IClock abstraction.
 */
using TvGameLauncher.Core.Abstractions;

namespace TvGameLauncher.App.Infrastructure;

public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;

    public Task DelayAsync(TimeSpan delay, CancellationToken ct = default) => Task.Delay(delay, ct);
}
