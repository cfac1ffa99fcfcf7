namespace TvGameLauncher.Core.Abstractions;

public enum PcPowerAction
{
    Sleep,
    Restart,
}

/// <summary>Puts the PC to sleep or restarts it.</summary>
public interface IPcPowerActionService
{
    Task<bool> ExecuteAsync(PcPowerAction action, CancellationToken ct = default);
}
