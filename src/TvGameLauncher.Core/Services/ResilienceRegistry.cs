using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using TvGameLauncher.Core.Abstractions;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Per-dependency circuit breaker + concurrency bound + timeout registry. Every cross-boundary operation
/// (Win32 ChangeDisplaySettingsExW, Apollo HTTP, process enumeration) runs through one of these so that
/// a hung or flapping external component surfaces as a typed timeout / circuit-open result instead of
/// stalling the orchestration path indefinitely. Bulkhead per key prevents a stuck Win32/Apollo call
/// from starving unrelated work; circuit breaking prevents hammering a wedged dependency
/// once it has demonstrably failed.
/// </summary>
public sealed class ResilienceRegistry
{
    private readonly IClock _clock;
    private readonly ILauncherLogger _log;
    /// <summary>
    /// Ignore-case lookup: "Apollo:HTTP" and "apollo:http" share one bucket and one policy.
    /// </summary>
    private readonly Dictionary<string, KeyBucket> _buckets = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ResiliencePolicyOptions> _policies = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _registryLock = new();

    public ResilienceRegistry(IClock clock, ILauncherLogger log)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// Register (or override) the policy for a dependency key.
    /// Keys are stable strings: <c>win32:display</c>, <c>apollo:http</c>, <c>win32:processes</c>.
    /// </summary>
    public void Configure(string key, ResiliencePolicyOptions options)
    {
        lock (_registryLock)
        {
            _policies[key] = options;
            // Replacing the bucket resets breaker state and orphans in-flight calls, which release
            // the old bucket's semaphore, not this one.
            _buckets[key] = new KeyBucket(maxConcurrency: options.MaxConcurrency);
        }
    }

    /// <summary>instantaneous snapshot; does not transition half-open on its own</summary>
    public CircuitState GetState(string key)
    {
        var (bucket, opts) = GetOrCreateBucket(key);
        lock (bucket.Lock)
        {
            // Reports HalfOpen once the cooldown has passed but leaves the state Open; only
            // TryEnterCircuit performs the transition.
            if (bucket.State == CircuitState.Open && _clock.UtcNow - bucket.OpenedAtUtc >= opts.OpenDuration)
            {
                return CircuitState.HalfOpen;
            }

            return bucket.State;
        }
    }

