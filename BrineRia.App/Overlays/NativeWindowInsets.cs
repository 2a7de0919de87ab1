/*
 * Immutable value records for per-edge window insets and for the result of snapping a window
 * rectangle.
 */
namespace BrineRia.App.Overlays;

public readonly record struct NativeWindowInsets(int Left, int Top, int Right, int Bottom)
{
    public static readonly NativeWindowInsets Zero = new(0, 0, 0, 0);
}

/// <summary>
/// The two flags record whether horizontal centering or edge snapping shaped Rect.
/// </summary>
public readonly record struct SnapRectResult(NativeWindowRect Rect, bool SnappedCenterX, bool SnappedEdge);
