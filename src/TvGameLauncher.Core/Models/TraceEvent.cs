using System.Text.Json.Serialization;

namespace TvGameLauncher.Core.Models;

/// <summary>
/// Single instrumentation record, serialized with <c>System.Text.Json</c>.
///
/// Numeric fields use <see cref="long"/> / <see cref="int"/> with nullability for "not applicable".
/// </summary>
/// <param name="TMs">Millisecond timestamp of the event.</param>
public sealed record TraceEvent(
    [property: JsonPropertyName("t_ms")] long TMs,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("pid")] int? Pid = null,
    [property: JsonPropertyName("action")] string? Action = null,
    [property: JsonPropertyName("target_handle")] long? TargetHandle = null,
    [property: JsonPropertyName("result")] string? Result = null,
    [property: JsonPropertyName("last_error")] int? LastError = null,
    [property: JsonPropertyName("windows")] IReadOnlyList<TraceWindowSnapshot>? Windows = null,
    [property: JsonPropertyName("processes")] IReadOnlyList<TraceProcessSnapshot>? Processes = null);

/// <summary>
/// Snapshot of one window as seen while tracing.
/// </summary>
/// <param name="Win32">Raw Win32 window style bits captured for this window.</param>
public sealed record TraceWindowSnapshot(
    [property: JsonPropertyName("handle")] long Handle,
    [property: JsonPropertyName("pid")] int Pid,
    [property: JsonPropertyName("process_name")] string ProcessName,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("is_minimized")] bool IsMinimized,
    [property: JsonPropertyName("has_caption")] bool? HasCaption = null,
    [property: JsonPropertyName("is_capture_protected")] bool? IsCaptureProtected = null,
    [property: JsonPropertyName("is_on_primary")] bool? IsOnPrimary = null,
    [property: JsonPropertyName("is_fullscreen_on_any")] bool? IsFullscreenOnAny = null,
    [property: JsonPropertyName("is_fixed_size_dialog")] bool? IsFixedSizeDialog = null,
    [property: JsonPropertyName("win32")] WindowWin32Metadata? Win32 = null);


/// <summary>
/// Raw Win32 flags captured for a window (style bits unchanged).
/// </summary>
/// <param name="Style">Base style bits from GWL_STYLE.</param>
/// <param name="ExStyle">Extended style bits from GWL_EXSTYLE.</param>
/// <param name="ClassName">Raw Win32 window class name.</param>
/// <param name="HasOwner">Indicates whether the window has an owner.</param>
/// <param name="Cloaked">Indicates whether the window is cloaked.</param>
/// <param name="IsIconic">Minimization state.</param>
/// <param name="LayeredAlpha">Opacity of a layered window, when known.</param>
public sealed record WindowWin32Metadata(
    [property: JsonPropertyName("style")] long Style,
    [property: JsonPropertyName("ex_style")] long ExStyle,
    [property: JsonPropertyName("class_name")] string ClassName,
    [property: JsonPropertyName("has_owner")] bool HasOwner,
    [property: JsonPropertyName("cloaked")] bool Cloaked,
    [property: JsonPropertyName("is_iconic")] bool IsIconic = false,
    [property: JsonPropertyName("layered_alpha")] byte? LayeredAlpha = null);
