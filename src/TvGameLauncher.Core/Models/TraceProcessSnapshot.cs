namespace TvGameLauncher.Core.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Process snapshot (JSON output DTO).
///
/// MainWindowHandle is a long, so a handle above int.MaxValue (2147483647) is kept whole and
/// MoveWindow can still move the game to the virtual display.
/// </summary>
public sealed record TraceProcessSnapshot(
    [property: JsonPropertyName("pid")] int Pid,
    [property: JsonPropertyName("process_name")] string ProcessName,
    [property: JsonPropertyName("main_window_title")] string MainWindowTitle,
    [property: JsonPropertyName("main_window_handle")] long MainWindowHandle,
    [property: JsonPropertyName("executable_path")] string ExecutablePath);
