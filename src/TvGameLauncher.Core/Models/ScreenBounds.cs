/*
 * Immutable value type holding a rectangle's left, top, width and height.
 */
namespace TvGameLauncher.Core.Models;

public readonly record struct ScreenBounds(int Left, int Top, int Width, int Height);
