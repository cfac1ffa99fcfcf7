/*
 * Chooses one GPU from a list of adapter names and reports whether it can hardware-encode AV1.
 * Evaluate trims the names and drops blanks, virtual or remote adapters and case-insensitive
 * duplicates. It then takes the first AV1-capable name, else the first discrete-looking one, else
 * the first survivor. Matching relies on substrings and the three regexes at the end. The result
 * record serializes as "name" and "supports_av1_encode".
 */
using System.Text.RegularExpressions;

namespace TvGameLauncher.Core.Policies;

public sealed record PcGpuCapabilities(
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("supports_av1_encode")] bool SupportsAv1Encode);

public static partial class GpuCapabilitiesPolicy
{
    private static readonly string[] VirtualAdapterHints =
    [
        "microsoft basic",
        "virtual display",
        "iddsample",
        "sudomaker",
        "parsec",
        "meta virtual",
        "oculus",
        "citrix",
        "vmware",
        "hyper-v",
        "remote display"
    ];

    public static PcGpuCapabilities Evaluate(IEnumerable<string> rawGpuNames)
    {
        // Example: "Microsoft Basic Render Driver", "Intel(R) UHD Graphics" and "NVIDIA GeForce
        // RTX 3060" give "NVIDIA GeForce RTX 3060" with false: the first is virtual, none match
        // AV1, and only the last contains NVIDIA.
        var names = new List<string>();
        foreach (var raw in rawGpuNames)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var trimmed = raw.Trim();
            if (IsVirtualAdapter(trimmed) ||
                names.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            names.Add(trimmed);
        }

        if (names.Count == 0)
        {
            // Empty input, or input where every name is filtered out, yields an empty name and
            // false.
            return new PcGpuCapabilities("", false);
        }

        var selected = names.FirstOrDefault(SupportsHardwareAv1Encode)
            ?? names.FirstOrDefault(IsDiscreteGpu)
            ?? names[0];
        return new PcGpuCapabilities(selected, SupportsHardwareAv1Encode(selected));
    }

    public static bool SupportsHardwareAv1Encode(string gpuName)
    {
        if (string.IsNullOrWhiteSpace(gpuName))
        {
            return false;
        }

        var name = gpuName.Trim();
        if (NvidiaAv1Regex().IsMatch(name))
        {
            return true;
        }

        // Any name containing both "NVIDIA" and "Ada", case-insensitively and anywhere in the
        // string, also counts as AV1-capable.
        if (name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) &&
            name.Contains("Ada", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (AmdAv1Regex().IsMatch(name))
        {
            return true;
        }

        if (IntelArcRegex().IsMatch(name))
        {
            return true;
        }

        return false;
    }

    private static bool IsVirtualAdapter(string name)
    {
        foreach (var hint in VirtualAdapterHints)
        {
            if (name.Contains(hint, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Integrated Intel names such as "Intel(R) UHD Graphics" fail here, but any Intel Arc name
    /// passes.
    /// </summary>
    private static bool IsDiscreteGpu(string name) =>
        name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("GeForce", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("Radeon RX", StringComparison.OrdinalIgnoreCase) ||
        IntelArcRegex().IsMatch(name);

    /// <summary>
    /// Matches RTX plus four digits starting with 4, 5 or 6, such as "RTX 4070" or "RTX5090"; "RTX
    /// 3080" fails.
    /// </summary>
    [GeneratedRegex(@"\bRTX\s*(4|5|6)\d{3}\b", RegexOptions.IgnoreCase)]
    private static partial Regex NvidiaAv1Regex();

    /// <summary>
    /// "Radeon RX 7900 XTX" matches; "RX 6800" fails because its first digit is below 7.
    /// </summary>
    [GeneratedRegex(@"\bRX\s*(7|8|9)\d{3}\b", RegexOptions.IgnoreCase)]
    private static partial Regex AmdAv1Regex();

    /// <summary>
    /// Matches "Intel" followed later by the word "Arc", or "Arc" plus A or B and three digits,
    /// such as "Arc A770".
    /// </summary>
    [GeneratedRegex(@"\bIntel\b.*\bArc\b|\bArc\s*(A|B)\d{3}\b", RegexOptions.IgnoreCase)]
    private static partial Regex IntelArcRegex();
}
