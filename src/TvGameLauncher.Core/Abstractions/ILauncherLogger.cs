namespace TvGameLauncher.Core.Abstractions;

/// <summary>Writes one line of the daemon log, tagged with the component that wrote it.</summary>
public interface ILauncherLogger
{
    void Log(string component, string message);
}
