/*
 * Immutable snapshot of a window's handle, process, size and style flags, with a visibility test
 * and a diagnostic string.
 */
namespace TvGameLauncher.Core.Models;

public sealed record VisibleWindowInfo(
    long Handle,
    int Pid,
    string ProcessName,
    string Title,
    int Width,
    int Height,
    bool IsMinimized,
    bool IsCloaked = false,
    byte? LayeredAlpha = null,
    long ExStyle = 0,
    bool? HasCaption = null,
    bool? IsFixedSizeDialog = null,
    bool? IsCaptureProtected = null,
    bool? IsOnPrimaryMonitor = null,
    bool? IsFullscreenOnAnyMonitor = null)
{
    /// <summary>
    /// True only when not minimized, not cloaked, and alpha is null or nonzero; alpha 0 counts as
    /// hidden.
    /// </summary>
    public bool IsActuallyVisible => !IsMinimized && !IsCloaked && (LayeredAlpha == null || LayeredAlpha > 0);
    public string FormatDiagnosticFlags() =>
        $", exStyle=0x{ExStyle:X}, cloaked={IsCloaked}, iconic={IsMinimized}, alpha={(LayeredAlpha.HasValue ? LayeredAlpha.Value.ToString() : "n/a")}";
}
