/*
 * Resolves a UI language from a setting or the system culture, and supplies fixed English and
 * Polish strings for status lines, the desktop tile and the tray menu. ResolveLanguage returns one
 * of the two codes; the other methods take such a code and fall back to English for anything but
 * Polish.
 */
using System;
using System.Globalization;

namespace TvGameLauncher.Core.Policies;

/// <summary>Languages the server UI and tray can display.</summary>
public static class ConsoleLocalization
{
    public const string English = "en";
    public const string Polish = "pl";

    /// <summary>
    /// An explicit pl or en setting, or a regional form like pl-PL, wins. Blank or auto defers to
    /// the given culture name, or to the current UI culture when none is given. Any other value
    /// gives English, so "fr" yields en even on a Polish system.
    /// </summary>
    public static string ResolveLanguage(string? setting, string? systemCultureName = null)
    {
        // Trimming and lower-casing make the match ignore case and spaces; null counts as blank.
        var normalized = (setting ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized == Polish || normalized.StartsWith("pl-", StringComparison.Ordinal))
        {
            return Polish;
        }

        if (normalized == English || normalized.StartsWith("en-", StringComparison.Ordinal))
        {
            return English;
        }

        if (string.IsNullOrEmpty(normalized) || normalized == "auto")
        {
            var system = (systemCultureName ?? CultureInfo.CurrentUICulture.Name ?? string.Empty)
                .Trim()
                .ToLowerInvariant();
            return system == Polish || system.StartsWith("pl-", StringComparison.Ordinal)
                ? Polish
                : English;
        }

        return English;
    }

    /// <summary>Status line text for the given status key in the given language.</summary>
    public static string GetStatusText(string? status, string? language)
    {
        // Only an exact pl code, in any case, picks Polish. Regional forms like pl-PL fall to
        // English, so pass the output of ResolveLanguage.
        var pl = string.Equals(language, Polish, StringComparison.OrdinalIgnoreCase);
        // Keys are matched trimmed and lower-cased; unknown or null keys give an empty string, and
        // ready is an alias of game_ready.
        return (status ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "waking_pc" => pl ? "Wybudzanie komputera (Wake-on-LAN)..." : "Waking up PC (Wake-on-LAN)...",
            "preparing_game" => pl ? "Przelaczanie ekranu VDD i uruchamianie gry..." : "Switching to TV display and launching game...",
            "waiting_game_window" => pl ? "Oczekiwanie na uruchomienie okna gry..." : "Waiting for game window...",
            "game_starting" => pl ? "Uruchamianie okna gry..." : "Starting game window...",
            "launching_tv" => pl ? "Laczenie ze streamem..." : "Connecting to stream...",
            "game_ready" or "ready" => pl ? "Gra gotowa — otwieranie obrazu..." : "Game ready — opening stream...",
            "stopping" => pl ? "Zamykanie sesji..." : "Closing session...",
            "syncing_library" => pl ? "Synchronizacja biblioteki..." : "Syncing library...",
            "sync_done" => pl ? "Biblioteka zsynchronizowana." : "Library synced.",
            "sync_error" => pl ? "Synchronizacja biblioteki nie powiodla sie." : "Library sync failed.",
            "sync_error_playnite_running" => pl ? "Zamknij Playnite i sprobuj ponownie." : "Close Playnite and try again.",
            "error_pc_offline" => pl ? "Komputer nie odpowiada (sprawdz zasilanie)." : "PC is not responding (check power).",
            _ => string.Empty,
        };
    }

    public static string GetDesktopTileName(string? language) =>
        string.Equals(language, Polish, StringComparison.OrdinalIgnoreCase) ? "Pulpit PC" : "PC Desktop";

    /// <summary>
    /// Both branches must keep the same argument order, since TrayStrings is positional. The two
    /// format strings each take one value in {0}, the PIN or the saved file path.
    /// </summary>
    public static TrayStrings GetTrayStrings(string? language)
    {
        return string.Equals(language, Polish, StringComparison.OrdinalIgnoreCase)
            ? new TrayStrings(
                "Status",
                "Otwórz panel diagnostyczny (/ui)",
                "Paruj nowy TV (wygeneruj PIN)",
                "Odśwież bibliotekę Playnite",
                "Eksportuj diagnostykę (.json)...",
                "Przywróć ekran i audio / Zakończ sesję",
                "Wyjdź",
                "Parowanie nowego TV — PC Console Server",
                "Kod PIN: {0} (ważny przez 5 minut)",
                "Eksport diagnostyki — PC Console Server",
                "Zapisano plik diagnostyczny: {0}")
            : new TrayStrings(
                "Status",
                "Open Diagnostics Panel (/ui)",
                "Pair New TV (Generate PIN)",
                "Refresh Playnite Library",
                "Export Diagnostics (.json)...",
                "Restore Display & Audio / End Session",
                "Exit",
                "Pair New TV — PC Console Server",
                "PIN Code: {0} (valid for 5 minutes)",
                "Diagnostics Export — PC Console Server",
                "Saved diagnostics file: {0}");
    }
}

/// <summary>
/// Positional record of tray labels; the members ending in Format are composite format strings with
/// a single {0} slot.
/// </summary>
public sealed record TrayStrings(
    string StatusPrefix,
    string OpenDashboard,
    string PairTv,
    string SyncLibrary,
    string ExportDiagnostics,
    string ForceReset,
    string Exit,
    string PairBalloonTitle,
    string PairBalloonFormat,
    string ExportBalloonTitle,
    string ExportBalloonFormat);
