/*
 * Scrubs text and settings before they go into remote diagnostics. SanitizeInlineSecrets is the
 * shared scrubber: it masks user names in paths first and then runs the secret, email and IPv4
 * patterns in a fixed order. Window titles, log lines and config paths reuse it. Other helpers
 * turn VPN-like interface names into "[VPN]", reduce the config to counts and presence flags, and
 * list running processes that match known overlay or gamepad-conflict names.
 */
using System.Text.RegularExpressions;
using TvGameLauncher.Core.Library.Artwork;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Platforms;

namespace TvGameLauncher.Core.Policies;

/// <summary>
/// PII and secret scrubbing for remote-act diagnostics.
/// </summary>
public static partial class DiagnosticsSanitizer
{
    public const string RedactedPlaceholder = "[REDACTED]";

    public static string? SanitizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            // Null, empty or whitespace input comes back unchanged, so a null stays null.
            return path;
        }

        // Group 1 keeps the drive and Users prefix and only the user name is swapped. Example:
        // "C:\Users\name\Game" becomes "C:\Users\<USER>\Game".
        var sanitized = WindowsUserPathRegex().Replace(path, "$1<USER>");
        sanitized = UnixUserPathRegex().Replace(sanitized, "$1<USER>");
        return sanitized;
    }

    /// <summary>
    /// Redacts a foreground window title unless it is an OAuth page in a browser, belongs to a configured
    /// platform process or an anti-cheat process, or matches the active game we launched ourselves.
    /// </summary>
    public static string SanitizeWindowTitle(
        string? title,
        string? processName,
        string? activeGameName = null,
        PlatformRegistry? platforms = null)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return "";
        }

        var proc = (processName ?? "").Trim();
        var registry = platforms ?? PlatformRegistry.Default;

        // For browser processes only OAuth page titles are kept, after inline scrubbing. Every
        // other browser title is redacted.
        if (OAuthBrowserPolicy.IsBrowserProcess(proc))
        {
            if (OAuthBrowserPolicy.IsOAuthTitle(title))
            {
                return SanitizeInlineSecrets(title);
            }

            return RedactedPlaceholder;
        }

        // Titles of platform clients and anti-cheat processes are kept, but still pass through
        // inline scrubbing.
        if (registry.FindByProcessName(proc) is not null || ProcessFilterPolicy.IsAntiCheatProcess(proc))
        {
            return SanitizeInlineSecrets(title);
        }

        if (!string.IsNullOrWhiteSpace(activeGameName))
        {
            var expected = ArtworkTitleMatcher.NormalizeTitle(activeGameName);
            var actual = ArtworkTitleMatcher.NormalizeTitle(title);
            // A title matches the active game if its normalized form equals or contains the
            // normalized game name, or if the process name equals the trimmed game name. All three
            // checks are skipped when normalization of the game name yields an empty string.
            if (!string.IsNullOrEmpty(expected) &&
                (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase) ||
                 actual.Contains(expected, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(proc, activeGameName.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                return SanitizeInlineSecrets(title);
            }
        }

        return RedactedPlaceholder;
    }

    public static string SanitizeNetworkInterfaceName(string? name, string? type)
    {
        var interfaceType = (type ?? "").Trim();
        // Tunnel and PPP interface types map to "[VPN]" before the name is checked at all.
        if (string.Equals(interfaceType, "Tunnel", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(interfaceType, "Ppp", StringComparison.OrdinalIgnoreCase))
        {
            return "[VPN]";
        }

        var value = (name ?? "").Trim();
        // Hints are matched as case-insensitive substrings, so any name containing "vpn" anywhere
        // is masked. Names that match no hint come back trimmed.
        foreach (var hint in VpnInterfaceHints)
        {
            if (value.Contains(hint, StringComparison.OrdinalIgnoreCase))
            {
                return "[VPN]";
            }
        }

        return value;
    }

    public static SanitizedConsoleConfig? SanitizeConfig(ConsoleConfig? config)
    {
        if (config is null)
        {
            return null;
        }

        // Identifiers and the webhook URL are reduced to presence flags. The games directory gets
        // its user name masked and falls back to "". A null client list counts as 0.
        return new SanitizedConsoleConfig(
            Port: config.Port,
            DiscoveryPort: config.DiscoveryPort,
            HasSunshineHostUuid: !string.IsNullOrWhiteSpace(config.SunshineHostUuid),
            SunshineAppId: config.SunshineAppId,
            HaWebhookConfigured: !string.IsNullOrWhiteSpace(config.ResolveHomeAssistantWebhookUrl()),
            HaGamesDir: SanitizePath(config.HaGamesDir) ?? "",
            PairedClientsCount: config.PairedClients?.Count ?? 0);
    }

    public static string? SanitizeLogLine(string? line)
    {
        // Null and empty lines both become "", not null.
        return string.IsNullOrEmpty(line) ? "" : SanitizeInlineSecrets(line);
    }

    public static IReadOnlyList<string> DetectKnownOverlays(IEnumerable<ProcessSummary>? processes) =>
        DetectMatchingProcesses(processes, name => ProcessFilterPolicy.IsKnownOverlayProcess(name));

    public static IReadOnlyList<string> DetectKnownGamepadConflicts(IEnumerable<ProcessSummary>? processes) =>
        DetectMatchingProcesses(
            processes,
            name => GamepadConflictProcessNames.Any(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase)));

    private static IReadOnlyList<string> DetectMatchingProcesses(
        IEnumerable<ProcessSummary>? processes,
        Func<string, bool> predicate)
    {
        if (processes is null)
        {
            return Array.Empty<string>();
        }

        // The case-insensitive set drops duplicates and keeps the casing seen first. Sorting makes
        // the output order the same across runs.
        var matches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in processes)
        {
            if (string.IsNullOrWhiteSpace(process.ProcessName))
            {
                continue;
            }

            var normalized = process.ProcessName.Trim();
            if (predicate(normalized))
            {
                matches.Add(normalized);
            }
        }

        return matches.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Generic value scanner for arbitrary log / error text we are about to embed in a diagnostic.
    /// Redacts paths and the most common secret shapes; safe to call on any string.
    /// </summary>
    public static string SanitizeInlineSecrets(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        var sanitized = SanitizePath(text) ?? "";
        // Paths are scrubbed first. The key group is kept and the value is cut at whitespace, "&"
        // or a quote, so "?token=abc&x=1" becomes "?token=[REDACTED]&x=1".
        sanitized = SecretQueryParamRegex().Replace(sanitized, "$1[REDACTED]");
        // Example: "--token value" becomes "--token [REDACTED]". This flag list does not include
        // "webhook", unlike the query-parameter list.
        sanitized = SecretCliFlagRegex().Replace(sanitized, "$1[REDACTED]");
        // The pattern consumes the closing quote of the value, so the replacement adds it back to
        // keep the JSON shape.
        sanitized = JsonTokenFieldRegex().Replace(sanitized, "$1[REDACTED]\"");
        sanitized = BearerTokenRegex().Replace(sanitized, "Bearer [REDACTED]");
        sanitized = EmailRegex().Replace(sanitized, "[EMAIL]");
        // Each IPv4-shaped match is passed to MaskIpv4Match, which decides whether to keep, partly
        // mask or replace it.
        sanitized = Ipv4Regex().Replace(sanitized, m => MaskIpv4Match(m));
        return sanitized;
    }

    /// <summary>Mask any IPv4 that isn't loopback or a known LAN block. LAN addresses get the last
    /// octet masked too because seeing "192.168.1.42" is rarely useful and is mildly identifying.</summary>
    private static string MaskIpv4Match(Match m)
    {
        if (!int.TryParse(m.Groups[1].Value, out var a) || a > 255 ||
            !int.TryParse(m.Groups[2].Value, out var b) || b > 255 ||
            !int.TryParse(m.Groups[3].Value, out var c) || c > 255 ||
            !int.TryParse(m.Groups[4].Value, out var d) || d > 255)
        {
            return m.Value; // malformed match, leave it
        }

        // Loopback and 0.0.0.0 are non-identifying.
        if ((a == 127 && b == 0 && c == 0 && d == 1) || (a == 0 && b == 0 && c == 0 && d == 0))
        {
            return m.Value;
        }

        var isLan = a == 10 ||
                    (a == 192 && b == 168) ||
                    (a == 172 && b is >= 16 and <= 31);
        return isLan ? $"{a}.{b}.{c}.x" : "[IP]";
    }

    private static readonly string[] VpnInterfaceHints =
    [
        "tailscale",
        "wireguard",
        "nord",
        "proton",
        "mullvad",
        "zerotier",
        "openvpn",
        "hamachi",
        "vpn",
        "wintun",
        "warp",
        "cloudflare",
    ];

    private static readonly string[] GamepadConflictProcessNames =
    [
        "DS4Windows",
        "DSX",
        "DualSenseX",
        "reWASD",
        "reWASDGui",
        "vJoyConf",
        "vJoyConfig",
    ];

    /// <summary>
    /// The user segment is matched lazily up to the next slash, whitespace, quote, parenthesis,
    /// comma, semicolon or end of text, so the rest of the path survives.
    /// </summary>
    [GeneratedRegex(@"([A-Za-z]:\\Users\\)[^\\/\s""']+?(?=[\\/\s""'),;]|$)", RegexOptions.IgnoreCase)]
    private static partial Regex WindowsUserPathRegex();

    [GeneratedRegex(@"(/(?:Users|home)/)[^/\s""']+?(?=[/\s""'),;]|$)", RegexOptions.IgnoreCase)]
    private static partial Regex UnixUserPathRegex();

    /// <summary>
    /// The value ends at whitespace, "&amp;" or a quote, so the parameters after it are kept.
    /// </summary>
    [GeneratedRegex(@"((?:token|apikey|api_key|secret|password|auth|webhook)=)[^\s&""']+", RegexOptions.IgnoreCase)]
    private static partial Regex SecretQueryParamRegex();

    [GeneratedRegex(@"(--?(?:token|apikey|api_key|secret|password|auth)\s+)[^\s""']+", RegexOptions.IgnoreCase)]
    private static partial Regex SecretCliFlagRegex();

    [GeneratedRegex(@"(""(?:streaming_)?pair_token""\s*:\s*"")[^""]*""", RegexOptions.IgnoreCase)]
    private static partial Regex JsonTokenFieldRegex();

    [GeneratedRegex(@"Bearer\s+[A-Za-z0-9\-._~+\/]+=*", RegexOptions.IgnoreCase)]
    private static partial Regex BearerTokenRegex();

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")]
    private static partial Regex EmailRegex();

    /// <summary>
    /// The word boundaries stop a match from starting or ending in the middle of a longer digit
    /// run.
    /// </summary>
    [GeneratedRegex(@"\b(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})\b")]
    private static partial Regex Ipv4Regex();
}
