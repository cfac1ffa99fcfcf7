/*
 * Fans gamepad navigation actions out to subscribers, each holding its own bounded channel, and
 * delivers an event only to subscribers of the target role. Subscribe hands back a channel reader
 * that the caller drains. Unsubscribe removes the entry and completes the channel. Alongside
 * delivery, the hub keeps a short locked history of non-directional events and the latest summary
 * snapshot. It also forwards ping and identity requests to handlers that some other component
 * registers. Subscribers live in a concurrent dictionary, while the summary and identity flag sit
 * in volatile fields, so readers on any thread see the latest assignment.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace TvGameLauncher.Core.Services;

public sealed class GamepadNavigationHub
{
    private readonly record struct SubscriberEntry(
        GamepadStreamRole Role,
        Channel<GamepadNavEvent> Channel);

    /// <summary>
    /// Keyed by subscription id; a concurrent map lets Publish and the counters enumerate while
    /// other threads subscribe or unsubscribe.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SubscriberEntry> _subscribers = new();
    private readonly Queue<GamepadNavEvent> _recentBridgeEvents = new();
    private readonly object _historyLock = new();

    /// <summary>
    /// Once 30 events are held, each new one evicts the oldest, so the count stays at 30.
    /// </summary>
    private const int MaxRecentBridgeEvents = 30;

    private volatile GamepadSummarySnapshot _summary = GamepadSummarySnapshot.Empty;

    /// <summary>
    /// Both handlers are null until RegisterControlHandlers runs. Until then, pings resolve to
    /// false and identity toggles only update the flag.
    /// </summary>
    private Func<string, Task<bool>>? _pingHandler;
    private Action<bool>? _identityToggleHandler;
    private volatile bool _identityEnabled;

    /// <summary>
    /// Each of these properties scans the whole subscriber map on every read.
    /// </summary>
    public int SubscriberCount => CountRole(GamepadStreamRole.TvUi);
    public bool HasSubscribers => HasRole(GamepadStreamRole.TvUi);
    public int StreamSubscriberCount => CountRole(GamepadStreamRole.Stream);
    public bool HasStreamSubscribers => HasRole(GamepadStreamRole.Stream);
    public GamepadSummarySnapshot CurrentSummary => _summary;
    public bool IdentityEnabled => _identityEnabled;

    public void RegisterControlHandlers(
        Func<string, Task<bool>>? pingHandler,
        Action<bool>? identityToggleHandler)
    {
        _pingHandler = pingHandler;
        _identityToggleHandler = identityToggleHandler;
    }

    public void SetIdentityEnabled(bool enabled)
    {
        _identityEnabled = enabled;
        // The flag is stored before the handler runs, so a handler that reads IdentityEnabled sees
        // the new value.
        _identityToggleHandler?.Invoke(enabled);
    }

    public Task<bool> PingControllerAsync(string controllerId) =>
        _pingHandler?.Invoke(controllerId) ?? Task.FromResult(false);

    public ChannelReader<GamepadNavEvent> Subscribe(out Guid subscriptionId, GamepadStreamRole role = GamepadStreamRole.TvUi)
    {
        subscriptionId = Guid.NewGuid();

        // Capacity is 32 with DropOldest: a slow reader loses its oldest events instead of
        // blocking Publish. SingleReader assumes one consumer per returned reader.
        Channel<GamepadNavEvent> channel = Channel.CreateBounded<GamepadNavEvent>(
            new BoundedChannelOptions(32)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false
            });

        _subscribers[subscriptionId] = new SubscriberEntry(role, channel);
        return channel.Reader;
    }

    public void Unsubscribe(Guid subscriptionId)
    {
        // Only a present entry gets completed, so a repeated or unknown id is a no-op. Completing
        // ends the reader's read loop.
        if (_subscribers.TryRemove(subscriptionId, out SubscriberEntry entry))
        {
            entry.Channel.Writer.TryComplete();
        }
    }

    public void Publish(string action, string source = "pc", GamepadStreamRole targetRole = GamepadStreamRole.TvUi)
    {
        // Null or blank actions are neither delivered nor recorded in history.
        if (string.IsNullOrWhiteSpace(action))
        {
            return;
        }

        var navEvent = new GamepadNavEvent(action, source, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // History is recorded before the empty check, so events still reach GetRecentBridgeEvents
        // when no one is subscribed.
        RecordHighLevelEvent(navEvent);

        if (_subscribers.IsEmpty)
        {
            return;
        }

        foreach (KeyValuePair<Guid, SubscriberEntry> pair in _subscribers)
        {
            // The target role defaults to TvUi, so Stream subscribers receive only events
            // published explicitly for their role.
            if (pair.Value.Role != targetRole)
            {
                continue;
            }

            // The result is ignored: a full channel drops its oldest event, and a write to a
            // completed channel is skipped.
            pair.Value.Channel.Writer.TryWrite(navEvent);
        }
    }

    public IReadOnlyList<GamepadNavEvent> GetRecentBridgeEvents()
    {
        lock (_historyLock)
        {
            // Copies under the lock, so the caller gets a stable array ordered oldest first.
            return _recentBridgeEvents.ToArray();
        }
    }

    private void RecordHighLevelEvent(GamepadNavEvent evt)
    {
        // Directional moves are excluded from history; any other action is kept.
        if (evt.Action is "up" or "down" or "left" or "right")
        {
            return;
        }

        lock (_historyLock)
        {
            if (_recentBridgeEvents.Count >= MaxRecentBridgeEvents)
            {
                _recentBridgeEvents.Dequeue();
            }

            _recentBridgeEvents.Enqueue(evt);
        }
    }

    public void UpdateSummary(GamepadSummarySnapshot summary)
    {
        // A null summary becomes Empty, so CurrentSummary never returns null.
        _summary = summary ?? GamepadSummarySnapshot.Empty;
    }

    /// <summary>
    /// Enumerating a ConcurrentDictionary is not a point-in-time snapshot, so the count can be off
    /// while subscriptions change.
    /// </summary>
    private int CountRole(GamepadStreamRole role)
    {
        int count = 0;
        foreach (KeyValuePair<Guid, SubscriberEntry> pair in _subscribers)
        {
            if (pair.Value.Role == role)
            {
                count++;
            }
        }

        return count;
    }

    private bool HasRole(GamepadStreamRole role)
    {
        foreach (KeyValuePair<Guid, SubscriberEntry> pair in _subscribers)
        {
            if (pair.Value.Role == role)
            {
                return true;
            }
        }

        return false;
    }
}
