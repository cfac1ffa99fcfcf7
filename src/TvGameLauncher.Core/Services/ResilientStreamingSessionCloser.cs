using System;
using System.Threading;
using System.Threading.Tasks;
using TvGameLauncher.Core.Abstractions;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Bounded + circuit-broken decorator around the Apollo HTTP boundary. Without an outer bulkhead the calling
/// orchestration can be held on a call indefinitely when a dependency goes away mid-handshake. Wrapping
/// the inner with <see cref="ResilienceRegistry"/> caps fan-in to Apollo and trips the breaker after a
/// small number of consecutive transient failures so retries do not stack indefinitely if Apollo is wedged.
/// </summary>
public sealed class ResilientStreamingSessionCloser : IStreamingSessionCloser
{
    public const string CircuitKey = "apollo:http";
    private readonly IStreamingSessionCloser _inner;
    private readonly ResilienceRegistry _resilience;

    public ResilientStreamingSessionCloser(IStreamingSessionCloser inner, ResilienceRegistry resilience)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _resilience = resilience ?? throw new ArgumentNullException(nameof(resilience));
    }

    /// <summary>
    /// Warm-up bypasses the breaker, timeout and gate and is not counted toward circuit state.
    /// </summary>
    public Task WarmUpAsync(CancellationToken ct = default) => _inner.WarmUpAsync(ct);

    public Task<bool> CloseActiveSessionAsync(CancellationToken ct = default)
    {
        // Timeout and open circuit both collapse to false, so callers cannot tell them apart from
        // an inner close that returned false.
        return _resilience.ExecuteAsync<bool>(
            key: CircuitKey,
            action: token => _inner.CloseActiveSessionAsync(token),
            onTimeout: false,
            onCircuitOpen: false,
            ct: ct);
    }
}
