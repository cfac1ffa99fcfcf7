using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Abstractions;

/// <summary>Captures the machine's environment (OS, monitors, NICs, GPU, overlays) for diagnostics.</summary>
public interface IEnvironmentProbe
{
    DiagnosticsEnvironment Capture(ScreenBounds primaryScreen, IReadOnlyList<ProcessSummary>? processes = null);
}
