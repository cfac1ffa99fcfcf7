/*
 * Two pairing flows meet here. In the PIN flow, StartPairing is called and then CompletePairing.
 * In the confirm-request flow, CreatePairingRequest is followed by ApprovePairingRequest or
 * RejectPairingRequest, while the requester calls PollPairingRequest. Both flows register the
 * client through ConsoleConfigStore and issue a random streaming pair token, which is kept in
 * memory until it expires or is consumed. A token is then used through Reserve, Release and
 * Consume. One lock guards the PIN, token and request state, and the request methods raise their
 * events only after that lock is released.
 */
using System.Security.Cryptography;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Issues short-lived 6-digit PIN sessions for TV pairing.
/// </summary>
public sealed class PairingManager
{
    private readonly ConsoleConfigStore _configStore;
    private readonly IClock _clock;
    /// <summary>
    /// Guards every mutable field below. The config store is called inside it by the pairing paths,
    /// but not by TryIssueStreamingPairTokenForPairedClient's lookup.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// A null value means no PIN session. It is cleared on a successful match, on expiry detected
    /// by CompletePairing, and after MaxFailedAttempts wrong guesses.
    /// </summary>
    private string? _activePin;
    /// <summary>
    /// Only read while _activePin is non-null.
    /// </summary>
    private DateTime _expiresAtUtc;
    private int _failedAttempts;
    /// <summary>
    /// Keyed by the lowercase hex token with ordinal comparison. Expired entries are dropped lazily
    /// by PruneExpiredTokensLocked whenever a token method runs.
    /// </summary>
    private readonly Dictionary<string, StreamingTokenState> _streamingTokens =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by request id. Resolved entries stay for ResolvedRequestRetention so that a late poll
    /// can still see Approved, Rejected or Expired.
    /// </summary>
    private readonly Dictionary<string, ConfirmRequestState> _confirmRequests =
        new(StringComparer.Ordinal);

    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A confirm request left Pending this long is turned into Expired by the next prune.
    /// </summary>
    public static readonly TimeSpan DefaultConfirmTtl = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan StreamingPairTokenTtl = TimeSpan.FromMinutes(3);

    /// <summary>
    /// With a limit of 5, wrong guesses 1 to 4 return invalid_pin, and the fifth clears the PIN and
    /// returns too_many_attempts.
    /// </summary>
    public const int MaxFailedAttempts = 5;
    public const int MaxStreamingTokenAttempts = 5;
    /// <summary>
    /// Counts only Pending requests, so resolved entries kept for retention do not block new ones.
    /// </summary>
    public const int MaxPendingRequests = 4;
    private static readonly TimeSpan ResolvedRequestRetention = TimeSpan.FromMinutes(3);

    public event Action<PairingRequestSummary>? PairingRequestCreated;
    public event Action<PairingRequestSummary>? PairingRequestResolved;

    /// <summary>
    /// InFlight marks a token reserved by TryReserveStreamingPairToken. Attempts counts
    /// reservations, not failures.
    /// </summary>
    private sealed class StreamingTokenState
    {
        public string ClientId { get; init; } = "";
        public DateTime ExpiresAtUtc { get; init; }
        public bool InFlight { get; set; }
        public int Attempts { get; set; }
    }

    private sealed class ConfirmRequestState
    {
        public string RequestId { get; init; } = "";
        public string ClientName { get; init; } = "TV Client";
        public string RemoteIp { get; init; } = "";
        public DateTime CreatedAtUtc { get; init; }
        public DateTime ExpiresAtUtc { get; init; }
        public DateTime? ResolvedAtUtc { get; set; }
        public PairingRequestStatus Status { get; set; }
        public PairedClient? Client { get; set; }
        /// <summary>
        /// Holds the token issued on approval until the first poll that sees Approved takes it.
        /// </summary>
        public string? PendingStreamingPairToken { get; set; }

        /// <summary>
        /// The summary deliberately leaves out Client and the token, so event subscribers never
        /// receive them.
        /// </summary>
        public PairingRequestSummary ToSummary() => new(
            RequestId,
            ClientName,
            RemoteIp,
            CreatedAtUtc,
            ExpiresAtUtc,
            Status);
    }

