using System.Collections.Generic;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.Core.Policies;

/// <summary>
/// Assigns stable 1-based <see cref="GamepadControllerInfo.PlayerIndex"/> and a distinct color per
/// controller for the session. The assignment only changes when the set of connected controllers changes, so
/// pressing buttons never reshuffles player numbers. A controller keeps its color for as long as it stays
/// connected.
/// </summary>
public sealed class ControllerIdentityAssigner
{
    // High-contrast, reasonably bright colors that are still easy to tell apart from each other.
    private static readonly string[] ColorPalette =
    [
        "#3B82F6", // blue
        "#F97316", // orange
        "#10B981", // emerald
        "#EC4899", // pink
        "#A855F7", // violet
        "#EAB308", // amber
        "#06B6D4", // cyan
        "#EF4444", // red
    ];

    /// <summary>
    /// Keyed by the same id ResolveKey returns, so slot-fallback controllers keep their color only
    /// while they stay in the same list position.
    /// </summary>
    private readonly Dictionary<string, string> _assignedColors = new(StringComparer.Ordinal); // controller id -> color hex
    private readonly Random _rng;
    private readonly object _lock = new();

    public ControllerIdentityAssigner(Random? rng = null)
    {
        _rng = rng ?? Random.Shared;
    }

    public IReadOnlyList<GamepadControllerInfo> Assign(IReadOnlyList<GamepadControllerInfo> rawControllers)
    {
        // An empty snapshot means every controller is gone, so all colors are forgotten and the
        // next connect starts from a full palette.
        if (rawControllers.Count == 0)
        {
            lock (_lock)
            {
                _assignedColors.Clear();
            }

            return Array.Empty<GamepadControllerInfo>();
        }

        lock (_lock)
        {
            // Stable ids per connected slot for this snapshot.
            var activeIds = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < rawControllers.Count; i++)
            {
                // Two controllers sharing one non-blank Id collapse to a single key and therefore
                // get the same color.
                var key = ResolveKey(rawControllers[i], i);
                activeIds.Add(key);
            }

            // Forget color assignments for controllers that are no longer connected so they get a fresh
            // color if they reconnect; assignments for still-connected controllers are preserved.
            foreach (var key in _assignedColors.Keys.Where(k => !activeIds.Contains(k)).ToList())
            {
                _assignedColors.Remove(key);
            }

            // Case-insensitive so a stored color differing only in hex letter case still counts as
            // taken.
            var usedColors = new HashSet<string>(_assignedColors.Values, StringComparer.OrdinalIgnoreCase);
            var assigned = new List<GamepadControllerInfo>(rawControllers.Count);

            for (var i = 0; i < rawControllers.Count; i++)
            {
                var raw = rawControllers[i];
                var key = ResolveKey(raw, i);

                if (!_assignedColors.TryGetValue(key, out var color))
                {
                    // Only newly seen keys draw a color; existing keys keep theirs even if
                    // PlayerIndex shifts.
                    color = PickDistinctColor(usedColors);
                    _assignedColors[key] = color;
                    usedColors.Add(color);
                }

                // PlayerIndex follows list order, so disconnecting player 1 renumbers the rest
                // while their colors stay put.
                assigned.Add(raw with
                {
                    Id = key,
                    PlayerIndex = i + 1,
                    ColorHex = color,
                });
            }

            return assigned;
        }
    }

    /// <summary>
    /// Picks randomly among free palette entries; with a ninth concurrent controller a duplicate
    /// color is unavoidable.
    /// </summary>
    private string PickDistinctColor(HashSet<string> usedColors)
    {
        var unused = ColorPalette.Where(c => !usedColors.Contains(c)).ToArray();
        if (unused.Length > 0)
        {
            return unused[_rng.Next(unused.Length)];
        }

        // More concurrent controllers than palette colors: fall back to any palette color.
        return ColorPalette[_rng.Next(ColorPalette.Length)];
    }

    /// <summary>
    /// Blank ids fall back to "slot:N" using the zero-based list position.
    /// </summary>
    private static string ResolveKey(GamepadControllerInfo ctrl, int fallbackIndex) =>
        !string.IsNullOrWhiteSpace(ctrl.Id) ? ctrl.Id : $"slot:{fallbackIndex}";
}
