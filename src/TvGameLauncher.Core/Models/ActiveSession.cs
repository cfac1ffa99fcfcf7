/*
 * Holds the state of one game session: identifiers fixed at creation, a fresh GUID session id by
 * default, and process, window and phase fields updated as the session progresses.
 */
namespace TvGameLauncher.Core.Models;

public sealed class ActiveSession
{
    public string SessionId { get; init; } = Guid.NewGuid().ToString();
    public string GameId { get; init; } = "";
    public string GameName { get; init; } = "";
    public string ProcessName { get; set; } = "";
    public string InstallDir { get; init; } = "";
    public string LaunchId { get; init; } = "";
    public int Pid { get; set; }
    public long GameWindowHandle { get; set; }
    public DateTime StartedAtUtc { get; init; } = DateTime.UtcNow;
    public SessionPhase Phase { get; set; } = SessionPhase.Launching;

    /// <summary>
    /// The match ignores case, so "__DESKTOP__" also counts as a desktop session.
    /// </summary>
    public bool IsDesktop => string.Equals(GameId, "__desktop__", StringComparison.OrdinalIgnoreCase);
}
