/*
 * Records for a pairing session's PIN with its UTC expiry, and the outcome of completing pairing.
 */
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Services;

public sealed record PairingSessionInfo(
    string Pin,
    DateTime ExpiresAtUtc
);

public sealed record PairingCompletionResult(
    bool Success,
    string Error,
    PairedClient? Client,
    string? StreamingPairToken = null
);
