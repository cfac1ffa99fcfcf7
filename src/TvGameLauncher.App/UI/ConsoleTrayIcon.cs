using System.Diagnostics;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.App.UI;

/// <summary>
/// Notification-area icon of the daemon. Its menu shows the session status and offers the
/// diagnostics panel, TV pairing by PIN, a library refresh, a diagnostics export, a forced
/// session end (which restores the display and audio) and Exit. Texts follow the language
/// setting and are refreshed each time the menu opens.
/// </summary>
public sealed class ConsoleTrayIcon : IDisposable
{
    private readonly Control _host;
    private readonly SessionCoordinator _coordinator;
    private readonly ConsoleStateTracker _tracker;
    private readonly PairingManager _pairing;
    private readonly MoonlightSettingsStore _settings;
    private readonly int _httpPort;
    private readonly ILauncherLogger _log;
    private readonly Func<string> _buildDiagnosticsJson;
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripMenuItem _statusItem;
    private readonly ToolStripMenuItem _openItem;
    private readonly ToolStripMenuItem _pairItem;
    private readonly ToolStripMenuItem _syncItem;
    private readonly ToolStripMenuItem _exportItem;
    private readonly ToolStripMenuItem _resetItem;
    private readonly ToolStripMenuItem _exitItem;
    private TrayStrings _strings;
    private bool _disposed;

    public ConsoleTrayIcon(
        Control host,
        SessionCoordinator coordinator,
        ConsoleStateTracker tracker,
        PairingManager pairing,
        MoonlightSettingsStore settings,
        int httpPort,
        ILauncherLogger log,
        Func<string> buildDiagnosticsJson)
    {
        _host = host;
        _coordinator = coordinator;
        _tracker = tracker;
        _pairing = pairing;
        _settings = settings;
        _httpPort = httpPort;
        _log = log;
        _buildDiagnosticsJson = buildDiagnosticsJson;
        _strings = ConsoleLocalization.GetTrayStrings(ResolveLanguage());

        _statusItem = new ToolStripMenuItem { Enabled = false };
        _openItem = new ToolStripMenuItem("", null, (_, _) => OpenDiagnosticsPanel());
        _pairItem = new ToolStripMenuItem("", null, (_, _) => StartPairing());
        _syncItem = new ToolStripMenuItem("", null, (_, _) => RefreshLibrary());
        _exportItem = new ToolStripMenuItem("", null, (_, _) => ExportDiagnostics());
        _resetItem = new ToolStripMenuItem("", null, (_, _) => EndSession());
        _exitItem = new ToolStripMenuItem("", null, (_, _) => Application.Exit());

        _menu = new ContextMenuStrip();
        _menu.Items.AddRange(new ToolStripItem[]
        {
            _statusItem,
            new ToolStripSeparator(),
            _openItem,
            _pairItem,
            _syncItem,
            _exportItem,
            new ToolStripSeparator(),
            _resetItem,
            _exitItem,
        });
        _menu.Opening += (_, _) => RefreshTexts();

        _icon = new NotifyIcon
        {
            Icon = LoadAppIcon(),
            ContextMenuStrip = _menu,
        };
        _icon.DoubleClick += (_, _) => OpenDiagnosticsPanel();
        RefreshTexts();
        _icon.Visible = true;

        _tracker.StateChanged += OnStateChanged;
    }

    private string ResolveLanguage() => ConsoleLocalization.ResolveLanguage(_settings.GetLanguageSetting());

    /// <summary>Re-reads the language and the status; runs on the UI thread.</summary>
    private void RefreshTexts()
    {
        string language = ResolveLanguage();
        _strings = ConsoleLocalization.GetTrayStrings(language);
        string status = BuildStatusLine(_tracker.Snapshot, language);
        _statusItem.Text = status.Replace("&", "&&");
        _openItem.Text = _strings.OpenDashboard;
        _pairItem.Text = _strings.PairTv;
        _syncItem.Text = _strings.SyncLibrary;
        _exportItem.Text = _strings.ExportDiagnostics;
        // A single '&' in a menu text marks a mnemonic; "&&" shows the character.
        _resetItem.Text = _strings.ForceReset.Replace("&", "&&");
        _exitItem.Text = _strings.Exit;
        // NotifyIcon.Text is limited to 127 characters.
        string tip = "PC Console · " + status;
        _icon.Text = tip.Length > 127 ? tip[..127] : tip;
    }

