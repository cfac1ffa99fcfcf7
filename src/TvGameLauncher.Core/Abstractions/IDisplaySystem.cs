namespace TvGameLauncher.Core.Abstractions;

/// <summary>Switches the primary display between the physical monitor and the virtual display.</summary>
public interface IDisplaySystem
{
    /// <summary>Returns a status code such as OK_SWITCHED or NOT_FOUND.</summary>
    string SwitchPrimary(bool toVdd, uint targetWidth = 2560, uint targetHeight = 1440, bool dryRun = false);
}