    public PairingManager(ConsoleConfigStore configStore, IClock clock)
    {
        _configStore = configStore;
        _clock = clock;
    }

    public bool IsPairingActive
    {
        get
        {
            lock (_lock)
            {
                // The comparison is strict, so at exactly _expiresAtUtc the session already counts
                // as inactive, matching CompletePairing's >= check.
                return _activePin != null && _clock.UtcNow < _expiresAtUtc;
            }
        }
    }

    public PairingSessionInfo StartPairing(TimeSpan? ttl = null)
    {
        lock (_lock)
        {
            // The upper bound is exclusive, giving 0 to 999999. "D6" zero-pads, so 42 becomes
            // "000042".
            var pin = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            // Calling StartPairing again replaces any earlier PIN and resets the failure count.
            _activePin = pin;
            _expiresAtUtc = _clock.UtcNow + (ttl ?? DefaultTtl);
            _failedAttempts = 0;
            return new PairingSessionInfo(pin, _expiresAtUtc);
        }
    }

    public PairingCompletionResult CompletePairing(string pin, string? clientName)
    {
        lock (_lock)
        {
            if (_activePin == null)
            {
                return new PairingCompletionResult(false, "no_active_pairing", null, null);
            }

            // An expired PIN is only cleared here, when someone tries it. IsPairingActive just
            // reports false until then.
            if (_clock.UtcNow >= _expiresAtUtc)
            {
                _activePin = null;
                return new PairingCompletionResult(false, "pin_expired", null, null);
            }

            // A null pin becomes "", which can never equal a six-digit PIN and therefore counts as
            // a failed attempt.
            var normalized = (pin ?? "").Trim();
            if (!string.Equals(normalized, _activePin, StringComparison.Ordinal))
            {
                _failedAttempts++;
                if (_failedAttempts >= MaxFailedAttempts)
                {
                    _activePin = null;
                    return new PairingCompletionResult(false, "too_many_attempts", null, null);
                }

                return new PairingCompletionResult(false, "invalid_pin", null, null);
            }

            _activePin = null;
            _failedAttempts = 0;
            // Unlike CreatePairingRequest, the supplied name is neither trimmed nor length-limited
            // here.
            var client = _configStore.AddPairedClient(clientName ?? "TV Client", _clock.UtcNow);
            // The token is bound to the new client's id and returned alongside the client record.
            var streamingToken = IssueStreamingPairTokenLocked(
                client.ClientId,
                StreamingPairTokenTtl);
            return new PairingCompletionResult(true, null, client, streamingToken);
        }
    }

    public string IssueStreamingPairToken(string clientId, TimeSpan? ttl = null)
    {
        lock (_lock)
        {
            return IssueStreamingPairTokenLocked(
                clientId,
                ttl ?? StreamingPairTokenTtl);
        }
    }

    /// <summary>
    /// Issues a one-time token for an already-approved client whose record
    /// still exists in config.
    /// </summary>
    public bool TryIssueStreamingPairTokenForPairedClient(
        string clientId,
        out string token)
    {
        // On every false return, the out value is left as an empty string.
        token = "";
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return false;
        }

        var normalized = clientId.Trim();
        // The paired-client check runs before _lock is taken, reading the store's current
        // snapshot.
        if (!_configStore.Current.PairedClients.Any(c => string.Equals(c.ClientId, normalized, StringComparison.Ordinal)))
        {
            return false;
        }

