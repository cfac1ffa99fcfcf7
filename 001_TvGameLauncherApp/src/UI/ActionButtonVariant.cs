using TvGameLauncher.App.Infrastructure.Artwork;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.App.UI;

/// <summary>
/// Each value selects a button style kind.
/// </summary>
internal enum ActionButtonVariant
{
    PrimaryPill,
    SecondaryPill,
    GhostText,
    CloseIcon
}
