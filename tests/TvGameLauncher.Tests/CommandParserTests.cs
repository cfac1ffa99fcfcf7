/*
 * Checks CommandParser against a table of arguments. The first word picks the command kind, and
 * flags are accepted in single- or double-dash forms, at any position and in any case. Quotes
 * around a game id are removed. The window timeout stays 30 seconds when its value is missing or
 * not a number, and the display command reads a target, an optional size and a dry-run switch.
 */
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
using Xunit;

namespace TvGameLauncher.Tests;

public class CommandParserTests
{
    [Theory]
    [InlineData(CommandKind.Unknown, "")]
    [InlineData(CommandKind.Unknown, "--no-notify")]
    [InlineData(CommandKind.Status, "--status")]
    [InlineData(CommandKind.Status, "__STATUS__")]
    [InlineData(CommandKind.SwitchDisplay, "display")]
    [InlineData(CommandKind.Stop, "__stop__")]
    [InlineData(CommandKind.Desktop, "__desktop__")]
    [InlineData(CommandKind.Sync, "__sync__")]
    [InlineData(CommandKind.SyncClosePlaynite, "__sync_close_playnite__")]
    [InlineData(CommandKind.LaunchGame, "steam-570")]
    public void First_word_picks_the_command(CommandKind kind, string arg)
    {
        // The empty row means no arguments at all, so an empty array is passed rather than one
        // empty string.
        var args = arg.Length == 0 ? Array.Empty<string>() : new[] { arg };
        Assert.Equal(kind, CommandParser.Parse(args).Kind);
    }

    [Fact]
    public void Launch_takes_flags_anywhere_and_strips_quotes()
    {
        // Flags come both before and after the quoted id, and "--NO-NOTIFY" is upper case, yet all
        // are recognised.
        var cmd = CommandParser.Parse(["-SkipVddSwitch", "\"steam-570\"", "--NO-NOTIFY", "--timeout", "90"]);

        Assert.Equal(CommandKind.LaunchGame, cmd.Kind);
        Assert.Equal("steam-570", cmd.RawArgument);
        Assert.True(cmd.SkipVddSwitch);
        Assert.True(cmd.NoNotify);
        Assert.Equal(90, cmd.WindowTimeoutSec);
    }

    [Theory]
    [InlineData("--timeout")]
    [InlineData("-WindowTimeoutSec", "soon")]
    public void Timeout_missing_or_not_a_number_keeps_30_seconds(params string[] tail)
    {
        // The spread appends the row's tail after the game id, so the timeout flag comes with no
        // value or with "soon".
        var cmd = CommandParser.Parse(["epic-fortnite", .. tail]);

        Assert.Equal(CommandKind.LaunchGame, cmd.Kind);
        Assert.Equal("epic-fortnite", cmd.RawArgument);
        Assert.Equal(30, cmd.WindowTimeoutSec);
    }

    [Fact]
    public void Display_reads_scale_size_and_dry_run()
    {
        // "Main" keeps DisplayToVdd false, and the two numbers become the width and height.
        var main = CommandParser.Parse(["display", "Main", "1920", "1080", "--dry-run"]);
        Assert.False(main.DisplayToVdd);
        Assert.Equal((1920, 1080), (main.DisplayWidth, main.DisplayHeight));
        Assert.True(main.DryRun);

        var vdd = CommandParser.Parse(["display", "Double", "wide"]);
        Assert.True(vdd.DisplayToVdd);
        // "wide" is not a number, so the size stays 2560×1440.
        Assert.Equal((2560, 1440), (vdd.DisplayWidth, vdd.DisplayHeight));
        Assert.False(vdd.DryRun);
    }
}
