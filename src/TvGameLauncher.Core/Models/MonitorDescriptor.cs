using System.Text.Json.Serialization;

namespace TvGameLauncher.Core.Models;

/// <summary>
/// A display/monitor attached to the machine.
/// </summary>
public sealed record MonitorDescriptor(
    [property: JsonPropertyName("device_name")] string DeviceName,
    [property: JsonPropertyName("is_primary")] bool IsPrimary,
    [property: JsonPropertyName("left")] int Left,
    [property: JsonPropertyName("top")] int Top,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("dpi_scale")] double DpiScale);
