using System.Collections.Generic;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Library;

/// <summary>
/// Holds the outcome of a scanner probe: discovered games plus local client state.
/// </summary>
public sealed record ScannerProbeResult(
    IReadOnlyList<GameEntry> Games,
    bool ClientInstalled,
    string? ClientVersion = null,
    int ManifestsSeen = 0,
    IReadOnlyList<string>? SampleKeys = null,
    string? UriScheme = null,
    bool? UriRegistered = null
);
