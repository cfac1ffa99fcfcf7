// TEMP placeholder - replaced by the real implementation
namespace TvGameLauncher.Core.Policies;
public static class ProcessFilterPolicy
{
    public static IReadOnlyCollection<string> BrowserProcesses => throw new NotImplementedException();
    public static IReadOnlySet<string> CancelReaperExtraSkip => throw new NotImplementedException();
    public static bool IsAntiCheatProcess(string? p) => throw new NotImplementedException();
    public static bool IsIgnoredGameWindowProcess(string? p) => throw new NotImplementedException();
    public static bool IsKnownOverlayProcess(string p) => throw new NotImplementedException();
    public static bool IsSkipCloseOrTrackProcess(string p) => throw new NotImplementedException();
}
public static class OAuthBrowserPolicy
{
    public static IReadOnlyCollection<string> BrowserProcesses => throw new NotImplementedException();
    public static TimeSpan OAuthWaitExtension => throw new NotImplementedException();
    public static bool IsBrowserProcess(string p) => throw new NotImplementedException();
    public static bool IsOAuthTitle(string? t) => throw new NotImplementedException();
    public static bool IsOAuthCandidate(string process, string title, long handle, IReadOnlySet<long> handled, IReadOnlyDictionary<long, string>? baselineTitles) => throw new NotImplementedException();
    public static Models.VisibleWindowInfo? FindOAuthBrowserWindow(IEnumerable<Models.VisibleWindowInfo> windows, IReadOnlySet<long> handled, IReadOnlyDictionary<long, string>? baselineTitles) => throw new NotImplementedException();
}
