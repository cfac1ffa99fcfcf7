namespace TvGameLauncher.Core.Library.Artwork;

/// Describes how a source image should be adapted for the TV background slot.
public sealed record BackdropRenderPlan(
    BackdropRenderMode Mode,
    int OutputWidth,
    int OutputHeight);
