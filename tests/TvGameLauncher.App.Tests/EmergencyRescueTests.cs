using System.Reflection;
using TvGameLauncher.App.Infrastructure;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Services;
using Xunit;

namespace TvGameLauncher.App.Tests;

public sealed class EmergencyRescueTests
{
    /// <summary>Records every IWindowSystem call by name; answers defaults.</summary>
    public class WindowCalls : DispatchProxy
    {
        public List<string> Calls { get; } = new();
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            lock (Calls) Calls.Add(method!.Name);
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }

    private sealed class Display : IDisplaySystem
    {
        public List<bool> Switches { get; } = new();
        public string SwitchPrimary(bool toVdd, uint targetWidth = 2560, uint targetHeight = 1440, bool dryRun = false)
        {
            Switches.Add(toVdd);
            return "OK_SWITCHED";
        }
    }

    private sealed class Speakers : IPcAudioEndpointSystem
    {
        public AudioEndpointInfo Speaker { get; private set; } = new("spk", "Speakers", false);
        public event Action<AudioEndpointInfo>? DefaultRenderEndpointChanged { add { } remove { } }
        public AudioEndpointInfo? GetDefaultRenderEndpoint() => Speaker;
        public IReadOnlyList<AudioEndpointInfo> GetActiveRenderEndpoints() => [Speaker];
        public bool SetDefaultRenderEndpoint(string id) => id == Speaker.Id;
        public bool SetEndpointMute(string id, bool mute) { Speaker = Speaker with { IsMuted = mute }; return true; }
        public void Dispose() { }
    }

    private sealed class StepClock : IClock
    {
        public DateTime UtcNow { get; set; } = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public Task DelayAsync(TimeSpan delay, CancellationToken ct = default) => Task.CompletedTask;
    }

    private sealed class ListLog : ILauncherLogger
    {
        public List<string> Lines { get; } = new();
        public void Log(string component, string message) { lock (Lines) Lines.Add(component + ": " + message); }
    }

    [Fact]
    public void AHungUiThreadRunsTheRescueThatRestoresDisplayTaskbarAndAudio()
    {
        var log = new ListLog();
        var clock = new StepClock();
        var windows = DispatchProxy.Create<IWindowSystem, WindowCalls>();
        var display = new Display();
        var speakers = new Speakers();
        using var audioMute = new PcAudioMuteService(speakers, log);
        audioMute.OnSessionStarted();
        Assert.True(speakers.Speaker.IsMuted);

        // As Program joins them: the watchdog's hang callback runs the rescue; the UI hop never runs.
        var rescue = new EmergencyRescueService(windows, display, audioMute, log);
        string? reason = null;
        using var watchdog = new DaemonWatchdog(_ => true, r => { reason = r; rescue.Execute(r); }, log, clock,
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(25));

        clock.UtcNow += TimeSpan.FromSeconds(10);
        Assert.False(watchdog.CheckOnce());
        clock.UtcNow += TimeSpan.FromSeconds(20);
        Assert.True(watchdog.CheckOnce());

        Assert.Equal("ui_hang_30s", reason);
        Assert.Equal([false], display.Switches);
        Assert.Contains(nameof(IWindowSystem.ShowPrimaryTaskbar), ((WindowCalls)(object)windows).Calls);
        Assert.False(speakers.Speaker.IsMuted);
        Assert.Contains(log.Lines, l => l.EndsWith("Emergency rescue finished."));
    }
}
