/*
 * Declares the machine-wide operations that system setup calls through: network profile, firewall
 * rules, files, services and processes. The Try methods report failure by returning false, with a
 * reason in an out error string where one is declared.
 */
namespace TvGameLauncher.Core.Abstractions;

/// <summary>The machine-wide operations of system setup: firewall, services, files, processes.</summary>
public interface ISystemSetupEnvironment
{
    bool IsElevated { get; }
    string? GetActiveNetworkProfile();
    bool TrySetPrivateNetworkProfile(out string? error);
    bool FirewallRuleExists(string rule);
    bool FileExists(string path);
    string? ReadFileText(string path);
    void WriteFileText(string path, string text);
    void DeleteFileIfExists(string path);
    void EnsureDirectory(string path);
    bool IsServiceInstalled(string serviceName);
    bool IsServiceRunning(string serviceName);
    bool TryStartService(string serviceName, out string? error);
    bool TryStopService(string serviceName, out string? error);
    bool TryStopAndDeleteService(string serviceName, out string? error);
    bool TryKillProcessByName(string processName);
    /// <summary>
    /// The exit code and output come back as out values beside the bool result, so callers check
    /// that result before relying on either.
    /// </summary>
    bool TryRunProcess(string file, string args, string? workDir, int timeoutMs, out int exitCode, out string output);
    bool TryRemoveSudoVdaDriver(out string? error);
}
