/*
 * Defines the contract that platform library scanners implement, plus the stateless helpers they
 * share. A scanner returns game rows and can wrap them in a diagnostic envelope. The helpers
 * compare timestamps, turn names into ids, confine paths to a root directory, check the registry
 * for URI handlers and sanitise sample keys for diagnostic output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.Core.Library;

public interface ILibraryScanner
{
    string PlatformId { get; }

    IReadOnlyList<GameEntry> Scan(ILibraryEnvironment env);

    /// <summary>Run <see cref="Scan"/> and wrap its rows in a structured diagnostic
    /// envelope; success means at least one row was found. Implementations
    /// override this when richer per-tier evidence (e.g. VDF path probes) is
    /// available.</summary>
    ScannerProbeResult ScanWithDiagnostics(ILibraryEnvironment env)
    {
        var rows = Scan(env);
        // Only the rows, success flag and row count are filled and the other diagnostic fields
        // stay null, so an empty scan reports failure with no reason attached.
        return new ScannerProbeResult(rows, rows.Count > 0, null, rows.Count, null, null, null);
    }
}

/// <summary>Last-played + playtime for a single game id on a given platform.</summary>
public readonly record struct PlatformGameStats(string? LastPlayedUtc, long PlaytimeSec);

public static partial class LibraryScannerHelpers
{
    /// <summary>
    /// A blank candidate never wins, and any non-blank candidate beats a blank existing value. When
    /// both parse, values without a zone are taken as UTC before comparing; otherwise it falls back
    /// to an ordinal string comparison.
    /// </summary>
    public static bool IsNewerIsoTimestamp(string? candidate, string? existing)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return false;
        if (string.IsNullOrWhiteSpace(existing)) return true;
        if (DateTimeOffset.TryParse(candidate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var a)
            && DateTimeOffset.TryParse(existing, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var b))
            return a > b;
        return string.CompareOrdinal(candidate, existing) > 0;
    }

    public static string CleanName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        return raw.Replace("\r", " ").Replace("\n", " ").Trim();
    }

    public static string SlugifyOrHash(string name)
    {
        // Example: "Half-Life 2!" lowercases to "half-life 2!", each run of non-[a-z0-9]
        // characters becomes "-", and trimming dashes gives "half-life-2". Non-ASCII letters are
        // replaced too.
        var slug = NonAlnumRegex().Replace(name.ToLowerInvariant(), "-").Trim('-');
        if (!string.IsNullOrWhiteSpace(slug)) return slug;
        // Names with no ASCII letter or digit fall back to the first 6 bytes of the SHA-256 of the
        // UTF-8 name, giving 12 lowercase hex characters.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(name));
        return Convert.ToHexString(hash[..6]).ToLowerInvariant();
    }

    public static bool IsPathInsideRoot(string rootDir, string candidatePath)
    {
        try
        {
            // Appending a separator stops a sibling such as C:\Games2 from matching the root
            // C:\Games, and the comparison ignores case.
            var root = Path.GetFullPath(rootDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(candidatePath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any exception from path normalisation counts as being outside the root.
            return false;
        }
    }

    public static bool IsUriSchemeRegistered(ILibraryEnvironment env, string scheme)
    {
        if (string.IsNullOrWhiteSpace(scheme)) return false;
        var trimmed = scheme.Trim().TrimEnd(':');
        // The per-user class registration is checked before the machine-wide one. Trailing colons
        // are stripped, so "steam:" and "steam" are treated the same.
        if (!string.IsNullOrWhiteSpace(env.ReadRegistryString(RegistryRoot.CurrentUser, $"Software\\Classes\\{trimmed}\\shell\\open\\command", "")))
            return true;
        return !string.IsNullOrWhiteSpace(env.ReadRegistryString(RegistryRoot.LocalMachine, $"SOFTWARE\\Classes\\{trimmed}\\shell\\open\\command", ""));
    }

    public static readonly string[] UninstallRoots = new[]
    {
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
    };

    /// <summary>Sanitise a scanner's collected sample key set before including it
    /// in diagnostic output: caps per-key length at 48 chars, drops anything
    /// with chars outside [A-Za-z0-9_.-:], de-dupes case-insensitively, caps
    /// total at <paramref name="maxCount"/>.</summary>
    public static IReadOnlyList<string>? SanitizeSampleKeys(IEnumerable<string>? rawKeys, int maxCount = 16)
    {
        if (rawKeys is null) return null;
        var normalized = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in rawKeys)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var key = raw.Trim();
            // Truncation happens before the character check, so only the first 48 characters are
            // validated and compared for duplicates.
            if (key.Length > 48) key = key.Substring(0, 48);
            if (!SafeKeyRegex().IsMatch(key)) continue;
            // Duplicates are found ignoring case, and the first spelling seen is the one kept.
            if (!seen.Add(key)) continue;
            normalized.Add(key);
            if (normalized.Count >= maxCount) break;
        }
        // Null input, or input from which no key survives, yields null rather than an empty list.
        return normalized.Count > 0 ? normalized : null;
    }

    [GeneratedRegex("[^a-z0-9]+", RegexOptions.Compiled)]
    private static partial Regex NonAlnumRegex();

    [GeneratedRegex(@"^[A-Za-z0-9_.\-:]+$", RegexOptions.Compiled)]
    private static partial Regex SafeKeyRegex();
}