    private string BuildStatusLine(ConsoleStatusSnapshot snapshot, string language)
    {
        // Keys with no localized text (idle) show the raw key.
        string text = ConsoleLocalization.GetStatusText(snapshot.Status, language);
        if (string.IsNullOrEmpty(text)) text = snapshot.Status;
        if (!string.IsNullOrWhiteSpace(snapshot.GameName)) text += " (" + snapshot.GameName + ")";
        return _strings.StatusPrefix + ": " + text;
    }

    private void OnStateChanged(ConsoleStatusSnapshot snapshot)
    {
        // Raised on whichever thread changed the state.
        RunOnUi(RefreshTexts);
    }

    private void OpenDiagnosticsPanel()
    {
        try
        {
            Process.Start(new ProcessStartInfo($"http://127.0.0.1:{_httpPort}/ui") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log.Log("tray", "WARN: Failed to open the diagnostics panel: " + ex.Message);
        }
    }

    private void StartPairing()
    {
        PairingSessionInfo session = _pairing.StartPairing();
        _log.Log("tray", $"Pairing PIN generated from the tray (expires {session.ExpiresAtUtc:O})");
        _icon.ShowBalloonTip(30000, _strings.PairBalloonTitle,
            string.Format(_strings.PairBalloonFormat, session.Pin), ToolTipIcon.Info);
    }

    private void RefreshLibrary()
    {
        // The same command the CLI sends as __sync__.
        LauncherCommand command = CommandParser.Parse(new[] { "__sync__" });
        _ = Task.Run(async () =>
        {
            try
            {
                CommandResult result = await _coordinator.ExecuteAsync(command);
                _log.Log("tray", $"Library refresh from the tray finished (exit={result.ExitCode}): {result.Message}");
            }
            catch (Exception ex)
            {
                _log.Log("tray", "WARN: Library refresh from the tray failed: " + ex.Message);
            }
        });
    }

    private void ExportDiagnostics()
    {
        using var dialog = new SaveFileDialog
        {
            Title = _strings.ExportBalloonTitle,
            Filter = "JSON (*.json)|*.json",
            FileName = $"pc-console-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.json",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog() != DialogResult.OK) return;

        string path = dialog.FileName;
        _ = Task.Run(() =>
        {
            try
            {
                File.WriteAllText(path, _buildDiagnosticsJson());
                _log.Log("tray", "Diagnostics exported to " + path);
                RunOnUi(() => _icon.ShowBalloonTip(8000, _strings.ExportBalloonTitle,
                    string.Format(_strings.ExportBalloonFormat, path), ToolTipIcon.Info));
            }
            catch (Exception ex)
            {
                _log.Log("tray", "WARN: Diagnostics export failed: " + ex.Message);
                RunOnUi(() => _icon.ShowBalloonTip(8000, _strings.ExportBalloonTitle, ex.Message, ToolTipIcon.Error));
            }
        });
    }

    private void EndSession()
    {
        _log.Log("tray", "Restore display & audio / end session requested from the tray");
        _ = Task.Run(async () =>
        {
            try
            {
                CommandResult result = await _coordinator.StopSessionAsync(closeGame: true, keepDisplay: false, reason: "tray_reset");
                _log.Log("tray", "Tray session stop: " + result.Message);
            }
            catch (Exception ex)
            {
                _log.Log("tray", "WARN: Tray session stop failed: " + ex.Message);
            }
        });
    }

    private void RunOnUi(Action action)
    {
        if (_disposed || _host.IsDisposed || !_host.IsHandleCreated) return;
        try
        {
            if (_host.InvokeRequired) _host.BeginInvoke(action);
            else action();
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
            // The host went away while shutting down.
        }
    }

    private static Icon LoadAppIcon()
    {
        // The exe's own icon; a process without a path gets the stock application icon.
        string? exe = Environment.ProcessPath;
        return (exe is not null ? Icon.ExtractAssociatedIcon(exe) : null) ?? (Icon)SystemIcons.Application.Clone();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _tracker.StateChanged -= OnStateChanged;
        _icon.Visible = false;
        _icon.Icon?.Dispose();
        _icon.Dispose();
        _menu.Dispose();
    }
}
