using System.Text.Json.Serialization;

namespace TvGameLauncher.Core.Models;

/// <summary>
/// A non-sensitive description of a network interface attached to the machine.
/// </summary>
public sealed record NetworkInterfaceDescriptor(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("has_gateway")] bool HasGateway,
    [property: JsonPropertyName("ipv4_subnet")] string Ipv4Subnet);
