/*
 * Abstracts detecting, launching and querying an Apollo process; the UUID query returns null by
 * default.
 */
namespace TvGameLauncher.Core.Abstractions;

public interface IApolloProcessProbe
{
    bool IsApolloRunning();

    bool TryStartApollo(string exePath, string configPath);

    /// <summary>
    /// Implementations that cannot query the server on the given port can rely on this default and
    /// return null.
    /// </summary>
    string? TryQueryServerInfoUuid(int port) => null;
}
