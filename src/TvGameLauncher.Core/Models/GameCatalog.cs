namespace TvGameLauncher.Core.Models;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// gamelist_v2.json 的顶层结构：
///   { "updated_at": "...", "count": N, "installed_count": M, "games": [ {...}, ... ] }
/// </summary>
public sealed class GameCatalog
{
    [JsonPropertyName("updated_at")]
    public string? UpdatedAt { get; set; }

    /// <summary>
    /// Stored as a separate field and never derived from Games here, so it can differ from
    /// Games.Count unless the writer keeps them in step.
    /// </summary>
    [JsonPropertyName("count")]
    public int Count { get; set; }

    /// <summary>
    /// Also stored rather than computed from the Installed flags of the entries.
    /// </summary>
    [JsonPropertyName("installed_count")]
    public int InstalledCount { get; set; }

    /// <summary>
    /// Starts as an empty list, so a file without "games" deserializes to no entries instead of
    /// null.
    /// </summary>
    [JsonPropertyName("games")]
    public List<GameEntry> Games { get; set; } = new();
}

/// <summary>单条游戏记录（平铺式）。</summary>
public sealed class GameEntry
{
    /// <summary>稳定 ID（steam_xxx / epic_aid_xxx / ubisoft_xxx）；老数据没有时为空字符串。</summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; } = "";

    /// <summary>
    /// Defaults to an empty string when the JSON has no "name" field.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Defaults to true, so a record whose JSON has no "installed" field is read as installed.
    /// </summary>
    [JsonPropertyName("installed")]
    public bool Installed { get; set; } = true;

    /// <summary>封面（可选）。</summary>
    [JsonPropertyName("cover_url")]
    public string? CoverUrl { get; set; }

    /// <summary>背景图（可选）。没有时回退 CoverUrl。</summary>
    [JsonPropertyName("bg_url")]
    public string? BgUrl { get; set; }

    /// <summary>
    /// 最近一次通过启动器启动这款游戏的 UTC 时间（ISO 8601）。
    /// 仅本机维度，存 gamelist_v2.json。
    /// </summary>
    [JsonPropertyName("last_played")]
    public string? LastPlayed { get; set; }

    /// <summary>
    /// 累计游玩时长（秒）。
    /// 仅本机维度，存 gamelist_v2.json；老数据没有该字段（按 0 处理）。
    /// </summary>
    [JsonPropertyName("playtime_sec")]
    public long PlaytimeSec { get; set; }

    /// <summary>
    /// 启动信息（可执行文件）。
    /// </summary>
    [JsonPropertyName("launch_exe")]
    public LaunchExecutable? LaunchExe { get; set; }

    /// <summary>
    /// 无需 exe 启动的游戏所用的 URI（例如 Epic 协议调用）。
    /// </summary>
    [JsonPropertyName("launch_uri")]
    public string? LaunchUri { get; set; }

    /// <summary>
    /// 游戏的安装根目录。
    /// </summary>
    [JsonPropertyName("install_dir")]
    public string? InstallDir { get; set; }

    /// <summary>
    /// 平台标记：steam / epic / ea / ubisoft 等。
    /// </summary>
    [JsonPropertyName("launcher")]
    public string? Launcher { get; set; }

    /// <summary>
    /// Falls back to CoverUrl when BgUrl is null, empty or only whitespace; the result is null when
    /// both are missing.
    /// </summary>
    public string? ResolveBackdropUrl() => string.IsNullOrWhiteSpace(BgUrl) ? CoverUrl : BgUrl;
}

/// <summary>启动信息。</summary>
public sealed class LaunchExecutable
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("path")]
    public string? Path { get; set; }

    [JsonPropertyName("arguments")]
    public string? Arguments { get; set; }

    [JsonPropertyName("working_dir")]
    public string? WorkingDir { get; set; }
}
