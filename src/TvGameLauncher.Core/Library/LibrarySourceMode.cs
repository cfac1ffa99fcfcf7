/*
 * Maps free-form setting text onto one of two mode constants: Normalize turns any unmatched value
 * into native, while IsValid reports whether the text names either mode.
 */
using System;

namespace TvGameLauncher.Core.Library;

/// <summary>
/// Defines the library source: native or Playnite.
/// </summary>
public static class LibrarySourceMode
{
    public const string Native = "native";
    public const string Playnite = "playnite";

    public static string Normalize(string? value)
    {
        // Example: " PLAYNITE " is trimmed and matches, giving "playnite"; null or "steam" gives
        // "native".
        return string.Equals(value?.Trim(), Playnite, StringComparison.OrdinalIgnoreCase)
            ? Playnite
            : Native;
    }

    public static bool IsValid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var v = value.Trim();
        return v.Equals(Native, StringComparison.OrdinalIgnoreCase)
            || v.Equals(Playnite, StringComparison.OrdinalIgnoreCase);
    }
}
