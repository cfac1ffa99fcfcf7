using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.App.Ipc;

/// <summary>
/// Daemon end of the CLI channel on the named pipe <see cref="PipeIpcConstants.PipeName"/>.
/// Each connection carries one request line, the CLI arguments as a JSON string array, and gets
/// one reply line, the handler's <see cref="CommandResult"/> as JSON (UTF-8, no BOM).
/// </summary>
public sealed class PipeIpcServer : IDisposable
{
    private static readonly UTF8Encoding Utf8NoBom = new(false);
    /// <summary>
    /// Pipe instances kept listening at once, so a client arriving while another has just been
    /// accepted finds a free instance instead of waiting for the next one to be created.
    /// </summary>
    private const int ListeningInstances = 4;
    /// <summary>Time a connected client has to send its request line.</summary>
    private static readonly TimeSpan RequestReadTimeout = TimeSpan.FromSeconds(5);
    /// <summary>Time the server waits for the client to read the reply and hang up.</summary>
    private static readonly TimeSpan ClientHangUpWait = TimeSpan.FromSeconds(2);

    private readonly Func<string[], Task<CommandResult>> _handler;
    private readonly ILauncherLogger _log;
    private readonly CancellationTokenSource _cts = new();
    private Task[]? _acceptLoops;
    private int _disposed;

    public PipeIpcServer(Func<string[], Task<CommandResult>> handler, ILauncherLogger log)
    {
        _handler = handler;
        _log = log;
    }

    /// <summary>Starts accepting connections on background tasks until the server is disposed.</summary>
    public void Start()
    {
        _acceptLoops = Enumerable.Range(0, ListeningInstances)
            .Select(_ => Task.Run(() => AcceptLoopAsync(_cts.Token)))
            .ToArray();
        _log.Log("ipc", $"Listening on named pipe '{PipeIpcConstants.PipeName}'");
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = new NamedPipeServerStream(
                    PipeIpcConstants.PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(ct);

                // Each connection is served on its own task, so a stop or status request is not
                // held up by a launch that is still waiting for its game window.
                NamedPipeServerStream connected = pipe;
                pipe = null;
                _ = Task.Run(() => ServeConnectionAsync(connected, ct));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.Log("ipc", "WARN: Named pipe accept failed: " + ex.Message);
                // A pause keeps a lasting failure from spinning the loop.
                try { await Task.Delay(500, ct); }
                catch (OperationCanceledException) { break; }
            }
            finally
            {
                pipe?.Dispose();
            }
        }
    }

    private async Task ServeConnectionAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        try
        {
            using (pipe)
            {
                using var reader = new StreamReader(pipe, Utf8NoBom, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);

                string? request;
                using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    readCts.CancelAfter(RequestReadTimeout);
                    request = await reader.ReadLineAsync(readCts.Token);
                }
                if (request is null) return;

                CommandResult result = await ExecuteRequestAsync(request);
                // Written straight to the pipe: a StreamWriter would flush again when disposed,
                // which fails once the client has hung up.
                await pipe.WriteAsync(Utf8NoBom.GetBytes(JsonSerializer.Serialize(result) + "\n"));
                await pipe.FlushAsync();

                await WaitForHangUpAsync(reader);
            }
        }
        catch (OperationCanceledException)
        {
            // The request did not arrive in time or the server is shutting down; the connection
            // is simply closed.
        }
        catch (IOException ex)
        {
            _log.Log("ipc", "WARN: IPC client connection broke: " + ex.Message);
        }
    }

    /// <summary>
    /// Closing the server end right away could drop a reply the client has not read yet, so the
    /// client's hang-up is awaited first: end of stream or a broken pipe, or the time limit.
    /// </summary>
    private static async Task WaitForHangUpAsync(StreamReader reader)
    {
        using var hangUpCts = new CancellationTokenSource(ClientHangUpWait);
        try
        {
            await reader.ReadLineAsync(hangUpCts.Token);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        {
            // Both mean the client is gone or done; the reply was flushed before.
        }
    }

    private async Task<CommandResult> ExecuteRequestAsync(string request)
    {
        string[]? args;
        try
        {
            args = JsonSerializer.Deserialize<string[]>(request);
        }
        catch (JsonException ex)
        {
            _log.Log("ipc", "WARN: Malformed IPC request: " + ex.Message);
            return new CommandResult(1, "Malformed IPC request");
        }
        if (args is null || args.Any(a => a is null))
        {
            return new CommandResult(1, "Malformed IPC request");
        }

        _log.Log("ipc", $"CLI command received: {string.Join(' ', args)}");
        try
        {
            CommandResult result = await _handler(args);
            _log.Log("ipc", $"CLI command finished with exit code {result.ExitCode}");
            return result;
        }
        catch (Exception ex)
        {
            _log.Log("ipc", $"ERROR: CLI command '{string.Join(' ', args)}' failed: {ex}");
            return new CommandResult(1, "Command failed: " + ex.Message);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        _cts.Cancel();
        // Cancelling WaitForConnectionAsync ends the loops promptly; the bounded wait keeps a
        // stuck pipe call from holding up daemon shutdown.
        if (_acceptLoops is null) return;
        try { Task.WaitAll(_acceptLoops, TimeSpan.FromSeconds(2)); }
        catch (AggregateException ex)
        {
            _log.Log("ipc", "WARN: IPC accept loop ended with an error: " + ex.InnerException?.Message);
        }
    }
}
