using System.Collections.Generic;

namespace TvGameLauncher.Core.Library;

/// <summary>
/// Abstracts file system and registry access for the library source scanner.
/// </summary>
public interface ILibraryEnvironment
{
    string CommonApplicationDataDir { get; }
    string ProgramFilesX86Dir { get; }
    bool FileExists(string path);
    bool DirectoryExists(string path);
    string ReadAllText(string path);
    IEnumerable<string> EnumerateFiles(string directory, string searchPattern);
    IEnumerable<string> EnumerateDirectories(string directory);
    string? ReadRegistryString(RegistryRoot root, string subKeyPath, string valueName);
    IEnumerable<string> GetRegistrySubKeyNames(RegistryRoot root, string subKeyPath);
    /// <summary>
    /// Returns null when no copy path is available; category and targetFileName choose where the
    /// asset lands.
    /// </summary>
    string? CopyAssetIfChanged(string sourcePath, string category, string targetFileName);
    /// <summary>
    /// Gates the Playnite source mode; a false result leaves only native scanning usable.
    /// </summary>
    bool IsPlayniteInstalled();

    /// <summary>
    /// Checks whether a URL refers to a usable cached cover asset.
    /// </summary>
    bool HasUsableCachedCover(string? coverUrl)
        => !string.IsNullOrWhiteSpace(coverUrl);

    /// <summary>
    /// Returns the file version string for an executable.
    /// </summary>
    string? GetFileVersion(string path) => null;
}
