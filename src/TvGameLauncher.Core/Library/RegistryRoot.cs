namespace TvGameLauncher.Core.Library;

/// <summary>Registry hive a scanner reads from.</summary>
public enum RegistryRoot
{
    CurrentUser,
    LocalMachine,
}
