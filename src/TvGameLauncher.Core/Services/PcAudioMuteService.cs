using System.Text.Json;
using TvGameLauncher.Core.Abstractions;

namespace TvGameLauncher.Core.Services;

// Optional local-audio suppression for active TV streaming sessions.
// When enabled, the PC's physical default output device is muted
// while a TV session is active, then restored when the session ends.
//
// Notes:
// - Controlled by the "localaudio" setting; localaudio=false mutes the PC.
// - Enabled by default for streaming sessions.
public sealed class PcAudioMuteService : IDisposable
{
    private readonly IPcAudioEndpointSystem _audio;
    private readonly MoonlightSettingsStore? _settingsStore;
    private readonly ILauncherLogger _log;

    private readonly object _lock = new();
    /// <summary>
    /// Keys are endpoint ids, compared case-insensitively; values are the mute state seen before
    /// this service first touched each endpoint.
    /// </summary>
    private readonly Dictionary<string, bool> _savedOriginalMutes = new(StringComparer.OrdinalIgnoreCase);
    private string? _lastPhysicalEndpointId;

    private bool _sessionActive;
    private bool _mutePcEnabled;
    private bool _disposed;

    public PcAudioMuteService(
        IPcAudioEndpointSystem audio,
        ILauncherLogger log,
        MoonlightSettingsStore? settingsStore = null)
    {
        _audio = audio ?? throw new ArgumentNullException(nameof(audio));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _settingsStore = settingsStore;

        // The startup value is kept until the next session start, which reads the setting again.
        _mutePcEnabled = ReadMutePcEnabled();
        _audio.DefaultRenderEndpointChanged += OnDefaultRenderEndpointChanged;

        if (_settingsStore != null)
        {
            _settingsStore.SettingsChanged += OnMoonlightSettingsChanged;
        }
    }

    public bool IsSessionActive
    {
        get
        {
            lock (_lock)
            {
                return _sessionActive;
            }
        }
    }

    public static bool IsVirtualStreamingEndpoint(string? friendlyName)
    {
        // Endpoints are classed as virtual purely by friendly name, so a physical device with that
        // text in its name is never muted.
        return !string.IsNullOrWhiteSpace(friendlyName) &&
               friendlyName.Contains("Steam Streaming", StringComparison.OrdinalIgnoreCase);
    }

