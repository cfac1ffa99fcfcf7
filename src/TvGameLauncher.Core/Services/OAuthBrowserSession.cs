using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Per-launch OAuth browser state: the browser windows open before the launch (baseline), the
/// detected login browser waiting for the user's opt-in, and the reveal request that the overlay
/// raises on the UI thread and the watch loop consumes.
/// </summary>
public sealed class OAuthBrowserSession
{
    private readonly object _gate = new();
    private Dictionary<long, string> _baselineTitles = new();
    private bool _revealRequested;
    private long _pendingHandle;
    private string? _pendingBrowserName;
    private long _revealedHandle;

    public int BaselineCount { get { lock (_gate) return _baselineTitles.Count; } }

    public IReadOnlyDictionary<long, string> BaselineTitles { get { lock (_gate) return _baselineTitles; } }

    public long PendingHandle { get { lock (_gate) return _pendingHandle; } }

    public string? PendingBrowserName { get { lock (_gate) return _pendingBrowserName; } }

    public long RevealedHandle { get { lock (_gate) return _revealedHandle; } }

    public void CaptureBaseline(IReadOnlyList<VisibleWindowInfo> browserWindows)
    {
        var titles = new Dictionary<long, string>();
        foreach (var w in browserWindows)
            titles[w.Handle] = w.Title;
        lock (_gate) _baselineTitles = titles;
    }

    public void MarkDetected(VisibleWindowInfo browserWindow)
    {
        lock (_gate)
        {
            _pendingHandle = browserWindow.Handle;
            _pendingBrowserName = browserWindow.ProcessName;
        }
    }

    public void RequestReveal()
    {
        lock (_gate) _revealRequested = true;
    }

    /// <summary>True once per reveal request while a detected browser is pending.</summary>
    public bool TryConsumeReveal(out long handle)
    {
        lock (_gate)
        {
            handle = 0;
            if (!_revealRequested) return false;
            _revealRequested = false;
            if (_pendingHandle == 0) return false;
            handle = _pendingHandle;
            _revealedHandle = handle;
            _pendingHandle = 0;
            _pendingBrowserName = null;
            return true;
        }
    }
}
