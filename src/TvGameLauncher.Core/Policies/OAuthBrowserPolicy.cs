using System.Text.RegularExpressions;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Policies;

/// <summary>
/// Recognises a store launcher's OAuth / sign-in page opened in a web browser while a game is
/// starting, so the window watcher can keep it off the TV and offer an opt-in reveal.
/// </summary>
public static partial class OAuthBrowserPolicy
{
    /// <summary>The same browser list the process filter ignores as game windows.</summary>
    public static IReadOnlyCollection<string> BrowserProcesses => ProcessFilterPolicy.BrowserProcesses;

    /// <summary>
    /// How far the window-wait deadline is pushed once a login browser shows up: long enough to
    /// type a password and answer a two-factor prompt.
    /// </summary>
    public static TimeSpan OAuthWaitExtension { get; } = TimeSpan.FromMinutes(5);

    /// <summary>Case-insensitive; a trailing ".exe" is ignored and blank names match nothing.</summary>
    public static bool IsBrowserProcess(string processName) => ProcessFilterPolicy.IsBrowserProcess(processName);

    /// <summary>True when a browser title reads like a sign-in, login or authorisation page.</summary>
    public static bool IsOAuthTitle(string? title) =>
        !string.IsNullOrWhiteSpace(title) && OAuthTitleRegex().IsMatch(title);

    /// <summary>
    /// A browser window not handled yet whose title looks like OAuth, and which either was not
    /// open when the launch started or has changed its title since (a tab that navigated to a
    /// login page). With no baseline every such window counts as new.
    /// </summary>
    public static bool IsOAuthCandidate(
        string process,
        string title,
        long handle,
        IReadOnlySet<long> handled,
        IReadOnlyDictionary<long, string>? baselineTitles)
    {
        if (!IsBrowserProcess(process) || handled.Contains(handle) || !IsOAuthTitle(title))
            return false;

        return baselineTitles is null
            || !baselineTitles.TryGetValue(handle, out var baselineTitle)
            || !string.Equals(baselineTitle, title, StringComparison.Ordinal);
    }

    /// <summary>The first window, in input order, that <see cref="IsOAuthCandidate"/> accepts.</summary>
    public static VisibleWindowInfo? FindOAuthBrowserWindow(
        IEnumerable<VisibleWindowInfo> windows,
        IReadOnlySet<long> handled,
        IReadOnlyDictionary<long, string>? baselineTitles) =>
        windows.FirstOrDefault(w => IsOAuthCandidate(w.ProcessName, w.Title, w.Handle, handled, baselineTitles));

    /// <summary>
    /// Whole-word phrases in English plus the Polish, German, French and Spanish sign-in words,
    /// e.g. "Sign in to Steam", "Epic Games | Log in", "Riot Sign On", "Zaloguj się".
    /// </summary>
    [GeneratedRegex(
        @"\b(sign[\s-]?in|sign[\s-]?on|log[\s-]?in|log[\s-]?on|authori[sz]e|authori[sz]ation|authenticat\w*|oauth|sso|two[\s-]?factor|2fa|verification|zaloguj|logowanie|anmelden|connexion|iniciar sesi[oó]n)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex OAuthTitleRegex();
}
