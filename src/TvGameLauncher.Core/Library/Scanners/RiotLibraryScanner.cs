using System.Text.Json;
using System.Text.RegularExpressions;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Library.Scanners;

/// <summary>
/// Riot Client installed-game scanner. Each installed product registers an Uninstall key named
/// <c>Riot Game &lt;product&gt;.&lt;patchline&gt;</c> (per user, or machine-wide) with
/// <c>DisplayName</c> and <c>InstallLocation</c>. Games start through
/// <c>RiotClientServices.exe --launch-product=&lt;product&gt; --launch-patchline=&lt;patchline&gt;</c>;
/// the client path comes from <c>ProgramData\Riot Games\RiotClientInstalls.json</c>, or from the
/// key's UninstallString, which runs the same client.
/// </summary>
public sealed partial class RiotLibraryScanner : ILibraryScanner
{
    private const string UninstallKeyPrefix = "Riot Game ";

    public string PlatformId => "riot";

    public IReadOnlyList<GameEntry> Scan(ILibraryEnvironment env)
    {
        var games = new List<GameEntry>();
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var installsClient = ResolveClientFromInstallsJson(env);

        // The Riot Client registers its games per user; machine-wide keys are read as well.
        foreach (var hive in new[] { RegistryRoot.CurrentUser, RegistryRoot.LocalMachine })
        {
            foreach (var uninstallRoot in LibraryScannerHelpers.UninstallRoots)
            {
                foreach (var subKeyName in env.GetRegistrySubKeyNames(hive, uninstallRoot))
                {
                    if (!subKeyName.StartsWith(UninstallKeyPrefix, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // "valorant.live" → product "valorant", patchline "live".
                    var match = ProductKeyRegex().Match(subKeyName[UninstallKeyPrefix.Length..].Trim());
                    if (!match.Success)
                        continue;
                    var product = match.Groups[1].Value.ToLowerInvariant();
                    var patchline = match.Groups[2].Success ? match.Groups[2].Value.ToLowerInvariant() : "live";
                    // Only the live patchline keeps the bare product id; PBE and other lines get
                    // their own entry.
                    var id = PlatformId + "-" + product + (patchline == "live" ? "" : "-" + patchline);
                    if (seenIds.Contains(id))
                        continue;

                    var subKeyPath = uninstallRoot + "\\" + subKeyName;
                    var installLocation = env.ReadRegistryString(hive, subKeyPath, "InstallLocation");
                    var installDir = installLocation?.Trim().Trim('"').Replace('/', '\\').TrimEnd('\\');
                    if (string.IsNullOrWhiteSpace(installDir) || !env.DirectoryExists(installDir))
                        continue;

                    var client = installsClient
                        ?? ClientFromUninstallString(env, env.ReadRegistryString(hive, subKeyPath, "UninstallString"));
                    if (client is null)
                        continue;

                    // A product listed under several keys keeps the first usable one.
                    seenIds.Add(id);
                    var name = LibraryScannerHelpers.CleanName(env.ReadRegistryString(hive, subKeyPath, "DisplayName"));
                    games.Add(new GameEntry
                    {
                        Id         = id,
                        Name       = string.IsNullOrWhiteSpace(name) ? product : name,
                        Installed  = true,
                        CoverUrl   = "",
                        BgUrl      = "",
                        LaunchExe  = new LaunchExecutable
                        {
                            Name = "Play",
                            Path = client,
                            Arguments = $"--launch-product={product} --launch-patchline={patchline}",
                            WorkingDir = Path.GetDirectoryName(client) ?? "",
                        },
                        InstallDir = installDir,
                        Launcher   = PlatformId,
                    });
                }
            }
        }

        return games;
    }

    /// <summary>
    /// RiotClientInstalls.json lists the client as <c>rc_default</c> (and <c>rc_live</c>), with
    /// forward slashes; the first one that exists wins.
    /// </summary>
    private static string? ResolveClientFromInstallsJson(ILibraryEnvironment env)
    {
        var jsonPath = Path.Combine(env.CommonApplicationDataDir, "Riot Games", "RiotClientInstalls.json");
        if (!env.FileExists(jsonPath))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(env.ReadAllText(jsonPath));
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            foreach (var property in new[] { "rc_default", "rc_live" })
            {
                if (doc.RootElement.TryGetProperty(property, out var value)
                    && value.ValueKind == JsonValueKind.String
                    && value.GetString() is { Length: > 0 } raw)
                {
                    var candidate = raw.Trim().Replace('/', '\\');
                    if (env.FileExists(candidate))
                        return candidate;
                }
            }
        }
        catch (JsonException)
        {
            // A half-written or corrupt file falls back to the uninstall string.
        }

        return null;
    }

    /// <summary>
    /// The uninstall command is <c>"…\RiotClientServices.exe" --uninstall-product=… </c>; its quoted
    /// executable is the client when it exists.
    /// </summary>
    private static string? ClientFromUninstallString(ILibraryEnvironment env, string? uninstallString)
    {
        var match = string.IsNullOrWhiteSpace(uninstallString) ? null : QuotedExeRegex().Match(uninstallString);
        if (match is not { Success: true })
            return null;
        var candidate = match.Groups[1].Value.Trim().Replace('/', '\\');
        return env.FileExists(candidate) ? candidate : null;
    }

    [GeneratedRegex(@"^([a-z0-9_]+)(?:\.([a-z0-9_]+))?$", RegexOptions.IgnoreCase)]
    private static partial Regex ProductKeyRegex();

    [GeneratedRegex(@"^\s*""([^""]+\.exe)""", RegexOptions.IgnoreCase)]
    private static partial Regex QuotedExeRegex();
}
