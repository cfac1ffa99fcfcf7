/*
 * Immutable records describe a pairing request, the outcome of creating one, and what a status
 * poll returns.
 */
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Services;

public sealed record PairingRequestSummary(
    string RequestId,
    string ClientName,
    string RemoteIp,
    DateTime CreatedAtUtc,
    DateTime ExpiresAtUtc,
    PairingRequestStatus Status);

public sealed record PairingRequestCreationResult(
    bool Success,
    string? Error,
    PairingRequestSummary? Request);

/// <summary>
/// Only Status is required; client, token and expiry default to null.
/// </summary>
public sealed record PairingRequestPollResult(
    PairingRequestStatus Status,
    PairedClient? Client = null,
    string? StreamingPairToken = null,
    DateTime? ExpiresAtUtc = null);
