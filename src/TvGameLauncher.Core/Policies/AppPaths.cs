namespace TvGameLauncher.Core.Policies;

/// <summary>
/// Runtime paths for the launcher.
///
/// <para>
/// <c>AppPathsPolicy.Resolve(exeDir)</c> walks up from the exe
/// directory looking for the repository root (the directory
/// containing <c>TvGameLauncher.sln</c> or
/// <c>sync_playnite_games.ps1</c>), so dev runs store data
/// in that repo tree. Executables with a
/// co-located <c>portable.flag</c> keep the flag-adjacent data
/// directory when not inside a repo. Without either marker, data
/// goes to <c>%LOCALAPPDATA%\PcConsole\</c> instead of next to the
/// exe.
/// </para>
///
/// <para>
/// The resolution is in four precedence tiers:
/// </para>
///
/// <list type="number">
///   <item>Environment override <c>TV_LAUNCHER_DATA_DIR</c> (used by
///   tests and advanced users who do not want a repo checkout or the
///   local appdata store).</item>
///   <item>Dev-repo auto-detection: walk up from <paramref
///   name="exeDir"/> looking for <c>TvGameLauncher.sln</c> or
///   <c>sync_playnite_games.ps1</c>.</item>
///   <item>Portable flag at <c>&lt;exeDir&gt;\portable.flag</c> — keeps
///   the "next to the exe" layout only for explicitly
///   marked runs.</item>
///   <item>Default <c>%LOCALAPPDATA%\PcConsole\</c> (the floor used
///   when no marker matches).</item>
/// </list>
/// </summary>
public sealed record AppPaths(string AppDir, string DataDir, bool IsPortableMode);

public static class AppPathsPolicy
{
    public const string DefaultAppDataFolderName = "PcConsole";
    public const string PortableMarkerFile = "portable.flag";
    public const string DataDirEnvVar = "TV_LAUNCHER_DATA_DIR";

    /// <summary>
    /// Resolve the runtime data directory for a script app target.
    /// </summary>
    /// <param name="exeDir">Directory containing the running executable.</param>
    /// <param name="localAppDataDir">Value of the
    /// <c>%LOCALAPPDATA%</c> environment variable (typically
    /// <c>Environment.GetFolderPath(SpecialFolder.LocalApplicationData)</c>).
    /// Pass <c>Environment.GetFolderPath(SpecialFolder.LocalApplicationData)</c>,
    /// or in tests a <c>Directory.GetCurrentDirectory()</c>-rooted
    /// directory.</param>
    /// <param name="envDataDirOverride">Optional
    /// <c>TV_LAUNCHER_DATA_DIR</c> value. Tests pass in a temp
    /// directory; <c>null</c> or whitespace falls through to the
    /// marker / default logic.</param>
    /// <param name="fileExists">File-existence probe. Production
    /// passes <see cref="System.IO.File.Exists(string)"/>; tests pass
    /// a deterministic stub.</param>
    /// <param name="dirExists">Directory-existence probe. Production
    /// passes <see cref="System.IO.Directory.Exists(string)"/>; tests
    /// pass a deterministic stub.</param>
    public static AppPaths Resolve(
        string exeDir,
        string localAppDataDir,
        string? envDataDirOverride = null,
        Func<string, bool>? fileExists = null,
        Func<string, bool>? dirExists = null)
    {
        // Null probes default to the real file system, so callers only need to pass stubs in
        // tests.
        fileExists ??= System.IO.File.Exists;
        dirExists ??= System.IO.Directory.Exists;

        // Trailing separators are removed so the probes and Path.GetDirectoryName step to the real
        // parent: "C:\games\" would otherwise yield "C:\games" as its own parent on the first
        // step.
        string normalizedExeDir = exeDir.TrimEnd(
            System.IO.Path.DirectorySeparatorChar,
            System.IO.Path.AltDirectorySeparatorChar);

        // The repo walk runs before the override check because even an overridden run reports the
        // repo root as AppDir when one is found.
        string? devRepoRoot = FindDevRepoRoot(normalizedExeDir, fileExists, dirExists);

        string dataDir;
        if (!string.IsNullOrWhiteSpace(envDataDirOverride))
        {
            // Only surrounding whitespace and trailing separators are stripped; a relative
            // override stays relative, so it resolves against the working directory wherever it is
            // later used.
            string trimmed = envDataDirOverride.Trim().TrimEnd(
                System.IO.Path.DirectorySeparatorChar,
                System.IO.Path.AltDirectorySeparatorChar);
            // Env override trumps every other branch: the data
            // directory (dev repo, portable marker, packaged
            // LOCALAPPDATA) is replaced wholesale with the trimmed
            // override.
            return new AppPaths(devRepoRoot ?? normalizedExeDir, trimmed, IsPortableMode: false);
        }

        // A source checkout outranks the portable marker, so a portable.flag inside a repo tree is
        // never consulted.
        if (devRepoRoot is not null)
        {
            // The exe has been launched from inside a source checkout.
            // File-based runtime data lives directly at the repo root in dev.
            return new AppPaths(devRepoRoot, devRepoRoot, IsPortableMode: true);
        }

        // Portable marker: "next to the exe" layout.
        string markerPath = System.IO.Path.Combine(normalizedExeDir, PortableMarkerFile);
        if (fileExists(markerPath))
        {
            return new AppPaths(normalizedExeDir, normalizedExeDir, IsPortableMode: true);
        }

        // Default / installed layout: %LOCALAPPDATA%\PcConsole\
        dataDir = string.IsNullOrWhiteSpace(localAppDataDir)
            ? normalizedExeDir
            : System.IO.Path.Combine(
                localAppDataDir.TrimEnd(
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar),
                DefaultAppDataFolderName);

        return new AppPaths(normalizedExeDir, dataDir, IsPortableMode: false);
    }

    /// <summary>
    /// Walk up from <paramref name="startDir"/> looking for a
    /// directory that looks like a source checkout root. The walk is
    /// bounded to a small number of levels (currently six) so a
    /// deeply nested scratch path does not accidentally pick up
    /// something unrelated.
    ///
    /// The probe accepts either
    ///   <c>TvGameLauncher.sln</c> or
    ///   <c>sync_playnite_games.ps1</c> together with a <c>src</c> dir.
    /// </summary>
    private static string? FindDevRepoRoot(
        string startDir,
        Func<string, bool> fileExists,
        Func<string, bool> dirExists)
    {
        string current = startDir;
        // Checks the start directory plus at most five ancestors; the empty-string check stops the
        // walk once the path has no more parents.
        for (int i = 0; i < 6 && !string.IsNullOrEmpty(current); i++)
        {
            if (fileExists(System.IO.Path.Combine(current, "TvGameLauncher.sln")))
            {
                return current;
            }

            // The script alone is not enough; a sibling src directory must also exist for this
            // marker to count.
            if (fileExists(System.IO.Path.Combine(current, "sync_playnite_games.ps1"))
                && dirExists(System.IO.Path.Combine(current, "src")))
            {
                return current;
            }

            // GetDirectoryName returns null at a root such as "C:\"; the null-forgiving value then
            // ends the loop through the IsNullOrEmpty check.
            current = System.IO.Path.GetDirectoryName(current)!;
        }

        return null;
    }
}
