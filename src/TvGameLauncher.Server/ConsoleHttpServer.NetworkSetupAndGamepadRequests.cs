using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Win32;
using TvGameLauncher.Core;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.Server;

public sealed partial class ConsoleHttpServer : IDisposable
{
    /// <param name="BandwidthMbps">Bandwidth estimate.</param>
    /// <param name="RttMs">RTT to the TV (ms).</param>
    /// <param name="JitterMs">Jitter (ms).</param>
    /// <param name="PacketLossPct">Packet loss (%).</param>
    /// <param name="PcInterfaceType">PC interface.</param>
    /// <param name="Display">Screen resolution/mode as the client reports it.</param>
    /// <param name="ClientName">Client name (optional).</param>
    /// <param name="ProbeTransport">How the TV measured the RTT.</param>
    /// <param name="PcLinkSpeedMbps">PC link speed in Mbit/s, if known.</param>
    /// <param name="TvInterfaceType">TV interface.</param>
    private sealed record NetworkEvaluateRequest(
        [property: JsonPropertyName("bandwidth_mbps")]
        double BandwidthMbps,
        [property: JsonPropertyName("rtt_ms")]
        double RttMs,
        [property: JsonPropertyName("jitter_ms")]
        double JitterMs,
        [property: JsonPropertyName("packet_loss_pct")]
        double PacketLossPct,
        [property: JsonPropertyName("pc_interface_type")]
        string? PcInterfaceType = null,
        [property: JsonPropertyName("display")]
        ClientDisplayCapabilities? Display = null,
        [property: JsonPropertyName("client_name")]
        string? ClientName = null,
    [property: JsonPropertyName("probe_transport")]
        string? ProbeTransport = null,
        [property: JsonPropertyName("pc_link_speed_mbps")]
        int? PcLinkSpeedMbps = null,
        [property: JsonPropertyName("tv_interface_type")]
        string? TvInterfaceType = null);

    /// <param name="UserAgent">Client profile.</param>
    /// <param name="AppVersion">Client app version.</param>
    /// <param name="Events">Event list.</param>
    private sealed record TvEventsIngestRequest(
        [property: JsonPropertyName("user_agent")]
        string? UserAgent = null,
        [property: JsonPropertyName("app_version")]
        string? AppVersion = null,
        [property: JsonPropertyName("events")]
        IReadOnlyList<TvClientEvent>? Events = null);

    /// <param name="SkipApollo">Skip the Apollo setup.</param>
    /// <param name="ForceApollo">Force the Apollo setup again.</param>
    /// <param name="SwitchNetworkToPrivate">Switch the network profiles to Private.</param>
    private sealed record SystemSetupRunPayload(
        [property: JsonPropertyName("skip_apollo")]
        bool SkipApollo = false,
        [property: JsonPropertyName("force_apollo")]
        bool ForceApollo = false,
        [property: JsonPropertyName("switch_network_to_private")]
        bool SwitchNetworkToPrivate = false);

    /// <summary>
    /// Request body for toggling gamepad identity. A missing "enabled" field binds to false, so an
    /// empty JSON object is read as a request to disable, not as a no-op.
    /// </summary>
    private sealed record GamepadIdentityRequest(
        [property: JsonPropertyName("enabled")]
        bool Enabled = false);

    /// <summary>
    /// Request body for pinging one gamepad by "id". When the field is absent, Id is the empty
    /// string rather than null, so handlers that need a real id must test for empty, not just for
    /// null.
    /// </summary>
    private sealed record GamepadPingRequest(
        [property: JsonPropertyName("id")]
        string Id = "");
}
