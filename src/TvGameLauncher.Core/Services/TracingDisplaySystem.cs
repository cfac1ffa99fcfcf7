/*
 * Passes each primary-display switch to the wrapped display system unchanged, then logs its
 * direction, requested size and returned key to the diagnostics recorder.
 */
using TvGameLauncher.Core.Abstractions;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Decorator that records every display-driver switch into the diagnostics trace.
/// </summary>
public sealed class TracingDisplaySystem : IDisplaySystem
{
    private readonly IDisplaySystem _inner;
    private readonly DiagnosticsTraceRecorder _recorder;

    public TracingDisplaySystem(IDisplaySystem inner, DiagnosticsTraceRecorder recorder)
    {
        _inner = inner;
        _recorder = recorder;
    }

    public string SwitchPrimary(bool toVdd, uint targetWidth = 2560, uint targetHeight = 1440, bool dryRun = false)
    {
        string key = _inner.SwitchPrimary(toVdd, targetWidth, targetHeight, dryRun);
        // Runs after the inner call, so a switch that throws is never logged.
        _recorder.RecordDisplaySwitch(toVdd, targetWidth, targetHeight, key);
        return key;
    }
}
