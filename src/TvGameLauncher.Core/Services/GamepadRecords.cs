/*
 * Immutable value types for gamepad state: a timestamped navigation action with its source, one
 * controller's description with battery, player slot and connection, and a count-plus-list
 * snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using TvGameLauncher.Core.Abstractions;

namespace TvGameLauncher.Core.Services
{
    public readonly record struct GamepadNavEvent(string Action, string Source, long TimestampMs);

    public sealed record GamepadControllerInfo(
        string Name,
        string Kind,
        int? BatteryPercent,
        bool IsCharging,
        string Id = "",
        int PlayerIndex = 0,
        string? ColorHex = null,
        string ConnectionType = "unknown");

    public sealed record GamepadSummarySnapshot(int ConnectedCount, IReadOnlyList<GamepadControllerInfo> Controllers)
    {
        /// <summary>
        /// One shared instance for the state with no controllers: count zero and an empty array.
        /// </summary>
        public static readonly GamepadSummarySnapshot Empty = new(0, Array.Empty<GamepadControllerInfo>());
    }
}
