// TEMP placeholder - replaced by the real implementation
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
namespace TvGameLauncher.Core.Services;
public sealed class GameFocusMonitor
{
    public GameFocusMonitor(IWindowSystem windows, IOverlaySystem overlays, Action? restoreNvidiaLpm, ILauncherLogger log, Func<GamepadSnapshot?>? readGamepad, Action? onBigPictureDetected) { }
    public Task WatchAsync(ActiveSession session, long gameWindowHandle, Func<ActiveSession?> getCurrentSession, CancellationToken ct) => throw new NotImplementedException();
}
