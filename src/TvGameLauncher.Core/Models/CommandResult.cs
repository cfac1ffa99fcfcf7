/*
 * Immutable result pairing an integer exit code with an optional message.
 */
namespace TvGameLauncher.Core.Models;

public sealed record CommandResult(int ExitCode, string Message = "");
