using TvGameLauncher.Core.Abstractions;
using Velopack;

namespace TvGameLauncher.App.Infrastructure;

/// <summary>
/// Optional <see href="https://docs.velopack.io/integrating/overview">Velopack</see> update check.
/// Inert unless the app was installed through Velopack <b>and</b> a feed URL is configured.
///
/// ### Wiring the client
/// Set <c>TV_LAUNCHER_UPDATE_URL</c> to the feed root (the folder containing <c>RELEASES</c>), e.g.
/// <c>https://updates.example/tvlauncher/</c>, or pass the feed URL in as an override.
///
/// Status is best-effort: every entry point returns a <see cref="AppUpdateCheckResult"/> and never
/// throws — a failed check/apply just leaves the current version running.
/// </summary>
internal static class AppUpdateService
{
    public const string UpdateUrlEnvVar = "TV_LAUNCHER_UPDATE_URL";

    /// <summary>
    /// Check the feed and (when <paramref name="applyAndRestart"/> is true) download + apply + restart
    /// into the new version. Safe to call with no feed configured (returns not-installed/no-feed).
    /// </summary>
    public static async Task<AppUpdateCheckResult> CheckAndOptionallyApplyAsync(
        string? feedUrlOverride,
        bool applyAndRestart,
        ILauncherLogger log,
        string[]? restartArgs = null)
    {
        // An override that is blank or whitespace falls through to the environment variable, so
        // the override only takes effect when it has content.
        var feed = !string.IsNullOrWhiteSpace(feedUrlOverride)
            ? feedUrlOverride.Trim()
            : Environment.GetEnvironmentVariable(UpdateUrlEnvVar)?.Trim();

        if (string.IsNullOrWhiteSpace(feed))
        {
            // Every failure path returns a result rather than throwing, so callers never need a
            // try/catch around this method.
            return new AppUpdateCheckResult(false, false, "", null, false, "update_feed_not_configured");
        }

        try
        {
            var mgr = new UpdateManager(feed);
            // CurrentVersion is read before the IsInstalled check so the not-installed result can
            // still report a version; an empty string stands for unknown.
            var currentVer = mgr.CurrentVersion?.ToString() ?? "";

            // Velopack self-updates only when the *install* was produced by Velopack.
            if (!mgr.IsInstalled)
            {
                // Returning here keeps an unpackaged or dev build from ever attempting a download.
                return new AppUpdateCheckResult(false, false, currentVer, null, false, "not_installed_via_velopack");
            }

            log.Log("update", $"Checking Velopack feed '{feed}' (current={currentVer})...");

            // CheckForUpdatesAsync returns null when there is nothing newer than CurrentVersion.
            var info = await mgr.CheckForUpdatesAsync();
            if (info == null)
            {
                log.Log("update", "No updates available.");
                return new AppUpdateCheckResult(true, false, currentVer, null, false, null);
            }

            var targetVer = info.TargetFullRelease.Version.ToString();
            log.Log("update", $"Update available: {currentVer} -> {targetVer} (deltas={info.DeltasToTarget.Length})");

            // A check-only call stops after reporting availability, with the applied flag false.
            if (!applyAndRestart)
            {
                return new AppUpdateCheckResult(true, true, currentVer, targetVer, false, null);
            }

            // Download, then apply and restart with the provided args (defaults to daemon mode).
            await mgr.DownloadUpdatesAsync(info);
            log.Log("update", $"Downloaded update {targetVer}; applying and restarting...");
            // Without explicit args the restarted process comes back in daemon mode rather than
            // the interactive UI.
            mgr.ApplyUpdatesAndRestart(info.TargetFullRelease, restartArgs ?? new[] { "--daemon" });

            // Reaching this return depends on ApplyUpdatesAndRestart handing control back; the
            // applied flag is true.
            return new AppUpdateCheckResult(true, true, currentVer, targetVer, true, null);
        }
        catch (Exception ex)
        {
            log.Log("update", $"ERROR: Velopack update failed: {ex.Message}");
            // The current version is reported as empty here because the failure may have happened
            // before it was known.
            return new AppUpdateCheckResult(false, false, "", null, false, ex.Message);
        }
    }
}