        lock (_lock)
        {
            token = IssueStreamingPairTokenLocked(normalized, StreamingPairTokenTtl);
            return true;
        }
    }

    /// <summary>
    /// Issues a token for a LAN launch request.
    /// </summary>
    public string IssueStreamingPairTokenForLaunch(string? clientId = null)
    {
        // A blank or null id falls back to the shared id "lan-launch".
        var id = string.IsNullOrWhiteSpace(clientId) ? "lan-launch" : clientId.Trim();
        lock (_lock)
        {
            return IssueStreamingPairTokenLocked(id, StreamingPairTokenTtl);
        }
    }

    public bool IsValidStreamingPairToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        lock (_lock)
        {
            PruneExpiredTokensLocked();
            // A token that is currently reserved reports as invalid until it is released.
            return _streamingTokens.TryGetValue(token.Trim(), out var state) && !state.InFlight;
        }
    }

    public bool TryReserveStreamingPairToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        var normalized = token.Trim();
        lock (_lock)
        {
            PruneExpiredTokensLocked();
            if (!_streamingTokens.TryGetValue(normalized, out var state) || state.InFlight)
            {
                return false;
            }

            // Attempts rises on each successful reservation. After the fifth reservation, the
            // matching Release removes the token, so five reserve/release cycles use it up.
            state.Attempts++;
            if (state.Attempts > MaxStreamingTokenAttempts)
            {
                _streamingTokens.Remove(normalized);
                return false;
            }

            // Until it is released or consumed, IsValidStreamingPairToken and further reservations
            // treat the token as taken.
            state.InFlight = true;
            return true;
        }
    }

    public void ReleaseStreamingPairToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        var normalized = token.Trim();
        lock (_lock)
        {
            PruneExpiredTokensLocked();
            if (_streamingTokens.TryGetValue(normalized, out var state))
            {
                state.InFlight = false;
                // With a limit of 5, releasing the fifth reservation deletes the token instead of
                // making it reusable.
                if (state.Attempts >= MaxStreamingTokenAttempts)
                {
                    _streamingTokens.Remove(normalized);
                }
            }
        }
    }

    public bool ConsumeStreamingPairToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        lock (_lock)
        {
            PruneExpiredTokensLocked();
            // Removes the token whether or not it is reserved. The method returns false for
            // unknown, already consumed or just-pruned tokens.
            return _streamingTokens.Remove(token.Trim());
        }
    }

    /// <summary>
    /// The caller must hold _lock. The Locked suffix marks every helper with this precondition.
    /// </summary>
    private string IssueStreamingPairTokenLocked(string clientId, TimeSpan ttl)
    {
        PruneExpiredTokensLocked();
        // 24 random bytes become 48 lowercase hex characters.
        Span<byte> bytes = stackalloc byte[24];
        RandomNumberGenerator.Fill(bytes);
        var token = Convert.ToHexString(bytes).ToLowerInvariant();
        _streamingTokens[token] = new StreamingTokenState
        {
            ClientId = clientId,
            ExpiresAtUtc = _clock.UtcNow + ttl
        };
        return token;
    }

    private void PruneExpiredTokensLocked()
    {
        var now = _clock.UtcNow;
        // Keys are collected first because removing entries from a Dictionary while enumerating it
        // throws.
        var expired = _streamingTokens
            .Where(kv => now >= kv.Value.ExpiresAtUtc)
            .Select(kv => kv.Key)
            .ToList();
        foreach (var key in expired)
        {
            _streamingTokens.Remove(key);
        }
    }

    public PairingRequestCreationResult CreatePairingRequest(
        string? clientName,
        string? remoteIp,
        TimeSpan? ttl = null)
    {
        // A blank name becomes "TV Client". Other names are trimmed and cut to 64 characters, so a
        // 70-character name keeps its first 64.
        var safeName = string.IsNullOrWhiteSpace(clientName)
            ? "TV Client"
            : clientName.Trim();
        if (safeName.Length > 64)
        {
            safeName = safeName[..64];
        }

        // A null IP becomes "", so callers without an address still deduplicate against each
        // other.
        var safeIp = (remoteIp ?? "").Trim();
        List<PairingRequestSummary> expiredOrRetained;
        PairingRequestSummary? created = null;
        PairingRequestCreationResult result;
        lock (_lock)
        {
            expiredOrRetained = PruneConfirmRequestsLocked();
            // A Pending request with the same IP and name, ignoring case, is returned again
            // instead of creating a new one. That duplicate raises no Created event.
            var existing = _confirmRequests.Values.FirstOrDefault(r =>
                r.Status == PairingRequestStatus.Pending &&
                string.Equals(r.RemoteIp, safeIp, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(r.ClientName, safeName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                result = new PairingRequestCreationResult(true, null, existing.ToSummary());
            }
            else
            {
                var pendingCount = _confirmRequests.Values.Count(r =>
                    r.Status == PairingRequestStatus.Pending);
                // If four distinct requests are pending, a fifth is refused. A repeat of one of
                // those four still succeeds, because the duplicate check runs first.
                if (pendingCount >= MaxPendingRequests)
                {
                    result = new PairingRequestCreationResult(
                        false,
                        "too_many_pending_requests",
                        null);
                }
                else
                {
                    // 16 random bytes give a 32-character lowercase hex request id.
                    Span<byte> bytes = stackalloc byte[16];
                    RandomNumberGenerator.Fill(bytes);
                    var requestId = Convert.ToHexString(bytes).ToLowerInvariant();
                    var now = _clock.UtcNow;
                    var state = new ConfirmRequestState
                    {
                        RequestId = requestId,
                        ClientName = safeName,
                        RemoteIp = safeIp,
                        CreatedAtUtc = now,
                        ExpiresAtUtc = now + (ttl ?? DefaultConfirmTtl),
                        Status = PairingRequestStatus.Pending
                    };
                    _confirmRequests[requestId] = state;
                    created = state.ToSummary();
                    result = new PairingRequestCreationResult(true, null, created);
                }
            }
        }

        // Events are raised after the lock is released, so handlers run outside it. Expirations
        // found during pruning are reported before the new request.
        NotifyResolved(expiredOrRetained);
        if (created != null)
        {
            NotifyCreated(created);
        }
        return result;
    }

    public IReadOnlyList<PairingRequestSummary> GetPendingRequests()
    {
        List<PairingRequestSummary> notifications;
        List<PairingRequestSummary> pending;
        lock (_lock)
        {
            notifications = PruneConfirmRequestsLocked();
            // Requests are ordered oldest first by creation time.
            pending = _confirmRequests.Values
                .Where(r => r.Status == PairingRequestStatus.Pending)
                .OrderBy(r => r.CreatedAtUtc)
                .Select(r => r.ToSummary())
                .ToList();
        }
        NotifyResolved(notifications);
        return pending;
    }

    public PairingCompletionResult ApprovePairingRequest(string? requestId)
    {
        if (string.IsNullOrWhiteSpace(requestId))
        {
            return new PairingCompletionResult(false, "request_not_found", null, null);
        }

        var key = requestId.Trim();
        List<PairingRequestSummary> expiredOrRetained;
        PairingRequestSummary? approved = null;
        PairingCompletionResult result;
        lock (_lock)
        {
            expiredOrRetained = PruneConfirmRequestsLocked();
            // Once a resolved request has been removed after retention, it reports
            // request_not_found rather than its old outcome.
            if (!_confirmRequests.TryGetValue(key, out var state))
            {
                result = new PairingCompletionResult(false, "request_not_found", null, null);
            }
            else if (state.Status == PairingRequestStatus.Expired)
            {
                result = new PairingCompletionResult(false, "request_expired", null, null);
            }
            else if (state.Status != PairingRequestStatus.Pending)
            {
                result = new PairingCompletionResult(false, "request_already_resolved", null, null);
            }
            else
            {
                var now = _clock.UtcNow;
                // The client is registered while _lock is held, so two concurrent approvals of the
                // same request cannot both pass the Pending check.
                var client = _configStore.AddPairedClient(state.ClientName, now);
                var streamingToken = IssueStreamingPairTokenLocked(
                    client.ClientId,
                    StreamingPairTokenTtl);
                state.Status = PairingRequestStatus.Approved;
                state.ResolvedAtUtc = now;
                state.Client = client;
                state.PendingStreamingPairToken = streamingToken;
                approved = state.ToSummary();
                result = new PairingCompletionResult(true, null, client, streamingToken);
            }
        }

        NotifyResolved(expiredOrRetained);
        if (approved != null)
        {
            // Approval is raised through PairingRequestResolved. There is no separate approval
            // event.
            NotifyResolved(approved);
        }
        return result;
    }

    public bool RejectPairingRequest(string? requestId)
    {
        if (string.IsNullOrWhiteSpace(requestId))
        {
            return false;
        }

        var key = requestId.Trim();
        List<PairingRequestSummary> expiredOrRetained;
        PairingRequestSummary? rejected = null;
        bool ok = false;
        lock (_lock)
        {
            expiredOrRetained = PruneConfirmRequestsLocked();
            // A request that is missing or no longer Pending returns false without raising a
            // rejection event.
            if (_confirmRequests.TryGetValue(key, out var state) &&
                state.Status == PairingRequestStatus.Pending)
            {
                state.Status = PairingRequestStatus.Rejected;
                state.ResolvedAtUtc = _clock.UtcNow;
                rejected = state.ToSummary();
                ok = true;
            }
        }

        NotifyResolved(expiredOrRetained);
        if (rejected != null)
        {
            NotifyResolved(rejected);
        }
        return ok;
    }

    public PairingRequestPollResult PollPairingRequest(string? requestId)
    {
        if (string.IsNullOrWhiteSpace(requestId))
        {
            return new PairingRequestPollResult(
                PairingRequestStatus.NotFound,
                null,
                null,
                null);
        }

        var key = requestId.Trim();
        List<PairingRequestSummary> notifications;
        PairingRequestPollResult result;
        lock (_lock)
        {
            notifications = PruneConfirmRequestsLocked();
            if (!_confirmRequests.TryGetValue(key, out var state))
            {
                result = new PairingRequestPollResult(
                    PairingRequestStatus.NotFound,
                    null,
                    null,
                    null);
            }
            else if (state.Status == PairingRequestStatus.Pending)
            {
                result = new PairingRequestPollResult(
                    PairingRequestStatus.Pending,
                    null,
                    null,
                    state.ExpiresAtUtc);
            }
            else if (state.Status == PairingRequestStatus.Approved)
            {
                // The token is handed out only once. Later polls still return Approved and the
                // client, but with a null token.
                var token = state.PendingStreamingPairToken;
                state.PendingStreamingPairToken = null;
                result = new PairingRequestPollResult(
                    PairingRequestStatus.Approved,
                    state.Client,
                    token,
                    state.ExpiresAtUtc);
            }
            else
            {
                // Covers Rejected and Expired, which return only the status.
                result = new PairingRequestPollResult(
                    state.Status,
                    null,
                    null,
                    null);
            }
        }
        NotifyResolved(notifications);
        return result;
    }

    /// <summary>
    /// The caller must hold _lock. Pending requests past expiry become Expired and are returned for
    /// notification. Resolved requests older than ResolvedRequestRetention are deleted in a second
    /// loop, after the enumeration ends.
    /// </summary>
    private List<PairingRequestSummary> PruneConfirmRequestsLocked()
    {
        var now = _clock.UtcNow;
        var changed = new List<PairingRequestSummary>();
        var toRemove = new List<string>();
        foreach (var kv in _confirmRequests)
        {
            var state = kv.Value;
            // With the 60-second default, a request created at t expires on the first prune at or
            // after t+60s.
            if (state.Status == PairingRequestStatus.Pending &&
                now >= state.ExpiresAtUtc)
            {
                state.Status = PairingRequestStatus.Expired;
                state.ResolvedAtUtc = now;
                changed.Add(state.ToSummary());
                continue;
            }

            if (state.Status == PairingRequestStatus.Pending)
            {
                continue;
            }

            // A request resolved at t is removed by the first prune at or after t+3 min. A freshly
            // expired request gets its ResolvedAtUtc set here and starts its own retention period.
            if (state.ResolvedAtUtc.HasValue &&
                now - state.ResolvedAtUtc.Value >= ResolvedRequestRetention)
            {
                toRemove.Add(kv.Key);
            }
        }
        foreach (var key in toRemove)
        {
            _confirmRequests.Remove(key);
        }
        return changed;
    }

    private void NotifyCreated(PairingRequestSummary summary)
    {
        try
        {
            PairingRequestCreated?.Invoke(summary);
        }
        catch
        {
            // Event subscribers are UI-related; never let them break
            // the request-creation path.
        }
    }

    private void NotifyResolved(PairingRequestSummary summary)
    {
        try
        {
            PairingRequestResolved?.Invoke(summary);
        }
        catch
        {
            // Event subscribers are UI-related; never let them break
            // the request-resolution path.
        }
    }

    private void NotifyResolved(List<PairingRequestSummary> summaries)
    {
        foreach (var summary in summaries)
        {
            // Each summary goes through the single-item overload, whose catch stops one throwing
            // handler from blocking the rest of the list.
            NotifyResolved(summary);
        }
    }
}