    public void OnSessionStarted()
    {
        // The setting is read outside the lock so the store is not called while _lock is held.
        var mute = ReadMutePcEnabled();
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            _sessionActive = true;
            _mutePcEnabled = mute;
            if (!mute)
            {
                // Session started while PC mute was disabled: don't touch
                // the default endpoint (leaves existing mute state alone).
                return;
            }

            MuteCurrentDefaultIfPhysicalLocked();
        }
    }

    public void OnSessionEnded()
    {
        string? preferredId;
        lock (_lock)
        {
            _sessionActive = false;
            // The id is captured under the lock but recovery runs after it, because recovery makes
            // its own audio calls.
            preferredId = _lastPhysicalEndpointId;
            RestoreEndpointsLocked();
        }
        // Recovery runs on every session end, whether or not muting was enabled.
        RecoverOrphanedVirtualDefaultIfNeeded(_audio, _log, preferredId);
    }

    /// <summary>
    /// Recovery path for streaming-PC crashes/exits where the virtual audio
    /// endpoint can remain the Windows default after the process is gone.
    ///
    /// If a session was ended and the default render endpoint is still the
    /// virtual streaming device, switch the default back to the last/first
    /// active physical render endpoint. If the default is not virtual,
    /// leave the current default untouched.
    /// </summary>
    public static bool RecoverOrphanedVirtualDefaultIfNeeded(
        IPcAudioEndpointSystem audio,
        ILauncherLogger log,
        string? preferredPhysicalId = null)
    {
        if (audio == null)
        {
            return false;
        }

        AudioEndpointInfo? current;
        try
        {
            current = audio.GetDefaultRenderEndpoint();
        }
        catch (Exception ex)
        {
            log.Log("audio", "WARN: Failed to query default audio endpoint during orphan check: " + ex.Message);
            return false;
        }

        if (current == null || !IsVirtualStreamingEndpoint(current.FriendlyName))
        {
            return false;
        }

        IReadOnlyList<AudioEndpointInfo> active;
        try
        {
            active = audio.GetActiveRenderEndpoints();
        }
        catch (Exception ex)
        {
            log.Log("audio", "WARN: Failed to enumerate active audio endpoints: " + ex.Message);
            return false;
        }

        AudioEndpointInfo? target = null;
        if (!string.IsNullOrWhiteSpace(preferredPhysicalId))
        {
            // The remembered physical endpoint is preferred only if it is still active and not
            // virtual.
            target = active.FirstOrDefault(e =>
                string.Equals(e.Id, preferredPhysicalId, StringComparison.OrdinalIgnoreCase) &&
                !IsVirtualStreamingEndpoint(e.FriendlyName));
        }

        // Otherwise the first active non-virtual endpoint with an id is chosen; enumeration order
        // decides.
        target ??= active.FirstOrDefault(e =>
            !string.IsNullOrWhiteSpace(e.Id) &&
            !IsVirtualStreamingEndpoint(e.FriendlyName));

        if (target == null)
        {
            return false;
        }

        try
        {
            // A false result from SetDefaultRenderEndpoint counts as no recovery, and no unmute is
            // tried.
            if (!audio.SetDefaultRenderEndpoint(target.Id))
            {
                return false;
            }

            // The target was selected from non-virtual endpoints, so clear a
            // stale mute from the previous streaming session when Windows
            // reports that state after restoring the default device.
            if (target.IsMuted)
            {
                audio.SetEndpointMute(target.Id, false);
            }

            log.Log("audio", $"Restored physical default audio endpoint '{target.FriendlyName}' after orphaned virtual endpoint '{current.FriendlyName}'.");
            return true;
        }
        catch (Exception ex)
        {
            log.Log("audio", "WARN: Failed to restore physical default audio endpoint '" + target.FriendlyName + "': " + ex.Message);
            return false;
        }
    }

    public void OnMuteSettingChanged(bool mutePcEnabled)
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _mutePcEnabled = mutePcEnabled;

            // Only meaningful while a streaming session is active;
            // at session start we re-check the setting anyway.
            if (!_sessionActive)
            {
                return;
            }

            // Switching the setting on mid-session mutes the current default; switching it off
            // restores saved states at once.
            if (mutePcEnabled)
            {
                MuteCurrentDefaultIfPhysicalLocked();
            }
            else
            {
                RestoreEndpointsLocked();
            }
        }
    }

    private void OnMoonlightSettingsChanged(
        IReadOnlyDictionary<string, JsonElement> snapshot)
    {
        // A localaudio value that is neither true nor false counts as mute.
        bool muted = true;
        if (snapshot.TryGetValue("localaudio", out var el))
        {
            if (el.ValueKind == JsonValueKind.True)
            {
                muted = false;  // localaudio=true → don't mute
            }
            else if (el.ValueKind == JsonValueKind.False)
            {
                muted = true;
            }
        }
        else
        {
            // Key not in the snapshot: re-read from the store.
            muted = ReadMutePcEnabled();
        }

        OnMuteSettingChanged(muted);
    }

    private bool ReadMutePcEnabled()
    {
        // Default: mute PC audio while streaming (privacy / no duplicate sound).
        if (_settingsStore == null)
        {
            return true;
        }

        // - localaudio defaults to false
        // - localaudio=false → mute PC audio
        // - localaudio=true  → leave PC audio playing
        return !_settingsStore.GetBoolSetting("localaudio", false);
    }

    // ── Internals ───────────────────────────────────────────────────────────

    private void OnDefaultRenderEndpointChanged(AudioEndpointInfo endpoint)
    {
        lock (_lock)
        {
            if (_disposed || !_sessionActive || !_mutePcEnabled)
            {
                return;
            }

            // A new default device chosen mid-session is muted too, and its original state is
            // recorded the first time it is seen.
            MuteIfPhysicalLocked(endpoint);
        }
    }

    private void MuteCurrentDefaultIfPhysicalLocked()
    {
        AudioEndpointInfo? endpoint;
        try
        {
            endpoint = _audio.GetDefaultRenderEndpoint();
        }
        catch (Exception ex)
        {
            _log.Log("audio", "WARN: Failed to query default audio endpoint: " + ex.Message);
            return;
        }

        if (endpoint == null)
        {
            return;
        }

        MuteIfPhysicalLocked(endpoint);
    }

    private void MuteIfPhysicalLocked(AudioEndpointInfo endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint.Id) ||
            IsVirtualStreamingEndpoint(endpoint.FriendlyName))
        {
            return;
        }

        // This is the last physical endpoint seen, used at session end to pick a recovery target.
        _lastPhysicalEndpointId = endpoint.Id;

        // Track endpoints we touch so we can restore them at session end.
        // Only record original mute state the first time we see them.
        if (!_savedOriginalMutes.ContainsKey(endpoint.Id))
        {
            // The original state is recorded even when muting later fails, so restore may unmute
            // an endpoint that was never muted.
            _savedOriginalMutes[endpoint.Id] = endpoint.IsMuted;
        }

        if (endpoint.IsMuted)
        {
            // Already muted (by user or prior logic); nothing to do.
            return;
        }

        try
        {
            if (_audio.SetEndpointMute(endpoint.Id, true))
            {
                _log.Log("audio", "Muted physical PC audio output '" + endpoint.FriendlyName + "' for active TV session.");
            }
        }
        catch (Exception ex)
        {
            _log.Log("audio", "WARN: Failed to mute physical PC audio output '" + endpoint.FriendlyName + "': " + ex.Message);
        }
    }

    private void RestoreEndpointsLocked()
    {
        foreach (var (id, originalMuted) in _savedOriginalMutes)
        {
            // If the user had the endpoint unmuted before we started, restore that.
            // If it was already muted by the user, leave it muted.
            if (!originalMuted)
            {
                try
                {
                    if (_audio.SetEndpointMute(id, false))
                    {
                        _log.Log("audio", "Restored PC audio output mute state (endpoint=" + id + ").");
                    }
                }
                catch (Exception ex)
                {
                    _log.Log("audio", "WARN: Failed to restore PC audio output '" + id + "': " + ex.Message);
                }
            }
        }

        // Cleared even when a restore fails, so failed endpoints are not retried.
        _savedOriginalMutes.Clear();
    }

    public void Dispose()
    {
        // Unsubscribing happens before the lock, so Dispose can be called twice safely; a callback
        // already running is stopped by the _disposed check.
        _audio.DefaultRenderEndpointChanged -= OnDefaultRenderEndpointChanged;
        if (_settingsStore != null)
        {
            _settingsStore.SettingsChanged -= OnMoonlightSettingsChanged;
        }

        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _sessionActive = false;
            RestoreEndpointsLocked();
        }

        // This service disposes the audio system passed in, so callers must not keep using it
        // afterwards.
        _audio.Dispose();
    }
}
