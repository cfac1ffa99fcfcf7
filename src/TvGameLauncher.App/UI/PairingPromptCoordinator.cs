/*
 * Shows a PairingConfirmForm for each new request raised by PairingManager, and closes it when the
 * manager reports that request resolved. Manager events may arrive off the UI thread, so both
 * handlers marshal onto the invoker control's thread. _openForms is read and changed only on that
 * thread and holds one popup per request id. No popup is shown if one is already open for the id,
 * if a visible setup modal handles pairing inline, or if the request is no longer pending.
 */
using System.Windows.Forms;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;
using TvGameLauncher.Core.Abstractions;

namespace TvGameLauncher.App.UI;

public sealed class PairingPromptCoordinator : IDisposable
{
    private readonly Control _invoker;
    private readonly PairingManager _pairing;
    private readonly MoonlightSettingsStore _settingsStore;
    private readonly ILauncherLogger _log;
    /// <summary>
    /// Volatile because it is read in event handlers that may run on other threads and is written
    /// in Dispose.
    /// </summary>
    private volatile bool _disposed;
    private readonly Dictionary<string, PairingConfirmForm> _openForms = new(StringComparer.Ordinal);

    public PairingPromptCoordinator(
        Control invoker,
        PairingManager pairing,
        MoonlightSettingsStore settingsStore,
        ILauncherLogger log)
    {
        _invoker = invoker;
        _pairing = pairing;
        _settingsStore = settingsStore;
        _log = log;

        _pairing.PairingRequestCreated += OnRequestCreated;
        _pairing.PairingRequestResolved += OnRequestResolved;
    }

    private void OnRequestCreated(PairingRequestSummary req)
    {
        // Failures from BeginInvoke are logged here instead of propagating back into
        // PairingManager's event raise.
        if (_disposed || _invoker.IsDisposed) return;
        try
        {
            if (_invoker.InvokeRequired)
            {
                _invoker.BeginInvoke(new System.Action(() => ShowFormOnUiThread(req)));
            }
            else
            {
                ShowFormOnUiThread(req);
            }
        }
        catch (Exception ex)
        {
            _log.Log("pair", "WARN: Failed to dispatch pairing popup: " + ex.Message);
        }
    }

    private void OnRequestResolved(PairingRequestSummary req)
    {
        if (_disposed || _invoker.IsDisposed) return;
        try
        {
            if (_invoker.InvokeRequired)
            {
                _invoker.BeginInvoke(new System.Action(() => CloseFormOnUiThread(req.RequestId)));
            }
            else
            {
                CloseFormOnUiThread(req.RequestId);
            }
        }
        catch (Exception ex)
        {
            _log.Log("pair", "WARN: Failed to dispatch pairing popup close: " + ex.Message);
        }
    }

    private void ShowFormOnUiThread(PairingRequestSummary req)
    {
        if (_disposed || _invoker.IsDisposed) return;
        // A repeated created event for the same id does not open a second popup.
        if (_openForms.ContainsKey(req.RequestId)) return;

        // When a visible FirstRunSetupModal handles pairing inline, skip the
        // standalone popup so two Approve/Reject surfaces don't overlap.
        var hasInlinePairingModal = Application.OpenForms
            .OfType<FirstRunSetupModal>()
            .Any(f => !f.IsDisposed && f.Visible && f.IsHandlingPairingInline);
        if (hasInlinePairingModal) return;

        // The request may have been resolved or expired between the event and this queued call;
        // only requests that are still pending get a popup.
        if (!_pairing.GetPendingRequests().Any(r => string.Equals(r.RequestId, req.RequestId, StringComparison.Ordinal)))
        {
            return;
        }

        var language = ConsoleLocalization.ResolveLanguage(_settingsStore.GetLanguageSetting(), null);
        // Any language other than "pl" (compared case-insensitively) gives the English strings.
        var isPolish = string.Equals(language, "pl", StringComparison.OrdinalIgnoreCase);

        var form = new PairingConfirmForm(req, isPolish,
            onApprove: id =>
            {
                var result = _pairing.ApprovePairingRequest(id);
                // On success the approved client's name is logged; on failure the returned error
                // is logged.
                _log.Log("pair", result.Success
                    ? $"Desktop popup approved TV pairing '{result.Client?.Name}' (id={id})"
                    : $"Desktop popup approve failed ({result.Error}, id={id})");
            },
            onReject: id =>
            {
                _pairing.RejectPairingRequest(id);
                _log.Log("pair", $"Desktop popup rejected TV pairing (id={id})");
            });

        // Removes the entry however the form closes: a button, expiry, or CloseFormOnUiThread.
        form.FormClosed += (_, __) =>
        {
            _openForms.Remove(req.RequestId);
        };

        _openForms[req.RequestId] = form;

        form.Show();
    }

    private void CloseFormOnUiThread(string requestId)
    {
        if (!_openForms.TryGetValue(requestId, out var form)) return;
        // Removing the entry before Close means the form's FormClosed handler finds nothing left
        // to remove; either way the id ends up out of the map.
        _openForms.Remove(requestId);
        try
        {
            if (!form.IsDisposed)
            {
                form.Close();
            }
        }
        catch (Exception ex)
        {
            _log.Log("pair", $"WARN: Failed to close pairing popup ({requestId}): " + ex.Message);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before unhooking, so UI-thread calls already queued see it and do not open new
        // popups.
        _disposed = true;
        _pairing.PairingRequestCreated -= OnRequestCreated;
        _pairing.PairingRequestResolved -= OnRequestResolved;

        try
        {
            if (!_invoker.IsDisposed)
            {
                var closeAll = new System.Action(() =>
                {
                    // The snapshot is needed because each Close raises FormClosed, which removes
                    // entries from _openForms during the loop.
                    foreach (var form in _openForms.Values.ToArray())
                    {
                        try { if (!form.IsDisposed) form.Close(); } catch { }
                    }
                    _openForms.Clear();
                });

                if (_invoker.InvokeRequired)
                {
                    _invoker.BeginInvoke(closeAll);
                }
                else
                {
                    closeAll();
                }
            }
        }
        catch (Exception ex)
        {
            _log.Log("pair", "WARN: Failed to close pairing popups on dispose: " + ex.Message);
        }
    }
}
