using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.App.Ipc;

/// <summary>
/// CLI end of the daemon channel: sends the arguments over <see cref="PipeIpcConstants.PipeName"/>
/// as one JSON line and reads the daemon's <see cref="CommandResult"/> line (see
/// <see cref="PipeIpcServer"/>).
/// </summary>
public static class PipeIpcClient
{
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    /// Returns the daemon's result, or null when no daemon accepts the connection within
    /// <paramref name="timeoutMs"/> or the connection ends without a reply. Once connected, the
    /// reply is awaited without a limit, because a launch runs until its game window appears.
    /// </summary>
    public static async Task<CommandResult?> TrySendAsync(string[] args, int timeoutMs)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeIpcConstants.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(timeoutMs);

            using var reader = new StreamReader(pipe, Utf8NoBom, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);
            await pipe.WriteAsync(Utf8NoBom.GetBytes(JsonSerializer.Serialize(args) + "\n"));
            await pipe.FlushAsync();

            string? reply = await reader.ReadLineAsync();
            return reply is null ? null : JsonSerializer.Deserialize<CommandResult>(reply);
        }
        catch (TimeoutException)
        {
            return null;
        }
        catch (IOException)
        {
            // The pipe broke or every instance stayed busy.
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            // The pipe belongs to a daemon of another user or integrity level.
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
