namespace TvGameLauncher.Core.Models;

using System.Text.Json.Serialization;

/// <summary>
/// 进程快照（JSON 输出 DTO）。
///
/// MainWindowHandle 用 long 类型，句柄超过 int.MaxValue (2147483647) 时也能完整保存，
/// 以免影响 MoveWindow 把游戏搬到虚拟屏的能力。
/// </summary>
public sealed record TraceProcessSnapshot(
    [property: JsonPropertyName("pid")] int Pid,
    [property: JsonPropertyName("process_name")] string ProcessName,
    [property: JsonPropertyName("main_window_title")] string MainWindowTitle,
    [property: JsonPropertyName("main_window_handle")] long MainWindowHandle,
    [property: JsonPropertyName("executable_path")] string ExecutablePath);
