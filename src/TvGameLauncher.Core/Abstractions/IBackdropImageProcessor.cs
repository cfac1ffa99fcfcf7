using TvGameLauncher.Core.Library.Artwork;

namespace TvGameLauncher.Core.Abstractions;

/// <summary>Returned file from backdrop processing.</summary>
public sealed record BackdropProcessedFile(string FilePath, string ContentType, BackdropRenderMode Mode);

/// <summary>Preprocesses cached artwork for TV presentation when a concrete implementation is wired.</summary>
public interface IBackdropImageProcessor
{
    /// <summary>
    /// Returns null when no processed file is produced.
    /// </summary>
    BackdropProcessedFile? TryPrepareBackdrop(
        string sourceFilePath,
        int targetWidth,
        int targetHeight,
        bool isCoverFallback,
        BackdropStyle style = BackdropStyle.Legacy);

    /// <summary>
    /// Reframe a portrait cover. Default returns null
    /// (caller should fall back to the original file).
    /// </summary>
    public BackdropProcessedFile? TryPrepareCover(string sourceFilePath, int maxWidth, int maxHeight) => null;
}
