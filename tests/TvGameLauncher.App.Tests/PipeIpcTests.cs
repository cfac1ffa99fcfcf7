/*
 * Sends command-line arguments over the named-pipe IPC and checks that a running PipeIpcServer
 * passes them through CommandParser to its handler, then returns the handler's CommandResult to
 * the client. Before the server starts, the client gives back null within its timeout instead of
 * throwing.
 */
using TvGameLauncher.App.Ipc;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
using Xunit;

namespace TvGameLauncher.App.Tests;

public sealed class PipeIpcTests
{
    private sealed class ListLogger : ILauncherLogger
    {
        public List<string> Lines { get; } = new();
        public void Log(string component, string message) { lock (Lines) Lines.Add(component + ": " + message); }
    }

    [Fact]
    public async Task CliArgumentsReachTheDaemonHandlerAndItsResultComesBack()
    {
        // No server is listening yet, so the 300 ms timeout runs out and the result is null.
        Assert.Null(await PipeIpcClient.TrySendAsync(["--status"], timeoutMs: 300));

        // As Program joins it: the pipe hands the raw arguments to CommandParser, then to the handler.
        using var server = new PipeIpcServer(args =>
        {
            LauncherCommand cmd = CommandParser.Parse(args);
            // The handler encodes the parsed kind and raw argument in the message and uses exit
            // code 2 only for launches, so one assertion checks both the parse and the round trip
            // of the exit code.
            return Task.FromResult(new CommandResult(cmd.Kind == CommandKind.LaunchGame ? 2 : 0, $"{cmd.Kind}:{cmd.RawArgument}"));
        }, new ListLogger());
        server.Start();

        CommandResult? status = await PipeIpcClient.TrySendAsync(["--status"], timeoutMs: 3000);
        Assert.Equal(new CommandResult(0, "Status:"), status);

        // The "--timeout 90" flag pair is taken out by the parser, leaving only the game name as
        // RawArgument.
        CommandResult? launch = await PipeIpcClient.TrySendAsync(["Hades II", "--timeout", "90"], timeoutMs: 3000);
        Assert.Equal(new CommandResult(2, "LaunchGame:Hades II"), launch);
    }
}
