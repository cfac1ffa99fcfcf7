/*
 * Maps launcher command-line arguments to a LauncherCommand in one pass. Recognised flags set
 * options, other dash-prefixed words are dropped, and the remaining words are collected as
 * positional values. The first positional word then picks the kind: a display switch with optional
 * mode and size, one of several reserved double-underscore verbs, or otherwise a game launch that
 * takes the word as its target. A status flag returns at once wherever it appears, and empty input
 * or no positional words yield an Unknown command.
 */
using System;
using System.Collections.Generic;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Policies;

public static class CommandParser
{
    public static LauncherCommand Parse(string[] args)
    {
        if (args.Length == 0)
        {
            // Fixed-result commands share these defaults: empty target, 30 s timeout, VDD display
            // at 2560 by 1440, no dry run.
            return new LauncherCommand(CommandKind.Unknown, string.Empty, false, false, 30, DisplayToVdd: true, 2560, 1440, false, null);
        }

        var skipVddSwitch = false;
        var noNotify = false;
        var dryRun = false;
        var timeoutSeconds = 30;

        var positional = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            // Each argument is trimmed, and blank ones are skipped.
            var arg = args[i].Trim();
            if (string.IsNullOrEmpty(arg))
            {
                continue;
            }

            if (arg.Equals("-SkipVddSwitch", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--skip-vdd", StringComparison.OrdinalIgnoreCase))
            {
                skipVddSwitch = true;
                continue;
            }

            if (arg.Equals("-NoNotify", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--no-notify", StringComparison.OrdinalIgnoreCase))
            {
                noNotify = true;
                continue;
            }

            if (arg.Equals("-DryRun", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--dry-run", StringComparison.OrdinalIgnoreCase))
            {
                dryRun = true;
                continue;
            }

            if (arg.Equals("-WindowTimeoutSec", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--timeout", StringComparison.OrdinalIgnoreCase))
            {
                // The timeout takes the next argument only if it parses as an integer. Otherwise
                // this flag falls through to the generic dash check below and is dropped, so
                // "--timeout abc game" keeps 30 and launches abc.
                if (i + 1 < args.Length && int.TryParse(args[i + 1], out var timeout))
                {
                    timeoutSeconds = timeout;
                    i++;
                    continue;
                }
            }

            if (arg.Equals("--status", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("__status__", StringComparison.OrdinalIgnoreCase))
            {
                // Status wins over everything, including positional words already collected.
                return new LauncherCommand(CommandKind.Status, string.Empty, false, false, 30, DisplayToVdd: true, 2560, 1440, false, null);
            }

            // Unknown flags are ignored, which also drops a lone negative number such as -5.
            if (arg.StartsWith("--", StringComparison.Ordinal) || arg.StartsWith("-", StringComparison.Ordinal))
            {
                continue;
            }

            // Surrounding single or double quotes are stripped from positional words.
            positional.Add(arg.Trim('"', '\''));
        }

        if (positional.Count == 0)
        {
            return new LauncherCommand(CommandKind.Unknown, string.Empty, false, false, 30, DisplayToVdd: true, 2560, 1440, false, null);
        }

        var first = positional[0].Trim();
        if (first.Equals("display", StringComparison.OrdinalIgnoreCase))
        {
            // Any second word other than Main (case-insensitive), or none, gives true for
            // DisplayToVdd. Width and height come from the third and fourth words when they parse,
            // else 2560 by 1440, so "display Main 1920 1080" gives false, 1920, 1080. Dry run is
            // honoured only here.
            var doubleScale = positional.Count < 2 || !positional[1].Equals("Main", StringComparison.OrdinalIgnoreCase);
            
            int w = 2560;
            if (positional.Count >= 3 && int.TryParse(positional[2], out var parsedW))
            {
                w = parsedW;
            }

            int h = 1440;
            if (positional.Count >= 4 && int.TryParse(positional[3], out var parsedH))
            {
                h = parsedH;
            }

            return new LauncherCommand(CommandKind.SwitchDisplay, string.Empty, false, false, 30, doubleScale, w, h, dryRun, null);
        }

        // Reserved verbs carry their own word as the target. Only desktop honours skip-VDD, and
        // stop ignores the no-notify flag.
        if (first.Equals("__stop__", StringComparison.OrdinalIgnoreCase))
        {
            return new LauncherCommand(CommandKind.Stop, first, false, false, 30, DisplayToVdd: true, 2560, 1440, false, null);
        }

        if (first.Equals("__desktop__", StringComparison.OrdinalIgnoreCase))
        {
            return new LauncherCommand(CommandKind.Desktop, first, skipVddSwitch, noNotify, 30, DisplayToVdd: true, 2560, 1440, false, null);
        }

        if (first.Equals("__sync_close_playnite__", StringComparison.OrdinalIgnoreCase))
        {
            return new LauncherCommand(CommandKind.SyncClosePlaynite, first, false, noNotify, 30, DisplayToVdd: true, 2560, 1440, false, null);
        }

        if (first.Equals("__sync__", StringComparison.OrdinalIgnoreCase))
        {
            return new LauncherCommand(CommandKind.Sync, first, false, noNotify, 30, DisplayToVdd: true, 2560, 1440, false, null);
        }

        // Anything else launches the first word with the parsed flags and timeout; extra
        // positional words are ignored.
        return new LauncherCommand(CommandKind.LaunchGame, first, skipVddSwitch, noNotify, timeoutSeconds, DisplayToVdd: true, 2560, 1440, false, null);
    }
}
