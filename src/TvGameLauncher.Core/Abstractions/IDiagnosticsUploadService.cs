using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Abstractions;

/// <summary>Uploads an exported diagnostics document and returns the code the receiver gave it.</summary>
public interface IDiagnosticsUploadService
{
    Task<DiagnosticsUploadResult> UploadAsync(string json, CancellationToken ct);
}
