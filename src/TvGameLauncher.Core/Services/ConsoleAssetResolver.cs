/*
 * Maps requested asset names to files under a small set of root directories and loads the UI
 * bundle together with a content hash. File and subfolder names are first checked by
 * IsSafeFileName, then joined to each root and canonicalized. A candidate is accepted only if it
 * stays under that root and exists. UI subfolders are looked up in the app directory before the
 * data directory, and the fallback games directory is tried last. LoadUiBundle and
 * ResolveUiBundleFile share one bundle-folder choice, so the files served match the hash.
 */
using System.Security.Cryptography;
using System.Text;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Resolves static asset paths from trusted game-launch folders only.
/// </summary>
public sealed class ConsoleAssetResolver
{
    private readonly string _dataDir;
    private readonly string _appDir;
    private readonly string? _fallbackGamesDir;

    /// <summary>
    /// Without an app directory, the base directory serves as both the data root and the app root.
    /// </summary>
    public ConsoleAssetResolver(string baseDir, string? fallbackGamesDir = null, string? appDir = null)
    {
        _dataDir = baseDir;
        _appDir = string.IsNullOrWhiteSpace(appDir) ? baseDir : appDir;
        _fallbackGamesDir = fallbackGamesDir;
    }

    /// <summary>Rejects path traversal and drive/UNC roots before join+canonicalize.</summary>
    public static bool IsSafeFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return false;
        // Any "..", even inside a name such as "a..b", is rejected.
        if (fileName.Contains("..", StringComparison.Ordinal))
            return false;
        if (fileName.Contains('/') || fileName.Contains('\\') || fileName.Contains(':'))
            return false;
        // A last check after the separator tests: rejects any name that Path.GetFileName would
        // still shorten.
        if (!string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal))
            return false;
        return true;
    }

    /// <summary>
    /// Returns null when either name fails the check or no root holds the file. For "ui" or
    /// "server-ui" the app directory is tried first; every subfolder is then looked up in the data
    /// directory and finally in the fallback games directory.
    /// </summary>
    public string? ResolveAssetPath(string subDir, string fileName)
    {
        if (!IsSafeFileName(fileName) || !IsSafeFileName(subDir))
            return null;

        if (string.Equals(subDir, "ui", StringComparison.OrdinalIgnoreCase)
            || string.Equals(subDir, "server-ui", StringComparison.OrdinalIgnoreCase))
        {
            // UI assets are looked up in the app directory first.
            var appUi = TryResolveInsideRoot(Path.Combine(_appDir, subDir), fileName);
            if (appUi != null) return appUi;
        }

        var dataPath = TryResolveInsideRoot(Path.Combine(_dataDir, subDir), fileName);
        if (dataPath != null) return dataPath;

        if (!string.IsNullOrWhiteSpace(_fallbackGamesDir))
            return TryResolveInsideRoot(Path.Combine(_fallbackGamesDir, subDir), fileName);

        return null;
    }

    /// <summary>A file of the UI bundle, taken from the folder <see cref="LoadUiBundle"/> reads.</summary>
    public string? ResolveUiBundleFile(string fileName)
        => IsSafeFileName(fileName) && FindUiBundleDir() is { } bundleDir ? TryResolveInsideRoot(bundleDir, fileName) : null;

    /// <summary>
    /// Picks the first existing folder among the app ui folder, the data ui folder and the app
    /// folder of the fallback games directory; null when none exists.
    /// </summary>
    private string? FindUiBundleDir()
    {
        var appUi = Path.Combine(_appDir, "ui");
        var dataUi = Path.Combine(_dataDir, "ui");
        var fallbackApp = !string.IsNullOrWhiteSpace(_fallbackGamesDir)
            ? Path.Combine(_fallbackGamesDir!, "app")
            : null;

        // Prefer the app ui directory that actually exists on disk.
        var bundleDir = Directory.Exists(appUi)
            ? appUi
            : Directory.Exists(dataUi)
                ? dataUi
                : fallbackApp != null && Directory.Exists(fallbackApp)
                    ? fallbackApp
                    : null;
        return bundleDir;
    }

    /// <summary>
    /// Reads the four fixed files from the bundle folder, skipping missing ones, and hashes each
    /// name followed by its content in list order. The hash therefore changes when any file is
    /// added, removed or edited. Returns null when the folder or all four files are missing; the
    /// hash is lowercase hex SHA-256.
    /// </summary>
    public UiBundleResult? LoadUiBundle()
    {
        var bundleDir = FindUiBundleDir();
        if (bundleDir == null) return null;

        var files = new[] { "i18n.js", "app.js", "styles.css", "index.html" };
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var name in files)
        {
            var resolved = TryResolveInsideRoot(bundleDir, name);
            if (resolved == null) continue;
            var content = File.ReadAllText(resolved, Encoding.UTF8);
            map[name] = content;
            digest.AppendData(Encoding.UTF8.GetBytes(name));
            digest.AppendData(Encoding.UTF8.GetBytes(content));
        }
        if (map.Count == 0) return null;
        return new UiBundleResult(Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant(), map);
    }

    /// <summary>
    /// The trailing separator makes the prefix test exact, so a root "ui" does not accept a sibling
    /// such as "ui2"; the comparison ignores case.
    /// </summary>
    private static string? TryResolveInsideRoot(string rootDir, string fileName)
    {
        if (!Directory.Exists(rootDir)) return null;
        var rootFull = Path.GetFullPath(rootDir);
        if (!rootFull.EndsWith(Path.DirectorySeparatorChar))
            rootFull += Path.DirectorySeparatorChar;
        var candidate = Path.GetFullPath(Path.Combine(rootFull, fileName));
        if (!candidate.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) return null;
        if (!File.Exists(candidate)) return null;
        return candidate;
    }
}

/// <summary>UI file contents with a deterministic bundle hash for payload invalidation.</summary>
public sealed record UiBundleResult(string Hash, Dictionary<string, string> Files);
