namespace TvGameLauncher.Core.Policies;

using TvGameLauncher.Core.Models;

/// <summary>
/// Steam Big Picture toast policy.
/// Pure policy — no WPF, no I/O, no clock.
/// </summary>
public static class SteamBigPicturePolicy
{
    /// <summary>Toast message shown when Steam Big Picture is detected.</summary>
    public const string ToastMessage = "Wykryto Steam Big Picture · Wskazówki znajdziesz w menu powrotu";

    /// <summary>Returns true if the window title identifies Steam Big Picture.</summary>
    public static bool IsSteamBigPictureWindow(VisibleWindowInfo? window)
    {
        if (window is null)
        {
            return false;
        }
        return IsSteamBigPictureTitle(window.Title);
    }

    /// <summary>Checks if a title string matches the Steam Big Picture identity pattern.</summary>
    public static bool IsSteamBigPictureTitle(string? title)
    {
        // Blank or whitespace titles are rejected before matching, so an unnamed foreground window
        // never triggers the toast.
        if (string.IsNullOrWhiteSpace(title))
        {
            return false;
        }
        // The match is a case-insensitive substring, so any window title containing the phrase,
        // with extra text around it, counts.
        return title.Contains("Steam Big Picture", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Given a foreground window after focus loss, returns the toast message
    /// if Steam Big Picture is the new foreground. Returns null otherwise.
    /// </summary>
    public static string? GetFocusLossToastMessage(VisibleWindowInfo? foregroundWindow)
    {
        // A null foreground window after focus loss yields no toast rather than an error.
        if (!IsSteamBigPictureWindow(foregroundWindow))
        {
            return null;
        }
        return ToastMessage;
    }
}
