using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.App.Infrastructure;

/// <summary>
/// Last-resort cleanup when the daemon hangs, crashes or fails to stop a session on exit: puts the
/// primary display back on the physical monitor, shows the taskbar and restores PC audio. Each
/// step runs on its own thread with a time limit, so a failing or hung step never keeps the
/// others from running and the whole rescue (3.5 s at most) stays inside the watchdog's 4 s kill
/// failsafe.
/// </summary>
public sealed class EmergencyRescueService
{
    private static readonly TimeSpan DisplayStepLimit = TimeSpan.FromMilliseconds(2000);
    private static readonly TimeSpan TaskbarStepLimit = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan AudioStepLimit = TimeSpan.FromMilliseconds(1000);

    private readonly IWindowSystem _windows;
    private readonly IDisplaySystem _display;
    private readonly PcAudioMuteService _audioMute;
    private readonly ILauncherLogger _log;
    private int _running;

    public EmergencyRescueService(IWindowSystem windows, IDisplaySystem display, PcAudioMuteService audioMute, ILauncherLogger log)
    {
        _windows = windows;
        _display = display;
        _audioMute = audioMute;
        _log = log;
    }

    /// <summary>Runs every restore step once and returns; a call made while one is running is skipped.</summary>
    public void Execute(string reason)
    {
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            _log.Log("rescue", $"Emergency rescue already running; skipped (reason={reason}).");
            return;
        }

        try
        {
            _log.Log("rescue", $"Emergency rescue started (reason={reason}).");
            RunStep("display", DisplayStepLimit, () =>
                _log.Log("rescue", "Physical display restore: " + _display.SwitchPrimary(toVdd: false)));
            RunStep("taskbar", TaskbarStepLimit, _windows.ShowPrimaryTaskbar);
            // Unmutes what the session muted and moves a leftover virtual default back to speakers.
            RunStep("audio", AudioStepLimit, _audioMute.OnSessionEnded);
            _log.Log("rescue", "Emergency rescue finished.");
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    private void RunStep(string name, TimeSpan limit, Action step)
    {
        var worker = new Thread(() =>
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                _log.Log("rescue", $"WARN: Rescue step '{name}' failed: {ex.Message}");
            }
        })
        { IsBackground = true, Name = "EmergencyRescue-" + name };
        worker.Start();
        if (!worker.Join(limit))
        {
            _log.Log("rescue", $"WARN: Rescue step '{name}' did not finish within {limit.TotalMilliseconds:0} ms; continuing.");
        }
    }
}
