/*
 * Windows implementation of the library environment used by scanners and artwork code. Its file,
 * directory and registry reads return null or empty results instead of throwing.
 * CopyAssetIfChanged places files into a covers or backgrounds folder below _baseDir and returns
 * the matching /api/ URL, and HasUsableCachedCover maps such a URL back to that folder. Both rely
 * on IsUsablePortraitCoverFile, which passes image header bytes to CoverImageInspector. The
 * remaining members report folder locations, file versions and whether a desktop app is installed.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using TvGameLauncher.Core.Library;
using TvGameLauncher.Core.Library.Artwork;

namespace TvGameLauncher.App.Infrastructure;

public sealed class WindowsLibraryEnvironment : ILibraryEnvironment
{
    /// <summary>
    /// IgnoreInaccessible skips folders the process may not read, so one of them does not fail the
    /// whole enumeration.
    /// </summary>
    private static readonly EnumerationOptions SafeEnumOptions = new()
    {
        IgnoreInaccessible = true,
        // Do not synthesise "." / ".." as entries.
        ReturnSpecialDirectories = false,
    };

    /// <summary>
    /// Root for cached artwork; covers and backgrounds live in subfolders of it.
    /// </summary>
    private readonly string _baseDir;

    public WindowsLibraryEnvironment(string baseDir)
    {
        _baseDir = baseDir;
    }

    public string CommonApplicationDataDir =>
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    public string ProgramFilesX86Dir =>
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public string ReadAllText(string path)
    {
        // Permissive sharing so files held open by another writer can still be read.
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // Defaults to UTF-8 but honours a byte order mark, so files with a BOM for another Unicode
        // encoding also decode correctly.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    public IEnumerable<string> EnumerateFiles(string directory, string searchPattern)
    {
        try
        {
            if (!Directory.Exists(directory))
            {
                return Array.Empty<string>();
            }

            // ToArray runs the enumeration inside the try, so errors raised while iterating are
            // caught here instead of surfacing later at the caller.
            return Directory
                .EnumerateFiles(directory, searchPattern, SafeEnumOptions)
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public IEnumerable<string> EnumerateDirectories(string directory)
    {
        try
        {
            if (!Directory.Exists(directory))
            {
                return Array.Empty<string>();
            }

            // Enumerated eagerly for the same reason as EnumerateFiles; only the top level of the
            // folder is listed.
            return Directory
                .EnumerateDirectories(directory, "*", SafeEnumOptions)
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public string? ReadRegistryString(RegistryRoot root, string subKeyPath, string valueName)
    {
        try
        {
            using var baseKey = OpenRoot(root);
            using var key = baseKey.OpenSubKey(subKeyPath);
            // A missing key or value gives null; non-string values come back through ToString.
            return key?.GetValue(valueName)?.ToString();
        }
        catch
        {
            return null;
        }
    }

    public IEnumerable<string> GetRegistrySubKeyNames(RegistryRoot root, string subKeyPath)
    {
        try
        {
            using var baseKey = OpenRoot(root);
            using var key = baseKey.OpenSubKey(subKeyPath);
            return key?.GetSubKeyNames() ?? Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public string? CopyAssetIfChanged(string sourcePath, string category, string targetFileName)
    {
        try
        {
            if (!File.Exists(sourcePath)) return null;
            // Only these two categories are accepted, matching the /api/ routes built below.
            if (category != "covers" && category != "backgrounds") return null;

            // GetFileName drops any directory part, so a name such as "..\x.png" becomes "x.png"
            // and the copy stays inside the category folder.
            var safeFileName = Path.GetFileName(targetFileName);
            if (string.IsNullOrWhiteSpace(safeFileName)) return null;

            var targetDir = Path.Combine(_baseDir, category);
            Directory.CreateDirectory(targetDir);
            var targetPath = Path.Combine(targetDir, safeFileName);

            var shouldCopy = true;
            if (File.Exists(targetPath))
            {
                var sourceInfo = new FileInfo(sourcePath);
                var targetInfo = new FileInfo(targetPath);
                // Equal length counts as unchanged, so the copy is skipped; otherwise a cover is
                // still kept when the existing file is a usable portrait and the source is not.
                if (sourceInfo.Length == targetInfo.Length)
                {
                    shouldCopy = false;
                }
                else if (category == "covers"
                    && IsUsablePortraitCoverFile(targetPath)
                    && !IsUsablePortraitCoverFile(sourcePath))
                {
                    // Keep a local portrait even when a remote fetch gave us the wrong aspect (or invalid bytes).
                    shouldCopy = false;
                }
            }

            if (shouldCopy)
            {
                File.Copy(sourcePath, targetPath, overwrite: true);
            }

            // The URL is returned whether or not a copy took place.
            return $"/api/{category}/{safeFileName}";
        }
        catch
        {
            return null;
        }
    }

    public bool HasUsableCachedCover(string coverUrl)
    {
        if (string.IsNullOrWhiteSpace(coverUrl)) return false;

        var trimmed = coverUrl.Trim();
        // Remote URLs and any path outside /api/covers/ count as usable; only locally cached
        // covers are checked on disk.
        if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        const string prefix = "/api/covers/";
        if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        try
        {
            // Drops a query string and any directory part. Example: "/api/covers/g1.png?v=2"
            // checks covers\g1.png under the base directory.
            var fileName = Path.GetFileName(trimmed.Split('?')[0]);
            if (string.IsNullOrWhiteSpace(fileName)) return false;

            var fullPath = Path.Combine(_baseDir, "covers", fileName);
            return IsUsablePortraitCoverFile(fullPath);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsUsablePortraitCoverFile(string fullPath)
    {
        try
        {
            if (!File.Exists(fullPath)) return false;

            using var stream = new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);

            // At most the first 64 KB are read; a file shorter than 12 bytes is rejected without
            // parsing.
            var maxRead = (int)Math.Min(stream.Length, 64 * 1024);
            if (maxRead < 12) return false;

            var buffer = new byte[maxRead];
            var read = stream.ReadAtLeast(buffer, maxRead, throwOnEndOfStream: false);
            if (read < 12) return false;

            // An unrecognised format counts as usable, so only readable dimensions that fail the
            // portrait check reject a cover.
            if (!CoverImageInspector.TryReadDimensions(buffer.AsSpan(0, read), out var w, out var h))
            {
                return true;
            }

            return CoverImageInspector.IsUsablePortraitCover(w, h);
        }
        catch
        {
            return false;
        }
    }

    public bool IsPlayniteInstalled()
    {
        // Strongest signal: Playnite's desktop executable exists on disk.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        // Checks the per-user local app data folder and both Program Files folders before falling
        // back to the registry.
        foreach (var root in new[] { localAppData, programFiles, programFilesX86 })
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            var desktopExe = Path.Combine(root, "Playnite", "Playnite.DesktopApp.exe");
            if (File.Exists(desktopExe)) return true;
        }

        // HKCU/HKLM playnite:// handler.
        if (!string.IsNullOrWhiteSpace(ReadRegistryString(
            RegistryRoot.CurrentUser, @"Software\Classes\playnite\shell\open\command", "")))
        {
            return true;
        }

        // The empty value name reads the key's default value.
        return !string.IsNullOrWhiteSpace(ReadRegistryString(
            RegistryRoot.LocalMachine,
            @"SOFTWARE\Classes\playnite\shell\open\command",
            ""));
    }

    public string? GetFileVersion(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;

        try
        {
            if (!File.Exists(path)) return null;

            var info = FileVersionInfo.GetVersionInfo(path);
            // ProductVersion is preferred; FileVersion is used only when it is blank.
            var raw = !string.IsNullOrWhiteSpace(info.ProductVersion)
                ? info.ProductVersion
                : info.FileVersion;

            if (string.IsNullOrWhiteSpace(raw)) return null;

            var trimmed = raw.Trim();
            // Strip "+..." build metadata.
            var plusIndex = trimmed.IndexOf('+');
            // Example: "1.4.2+a1b2c3" becomes "1.4.2"; a plus sign at position 0 is left in place.
            if (plusIndex > 0) trimmed = trimmed[..plusIndex].Trim();

            return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// LocalMachine is always read through the 64-bit registry view, so a 32-bit process still sees
    /// 64-bit keys; CurrentUser uses the default view.
    /// </summary>
    private static RegistryKey OpenRoot(RegistryRoot root) => root switch
    {
        RegistryRoot.CurrentUser => RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default),
        RegistryRoot.LocalMachine => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64),
        _ => throw new ArgumentOutOfRangeException(nameof(root), root, null),
    };
}
