/*
 * Scans the current user's package repository in the registry and turns installed packages that
 * look like games into GameEntry records. For each package subkey, Scan resolves the install
 * folder and reads metadata from either a MicrosoftGame.Config or an AppxManifest.xml. It then
 * derives a package family name and a display name, drops duplicate ids, and copies logo and
 * splash images through the environment. The parsing, family-name and naming helpers are static
 * and work only on strings. All registry and file access goes through ILibraryEnvironment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Library.Scanners;

public sealed partial class XboxLibraryScanner : ILibraryScanner
{
    /// <summary>
    /// Each subkey under this key is named by a package full name and holds a PackageRootFolder
    /// value that Scan reads as the install directory.
    /// </summary>
    private const string PackagesRegistryPath =
        @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    public string PlatformId => "xbox";

    // Well-known system prefixes to skip unconditionally
    private static readonly string[] NonGameUwpIdentityPrefixes =
    [
        "Windows.", "Microsoft.Windows", "Microsoft.UI.", "Microsoft.VCLibs", "Microsoft.NET.",
        "Microsoft.Services.", "Microsoft.DesktopAppInstaller", "Microsoft.StorePurchaseApp",
        "Microsoft.Xbox", "Microsoft.Gaming", "Microsoft.HEIF", "Microsoft.HEVC",
        "Microsoft.VP9", "Microsoft.Web", "Microsoft.Zune", "Microsoft.Bing",
        "Microsoft.Get", "Microsoft.Paint", "Microsoft.ScreenSketch", "Microsoft.SecHealthUI",
        "Microsoft.People", "Microsoft.Todos", "Microsoft.YourPhone",
        "Microsoft.Edge", "Microsoft.Outlook", "Microsoft.Office", "Microsoft.OneDrive",
        "Microsoft.Copilot", "Microsoft.Clipchamp", "Microsoft.PowerAutomate",
        "Microsoft.StartExperiences", "Microsoft.LanguageExperiencePack",
        "Microsoft.Advertising", "Microsoft.AAD", "Microsoft.AccountsControl",
        "Microsoft.AsyncTextService", "Microsoft.BioEnrollment", "Microsoft.CredDialogHost",
        "Microsoft.ECApp", "Microsoft.LockApp", "Microsoft.Win32WebViewHost",
        "Microsoft.MSPaint", "Microsoft.Microsoft3DViewer", "Microsoft.MixedReality",
        "Microsoft.Store", "Microsoft.Winget", "Microsoft.WidgetsPlatformRuntime",
        "MicrosoftCorporationII.", "NVIDIACorp.", "Realtek", "Intel",
        "AppUp.", "Clipchamp.", "SpotifyAB."
    ];

    // Well-known UWP game identity substrings (case-insensitive)
    private static readonly string[] KnownUwpGameIdentityHints =
    [
        "Minecraft", "Forza", "Gears", "Halo", "SeaOfThieves", "FlightSimulator",
        "Solitaire", "AgeOfEmpires", "StateOfDecay", "OriAndThe", "Cuphead", "Asphalt"
    ];

    /// <summary>
    /// A package that fails any check is skipped without an error, so the result holds only fully
    /// resolved entries, in registry enumeration order.
    /// </summary>
    public IReadOnlyList<GameEntry> Scan(ILibraryEnvironment env)
    {
        var results = new List<GameEntry>();
        // Ids are compared case-insensitively. Full names that differ only in version or
        // architecture give the same family name: Foo_1.0_x64__abc123 and Foo_2.0_x64__abc123 both
        // become xbox-Foo_abc123, so only the first is kept.
        var seen    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var pkgKeyName in env.GetRegistrySubKeyNames(RegistryRoot.CurrentUser, PackagesRegistryPath))
        {
            var pkgKey = $@"{PackagesRegistryPath}\{pkgKeyName}";
            var installDir = env.ReadRegistryString(RegistryRoot.CurrentUser, pkgKey, "PackageRootFolder");
            if (string.IsNullOrWhiteSpace(installDir))
                continue;

            // Removes surrounding whitespace, enclosing quotes and trailing separators, so
            // "\"D:\Games\Foo\\"" becomes D:\Games\Foo before the existence check.
            installDir = installDir.Trim().Trim('"').TrimEnd('\\', '/');
            if (string.IsNullOrWhiteSpace(installDir) || !env.DirectoryExists(installDir))
                continue;

            // configRoot is the folder that holds whichever config was read, so relative asset
            // paths resolve against it. TryReadPackageMetadata returns a non-null root on every
            // path, which is why the null-forgiving use below holds.
            var (meta, configRoot) = TryReadPackageMetadata(env, installDir);
            if (meta is null || string.IsNullOrWhiteSpace(meta.ExecutableId))
                continue;

            var packageFamilyName = ExtractPackageFamilyName(pkgKeyName);
            if (string.IsNullOrWhiteSpace(packageFamilyName))
                continue;

            var name = ResolveDisplayName(meta, installDir);
            if (string.IsNullOrWhiteSpace(name))
                continue;

            var id = "xbox-" + packageFamilyName;
            if (!seen.Add(id))
                continue;

            // The cover comes from the logo candidates and the background from the splash
            // candidates. A missing file becomes an empty string, not null.
            var cover = TryCopyLocalAsset(env, configRoot!, meta.LogoCandidates, "covers",      id);
            var bg    = TryCopyLocalAsset(env, configRoot!, meta.SplashCandidates, "backgrounds", id);

            results.Add(new GameEntry
            {
                Id         = id,
                Name       = name,
                Installed  = true,
                CoverUrl   = cover ?? "",
                BgUrl      = bg    ?? "",
                LaunchUri  = @"shell:AppsFolder\" + packageFamilyName + "!" + meta.ExecutableId,
                InstallDir = installDir,
                Launcher   = PlatformId
            });
        }

        return results;
    }

    /// <summary>
    /// The first config file that exists wins, even if it fails to parse. A malformed root
    /// MicrosoftGame.Config returns null without trying the Content copy or AppxManifest.xml.
    /// </summary>
    private static (XboxGameMetadata? meta, string? configRoot) TryReadPackageMetadata(
        ILibraryEnvironment env, string installDir)
    {
        // Priority 1: MicrosoftGame.Config at package root
        var rootConfig = Path.Combine(installDir, "MicrosoftGame.Config");
        if (env.FileExists(rootConfig))
        {
            // The catch covers both read failures and XML parse exceptions, turning them into a
            // skipped package.
            try { return (ParseMicrosoftGameConfig(env.ReadAllText(rootConfig)), installDir); }
            catch { return (null, installDir); }
        }

        // Priority 2: MicrosoftGame.Config in Content/ subfolder
        var contentDir = Path.Combine(installDir, "Content");
        var contentConfig = Path.Combine(contentDir, "MicrosoftGame.Config");
        if (env.FileExists(contentConfig))
        {
            try { return (ParseMicrosoftGameConfig(env.ReadAllText(contentConfig)), contentDir); }
            catch { return (null, contentDir); }
        }

        // Priority 3: AppxManifest.xml
        var appxManifest = Path.Combine(installDir, "AppxManifest.xml");
        if (env.FileExists(appxManifest))
        {
            try { return (ParseUwpAppxManifest(env.ReadAllText(appxManifest)), installDir); }
            catch { return (null, installDir); }
        }

        return (null, installDir);
    }

    /// Parses a MicrosoftGame.Config XML. Pure so it's testable.
    public static XboxGameMetadata? ParseMicrosoftGameConfig(string xmlContent)
    {
        // XDocument.Parse throws on malformed XML, and the caller catches that. Elements are
        // matched by LocalName, so any XML namespace is ignored.
        var root = XDocument.Parse(xmlContent).Root;
        if (root is null) return null;

        var shellVisuals = root.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "ShellVisuals");
        var displayName = shellVisuals?.Attribute("DefaultDisplayName")?.Value?.Trim();

        var identity = root.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "Identity");
        var identityName = identity?.Attribute("Name")?.Value?.Trim();

        var exec = root.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "Executable");
        // Without an Executable element there is nothing to launch, so the package is treated as
        // having no usable metadata.
        if (exec is null) return null;

        var execId = exec.Attribute("Id")?.Value?.Trim();
        // A blank or missing Id falls back to "Game" for the application id in the launch URI.
        if (string.IsNullOrWhiteSpace(execId)) execId = "Game";

        var execName = exec.Attribute("Name")?.Value?.Trim();

        var logoCandidates = new List<string>();
        // The list order sets preference: TryCopyLocalAsset uses the first candidate whose file
        // exists.
        foreach (var attrName in new[] { "Square480x480Logo", "StoreLogo", "Square150x150Logo" })
        {
            var val = shellVisuals?.Attribute(attrName)?.Value?.Trim();
            if (!string.IsNullOrWhiteSpace(val)) logoCandidates.Add(val!);
        }

        var splashCandidates = new List<string>();
        var splash = shellVisuals?.Attribute("SplashScreenImage")?.Value?.Trim();
        if (!string.IsNullOrWhiteSpace(splash)) splashCandidates.Add(splash!);

        return new XboxGameMetadata(
            displayName, identityName, execId!, logoCandidates, splashCandidates, execName);
    }

    /// Parses an AppxManifest.xml. Pure so it's testable.
    public static XboxGameMetadata? ParseUwpAppxManifest(string xmlContent)
    {
        var root = XDocument.Parse(xmlContent).Root;
        if (root is null) return null;

        var identity = root.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "Identity");
        var identityName = identity?.Attribute("Name")?.Value?.Trim();
        // An identity name is required both for the system-prefix filter and for the game
        // heuristic.
        if (string.IsNullOrWhiteSpace(identityName)) return null;

        // Drops well-known system, driver and app packages by identity prefix before any further
        // parsing.
        if (NonGameUwpIdentityPrefixes.Any(p =>
            identityName.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            return null;

        var properties = root.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "Properties");
        var propDisplayName = properties?.Elements()
            .FirstOrDefault(e => e.Name.LocalName == "DisplayName")?.Value?.Trim();
        var publisherDisplayName = properties?.Elements()
            .FirstOrDefault(e => e.Name.LocalName == "PublisherDisplayName")?.Value?.Trim();

        var app = root.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "Application");
        if (app is null) return null;

        var appId = app.Attribute("Id")?.Value?.Trim();
        var executable = app.Attribute("Executable")?.Value?.Trim();
        // Both the application Id and Executable must be present; otherwise the package is not
        // treated as launchable.
        if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(executable)) return null;

        // The game heuristic runs only after the structural checks pass.
        if (!IsLikelyUwpGame(identityName, publisherDisplayName, xmlContent)) return null;

        // DisplayName from VisualElements may be an ms-resource: URI — fall back to the Properties name.
        var visualElements = app.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "VisualElements");
        var veDisplayName = visualElements?.Attribute("DisplayName")?.Value?.Trim();
        // The VisualElements name is used only when it is a literal string. Otherwise the
        // Properties name is used, which may itself be an ms-resource value that
        // ResolveDisplayName later rejects.
        var displayName = !string.IsNullOrWhiteSpace(veDisplayName)
                       && !veDisplayName!.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase)
                          ? veDisplayName
                          : propDisplayName;

        var logoCandidates = new List<string>();
        // Logo preference is the 150 px tile, then the 44 px icon, then the Properties Logo.
        foreach (var attrName in new[] { "Square150x150Logo", "Square44x44Logo" })
        {
            var val = visualElements?.Attribute(attrName)?.Value?.Trim();
            if (!string.IsNullOrWhiteSpace(val)) logoCandidates.Add(val!);
        }
        var propLogo = properties?.Elements()
            .FirstOrDefault(e => e.Name.LocalName == "Logo")?.Value?.Trim();
        if (!string.IsNullOrWhiteSpace(propLogo)) logoCandidates.Add(propLogo!);

        var splashCandidates = new List<string>();
        var splash = visualElements?.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "SplashScreen")
            ?.Attribute("Image")?.Value?.Trim();
        if (!string.IsNullOrWhiteSpace(splash)) splashCandidates.Add(splash!);

        return new XboxGameMetadata(
            displayName, identityName, appId!, logoCandidates, splashCandidates, executable);
    }

    /// <summary>
    /// A package counts as a game if any one test passes, checked in order: a known title substring
    /// in the identity, a publisher name containing a studio-like word, or "xboxlive" appearing
    /// anywhere in the raw manifest text.
    /// </summary>
    private static bool IsLikelyUwpGame(string identityName, string? publisherDisplayName, string xmlContent)
    {
        foreach (var hint in KnownUwpGameIdentityHints)
            if (identityName.Contains(hint, StringComparison.OrdinalIgnoreCase)) return true;

        if (!string.IsNullOrWhiteSpace(publisherDisplayName) &&
            (publisherDisplayName.Contains("Studios",       StringComparison.OrdinalIgnoreCase) ||
             publisherDisplayName.Contains("Games",         StringComparison.OrdinalIgnoreCase) ||
             publisherDisplayName.Contains("Interactive",   StringComparison.OrdinalIgnoreCase) ||
             publisherDisplayName.Contains("Entertainment", StringComparison.OrdinalIgnoreCase)))
            return true;

        return xmlContent.Contains("xboxlive", StringComparison.OrdinalIgnoreCase);
    }

    /// Extracts the PackageFamilyName from a PackageFullName like
    /// `Name_Version__Architecture_Publisher`. Public + pure for testing.
    public static string? ExtractPackageFamilyName(string? packageFullName)
    {
        if (string.IsNullOrWhiteSpace(packageFullName)) return null;

        var firstUnderscore = packageFullName.IndexOf('_');
        var lastDoubleUnderscore = packageFullName.LastIndexOf("__", StringComparison.Ordinal);
        if (firstUnderscore <= 0 || lastDoubleUnderscore <= firstUnderscore) return null;

        var name = packageFullName[..firstUnderscore];
        var publisher = packageFullName[(lastDoubleUnderscore + 2)..];
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(publisher)) return null;

        return name + "_" + publisher;
    }

    /// <summary>
    /// Falls back in order through: the configured display name, the last dotted segment of the
    /// identity, the executable's base name, and the install folder name. An opaque folder name
    /// yields "", which Scan skips.
    /// </summary>
    private static string? ResolveDisplayName(XboxGameMetadata meta, string installDir)
    {
        if (!string.IsNullOrWhiteSpace(meta.DefaultDisplayName) &&
            !meta.DefaultDisplayName.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase))
        {
            return LibraryScannerHelpers.CleanName(meta.DefaultDisplayName);
        }

        if (!string.IsNullOrWhiteSpace(meta.IdentityName))
        {
            var dot = meta.IdentityName.LastIndexOf('.');
            // Example: Studio.SeaOfThieves yields SeaOfThieves, which is humanized to "Sea Of
            // Thieves". A name with no dot, or ending in a dot, is used whole.
            var seg = dot >= 0 && dot + 1 < meta.IdentityName.Length
                ? meta.IdentityName[(dot + 1)..] : meta.IdentityName;
            if (!LooksLikeOpaqueCode(seg))
                return LibraryScannerHelpers.CleanName(HumanizeIdentifier(seg));
        }

        if (!string.IsNullOrWhiteSpace(meta.ExecutableName))
        {
            var exeBase = Path.GetFileNameWithoutExtension(meta.ExecutableName);
            if (!string.IsNullOrWhiteSpace(exeBase) && !LooksLikeOpaqueCode(exeBase))
                return LibraryScannerHelpers.CleanName(HumanizeIdentifier(exeBase));
        }

        var folderName = Path.GetFileName(installDir);
        return LooksLikeOpaqueCode(folderName) ? "" : LibraryScannerHelpers.CleanName(folderName)!;
    }

    /// <summary>
    /// Treats blank values, and strings of eight or more hex characters that include a digit, as
    /// opaque. So 1A2B3C4D is opaque, but ABCDEFAB and short codes are not.
    /// </summary>
    private static bool LooksLikeOpaqueCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;
        var trimmed = value.Trim();
        return trimmed.Length >= 8
            && OpaqueHexCodeRegex().IsMatch(trimmed)
            && trimmed.Any(char.IsDigit);
    }

    /// <summary>
    /// Example: AgeOfEmpires2_DE gets spaces at each case and digit boundary, then the underscore
    /// becomes a space, giving "Age Of Empires 2 DE".
    /// </summary>
    private static string HumanizeIdentifier(string raw) =>
        CamelCaseSplitRegex().Replace(raw, " ").Replace('_', ' ').Trim();

    [GeneratedRegex(@"^[0-9A-Fa-f]{8,}$", RegexOptions.Compiled)]
    private static partial Regex OpaqueHexCodeRegex();

    /// <summary>
    /// There are three split points: lowercase before an uppercase letter or digit, the end of an
    /// acronym (XMLParser becomes XML Parser), and a digit before a letter.
    /// </summary>
    [GeneratedRegex(@"(?<=[a-z])(?=[A-Z0-9])|(?<=[A-Z])(?=[A-Z][a-z])|(?<=[0-9])(?=[A-Za-z])",
        RegexOptions.Compiled)]
    private static partial Regex CamelCaseSplitRegex();

    /// <summary>
    /// Manifest paths use either separator, so they are normalized to backslashes. Leading
    /// backslashes are stripped so Path.Combine does not treat the candidate as rooted. Candidates
    /// that escape the root, such as ..\x.png, are skipped.
    /// </summary>
    private static string? TryCopyLocalAsset(ILibraryEnvironment env, string installDir,
        IReadOnlyList<string> relativeCandidates, string category, string gameId)
    {
        foreach (var candidate in relativeCandidates)
        {
            var relativePath = candidate.Replace('/', '\\').TrimStart('\\');
            var localPath    = Path.Combine(installDir, relativePath);
            if (!LibraryScannerHelpers.IsPathInsideRoot(installDir, localPath)) continue;
            if (!env.FileExists(localPath)) continue;

            var ext = Path.GetExtension(localPath);
            // A candidate without an extension is stored as .png.
            if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
            // Only the first existing candidate is copied, as category/gameId plus its extension.
            // Whatever CopyAssetIfChanged returns is the result, with no retry on later
            // candidates.
            return env.CopyAssetIfChanged(localPath, category, gameId + ext);
        }
        return null;
    }
}

/// <summary>
/// ExecutableId is the application id placed after '!' in the launch URI. ExecutableName is used
/// only as a display-name fallback.
/// </summary>
public sealed record XboxGameMetadata(
    string?                    DefaultDisplayName,
    string?                    IdentityName,
    string                     ExecutableId,
    IReadOnlyList<string>      LogoCandidates,
    IReadOnlyList<string>      SplashCandidates,
    string?                    ExecutableName = null);