    /// <summary>
    /// Synchronous Win32/display path. Invokes <paramref name="action"/> on a Task.Run worker so the
    /// calling thread can register a hard wall-clock deadline. If the worker does not complete inside
    /// the configured Timeout, returns <paramref name="onTimeout"/> and charges the breaker — the worker
    /// thread is left to drain whenever the underlying native call finally unwedges.
    /// </summary>
    public T ExecuteSync<T>(
        string key,
        Func<T> action,
        T onTimeout,
        T onCircuitOpen,
        Func<T, bool>? isTransientFailure = null)
    {
        var (bucket, opts) = GetOrCreateBucket(key);
        // Admission runs before the gate check so an open breaker rejects without touching the
        // semaphore.
        if (!TryEnterCircuit(key, bucket, opts, out bool isHalfOpenProbe))
        {
            return onCircuitOpen;
        }

        // Non-blocking acquire so a saturated worker pool does not re-stall the orchestrator.
        if (!bucket.Gate.Wait(0))
        {
            RecordFailure(key, bucket, opts, "concurrency gate saturated by hung call", isHalfOpenProbe);
            return onCircuitOpen;
        }

        var workTask = Task.Run(() =>
        {
            try
            {
                return action();
            }
            finally
            {
                // The worker releases its own slot, so a call that outlives the timeout keeps the
                // slot until the native call returns.
                bucket.Gate.Release();
            }
        });

        try
        {
            // Blocks the caller for at most Timeout, e.g. 2500 ms for the display key.
            if (!workTask.Wait(opts.Timeout))
            {
                // Leave the underlying work to a fire-and-forget observer so the caller is unblocked
                // exactly at the deadline.
                _ = workTask.ContinueWith(task => _log.Log("resilience", $"WARN: Late fault in timed-out '{key}' call: {task.Exception?.GetBaseException().Message}"),
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
                RecordFailure(key, bucket, opts, $"timed out after {opts.Timeout.TotalMilliseconds:0} ms", isHalfOpenProbe);
                return onTimeout;
            }

            // GetResult on a completed task rethrows the original exception, not an
            // AggregateException.
            var result = workTask.GetAwaiter().GetResult();
            // Let the caller classify a returned failure so it counts as a breaker-eligible failure
            // rather than a clean dependency response.
            if (isTransientFailure != null && isTransientFailure(result))
            {
                RecordFailure(key, bucket, opts, $"returned failure '{result}'", isHalfOpenProbe);
            }
            else
            {
                RecordSuccess(key, bucket);
            }
            return result;
        }
        catch (AggregateException ex)
        {
            var inner = ex.InnerException ?? ex;
            RecordFailure(key, bucket, opts, inner.Message, isHalfOpenProbe);
            // Rethrows the inner exception with its original stack; the following throw only
            // satisfies the compiler.
            ExceptionDispatchInfo.Capture(inner).Throw();
            throw;
        }
        catch (Exception ex)
        {
            RecordFailure(key, bucket, opts, ex.GetBaseException().Message, isHalfOpenProbe);
            throw;
        }
    }

    /// <summary>
    /// Asynchronous overload for Apollo HTTP. Uses linked cancellation against the caller's outer
    /// CancellationToken so a shutdown signal still drains in-flight calls; the breaker
    /// distinguishes "we ran out of patience" (timeout) from "the caller asked us to stop" (do
    /// not charge against the dependency's reliability record). On timeout we hand the work to a
    /// non-blocking continuation that releases the gate when it eventually completes, so a hung
    /// dependency cannot indefinitely starve the caller's own subsequent attempts.
    /// </summary>
    public async Task<T> ExecuteAsync<T>(
        string key,
        Func<CancellationToken, Task<T>> action,
        T onTimeout,
        T onCircuitOpen,
        CancellationToken ct = default)
    {
        var (bucket, opts) = GetOrCreateBucket(key);
        if (!TryEnterCircuit(key, bucket, opts, out bool isHalfOpenProbe))
        {
            return onCircuitOpen;
        }

        // Use 0ms; if no permit, surface as a transient failure rather than queuing unbounded.
        bool entered;
        try { entered = await bucket.Gate.WaitAsync(0, ct); }
        catch (OperationCanceledException) when (isHalfOpenProbe)
        {
            // A probe whose caller already cancelled frees the probe flag, as a later cancel does.
            ReleaseHalfOpenProbe(bucket);
            throw;
        }
        if (!entered)
        {
            RecordFailure(key, bucket, opts, "concurrency gate saturated", isHalfOpenProbe);
            return onCircuitOpen;
        }

        bool gateTransferredToContinuation = false;
        var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            timeoutCts.CancelAfter(opts.Timeout);
            try
            {
                var workTask = action(timeoutCts.Token);
                // A separate delay is needed because action may ignore the linked token and never
                // complete.
                var timeoutTask = Task.Delay(opts.Timeout, ct);
                var winner = await Task.WhenAny(workTask, timeoutTask);
                if (winner != workTask)
                {
                    // If the caller's own token fired, this throws to the caller-cancel handler
                    // below and the dependency is not charged.
                    ct.ThrowIfCancellationRequested();
                    // The delay may win just before CancelAfter fires; the orphaned call's token is
                    // cancelled here, since disposing the source below would never signal it.
                    timeoutCts.Cancel();

                    // Hung I/O — release the bulkhead asynchronously so the caller is not blocked
                    // behind orphaned requests holding the gate slot. When the call eventually
                    // returns, the continuation observes any exception and releases the slot.
                    gateTransferredToContinuation = true;
                    // From here the continuation owns the slot and releases it when the orphaned
                    // call ends, however it ends.
                    workTask.ContinueWith(
                        t =>
                        {
                            if (t.IsFaulted)
                            {
                                _log.Log("resilience", $"WARN: Late fault in timed-out '{key}' async call: {t.Exception?.GetBaseException().Message}");
                            }
                            bucket.Gate.Release();
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.None,
                        TaskScheduler.Default);
                    RecordFailure(key, bucket, opts, $"timed out after {opts.Timeout.TotalMilliseconds:0} ms", isHalfOpenProbe);
                    return onTimeout;
                }

                var result = await workTask;
                RecordSuccess(key, bucket);
                return result;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller cancellation frees the probe flag without charging a failure, so the
                // circuit stays HalfOpen and the next caller may probe.
                if (isHalfOpenProbe)
                {
                    ReleaseHalfOpenProbe(bucket);
                }

                throw;
            }
            catch (OperationCanceledException)
            {
                // CancelAfter fired (caller didn't cancel). Classify as a transient failure and let
                // the breaker charge the dependency.
                RecordFailure(key, bucket, opts, $"timed out after {opts.Timeout.TotalMilliseconds:0} ms", isHalfOpenProbe);
                return onTimeout;
            }
            catch (Exception ex)
            {
                RecordFailure(key, bucket, opts, ex.GetBaseException().Message, isHalfOpenProbe);
                throw;
            }
            finally
            {
                // Release the gate we acquired at the top unless the timeout continuation owns it.
                if (!gateTransferredToContinuation)
                {
                    bucket.Gate.Release();
                }
            }
        }
        finally
        {
            timeoutCts?.Dispose();
        }
    }

    /// <summary>
    /// Admission check. Atomic state transition: <c>Open → HalfOpen</c> flips a half-open probe into
    /// flight so concurrent callers see the breaker as already occupied.
    /// </summary>
    private bool TryEnterCircuit(string key, KeyBucket bucket, ResiliencePolicyOptions opts, out bool isHalfOpenProbe)
    {
        lock (bucket.Lock)
        {
            isHalfOpenProbe = false;
            // Open with cooldown elapsed: this caller becomes the single probe and the state flips
            // to HalfOpen under the lock.
            if (bucket.State == CircuitState.Open)
            {
                if (_clock.UtcNow - bucket.OpenedAtUtc >= opts.OpenDuration)
                {
                    bucket.State = CircuitState.HalfOpen;
                    bucket.HalfOpenProbeInFlight = true;
                    isHalfOpenProbe = true;
                    _log.Log("resilience", $"Circuit '{key}' half-open — allowing probe call");
                    return true;
                }

                return false;
            }

            // HalfOpen with no probe in flight, e.g. after a cancelled probe: the next caller
            // takes the probe slot.
            if (bucket.State == CircuitState.HalfOpen)
            {
                if (bucket.HalfOpenProbeInFlight)
                {
                    return false;
                }

                bucket.HalfOpenProbeInFlight = true;
                isHalfOpenProbe = true;
            }

            return true;
        }
    }

    private void ReleaseHalfOpenProbe(KeyBucket bucket)
    {
        lock (bucket.Lock)
        {
            bucket.HalfOpenProbeInFlight = false;
        }
    }

    /// <summary>
    /// Record a successful dependency response. Closes the breaker if it was previously tripped so a
    /// transient outage clears the moment the next call succeeds. A successful probe also clears
    /// <see cref="KeyBucket.HalfOpenProbeInFlight"/>.
    /// </summary>
    private void RecordSuccess(string key, KeyBucket bucket)
    {
        lock (bucket.Lock)
        {
            // Any success closes the breaker, including a non-probe call that was admitted before
            // the circuit opened.
            if (bucket.State != CircuitState.Closed)
            {
                _log.Log("resilience", $"Circuit '{key}' closed after successful recovery");
            }

            bucket.State = CircuitState.Closed;
            bucket.ConsecutiveFailures = 0;
            bucket.HalfOpenProbeInFlight = false;
        }
    }

    /// <summary>
    /// Record a transient dependency failure (timeout / exception / classified failure result).
    /// A failure during HalfOpen re-opens the breaker immediately, otherwise the configured
    /// threshold is required to avoid flapping on a brief jitter spike.
    /// </summary>
    private void RecordFailure(string key, KeyBucket bucket, ResiliencePolicyOptions opts, string reason, bool isHalfOpenProbe)
    {
        lock (bucket.Lock)
        {
            if (isHalfOpenProbe)
            {
                bucket.HalfOpenProbeInFlight = false;
            }

            // The counter keeps climbing while Open; it resets only in RecordSuccess.
            bucket.ConsecutiveFailures++;
            // In HalfOpen one failure reopens immediately; in Closed it takes FailureThreshold in
            // a row, e.g. 2 for Apollo.
            if (bucket.State == CircuitState.HalfOpen || bucket.ConsecutiveFailures >= opts.FailureThreshold)
            {
                if (bucket.State != CircuitState.Open)
                {
                    _log.Log("resilience", $"WARN: Circuit '{key}' OPENED for {opts.OpenDuration.TotalSeconds:0}s ({reason})");
                }

                bucket.State = CircuitState.Open;
                // Each failure restarts the cooldown, including late failures from calls admitted
                // before the breaker opened.
                bucket.OpenedAtUtc = _clock.UtcNow;
                bucket.HalfOpenProbeInFlight = false;
            }
        }
    }

    private (KeyBucket bucket, ResiliencePolicyOptions options) GetOrCreateBucket(string key)
    {
        lock (_registryLock)
        {
            if (!_policies.TryGetValue(key, out var opts))
            {
                // Unknown keys get 3 s timeout, 20 s open, threshold 1, one slot; the choice is
                // cached so later calls reuse it.
                opts = key switch
                {
                    "win32:display"   => ResiliencePolicyOptions.DefaultDisplay,
                    "apollo:http"     => ResiliencePolicyOptions.DefaultApollo,
                    "win32:processes" => ResiliencePolicyOptions.DefaultProcess,
                    _ => new ResiliencePolicyOptions(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(20), 1, 1),
                };
                _policies[key] = opts;
            }

            if (!_buckets.TryGetValue(key, out var bucket))
            {
                bucket = new KeyBucket(opts.MaxConcurrency);
                _buckets[key] = bucket;
            }

            return (bucket, opts);
        }
    }

    /// <summary>
    /// Per-key bulkhead: a SemaphoreSlim caps concurrent in-flight calls and a tiny state machine
    /// implements the circuit-breaker contract. ConsecutiveFailures resets only on Success.
    /// HalfOpenProbeInFlight is the admission lock for HalfOpen: exactly one probe is allowed in
    /// flight at a time.
    /// </summary>
    private sealed class KeyBucket
    {
        public readonly SemaphoreSlim Gate;
        public readonly object Lock = new();
        public CircuitState State = CircuitState.Closed;
        public int ConsecutiveFailures;
        public DateTime OpenedAtUtc;
        public bool HalfOpenProbeInFlight;

        public KeyBucket(int maxConcurrency)
        {
            // Zero or negative MaxConcurrency is raised to 1 so the gate always admits at least
            // one call.
            Gate = new SemaphoreSlim(Math.Max(1, maxConcurrency), Math.Max(1, maxConcurrency));
        }
    }
}
