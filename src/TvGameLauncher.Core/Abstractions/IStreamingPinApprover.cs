namespace TvGameLauncher.Core.Abstractions;

public sealed record StreamingPinApprovalResult(bool Success, string? Error);

/// <summary>Approves a Moonlight pairing PIN on the streaming host.</summary>
public interface IStreamingPinApprover
{
    Task<StreamingPinApprovalResult> ApprovePinAsync(string pin, string clientName, CancellationToken ct = default);
}
