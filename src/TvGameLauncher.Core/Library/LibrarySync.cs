using System.Collections.Generic;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.Core.Library;

/// <summary>Caller knobs passed by the rust → C# command surface.</summary>
public sealed record LibrarySyncOptions(
    bool ClosePlayniteFirst = false,
    string? ExplicitSource = null,
    bool DryRun = false);

/// <summary>Outcome of a library scan, including provenance for diagnostics UI.</summary>
public sealed record LibrarySyncResult(
    bool Success,
    string? ProviderId,
    int GameCount,
    int InstalledCount,
    IReadOnlyList<ScannerReport> Scanners,
    string? ErrorReason = null,
    string? ErrorMessage = null,
    GameCatalog? Catalog = null);
