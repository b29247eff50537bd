/*
 * Maps between world coordinates, with Y up, and screen pixels, with Y down, for a view defined by
 * a center point and a zoom scale. Panning and zooming return new viewports, each built through
 * the constructor, so every instance keeps a finite zoom inside the supported range.
 * GetVisibleBounds inverts the screen corners to get the world box that spatial queries need.
 */
namespace TordaVel.Drawing;

using TordaVel.Geometry;

/// <summary>Immutable coordinate transform and clipping window for a drawing view.</summary>
public sealed record DrawingViewport
{
    /// <summary>Minimum supported zoom.</summary>
    public const double MinimumZoom = 0.0001;

    /// <summary>Maximum supported zoom.</summary>
    public const double MaximumZoom = 1_000_000;

    /// <summary>Creates a viewport centered on a world point.</summary>
    /// <param name="center">World-space center.</param>
    /// <param name="zoom">World-to-screen scale.</param>
    public DrawingViewport(Point2D center, double zoom)
    {
        if (!double.IsFinite(zoom) || zoom is < MinimumZoom or > MaximumZoom)
        {
            throw new ArgumentOutOfRangeException(nameof(zoom));
        }
        Center = center;
        Zoom = zoom;
    }

    /// <summary>Gets the world-space center.</summary>
    public Point2D Center { get; }

    /// <summary>Gets the world-to-screen scale.</summary>
    public double Zoom { get; }

    /// <summary>Transforms world coordinates into screen coordinates for a viewport size.</summary>
    public Point2D WorldToScreen(Point2D world, double viewportWidth, double viewportHeight)
    {
        ValidateSize(viewportWidth, viewportHeight);
        // Example: center (10, 5), zoom 2, 800 by 600 viewport: world (20, 5) maps to (420, 300).
        // Y is negated so a larger world Y moves up the screen.
        return new Point2D(
            (world.X - Center.X) * Zoom + viewportWidth / 2,
            (Center.Y - world.Y) * Zoom + viewportHeight / 2);
    }

    /// <summary>Transforms screen coordinates into world coordinates for a viewport size.</summary>
    public Point2D ScreenToWorld(Point2D screen, double viewportWidth, double viewportHeight)
    {
        ValidateSize(viewportWidth, viewportHeight);
        // This is the exact inverse of WorldToScreen. Dividing by Zoom is safe because the
        // constructor keeps it at or above MinimumZoom.
        return new Point2D(
            Center.X + (screen.X - viewportWidth / 2) / Zoom,
            Center.Y - (screen.Y - viewportHeight / 2) / Zoom);
    }

    /// <summary>Pans by a screen-space displacement without changing zoom.</summary>
    public DrawingViewport PanByScreen(Vector2D screenDisplacement) =>
        new(new Point2D(
                Center.X - screenDisplacement.X / Zoom,
                Center.Y + screenDisplacement.Y / Zoom),
            Zoom);

    /// <summary>Zooms while retaining the requested screen anchor.</summary>
    public DrawingViewport ZoomAt(
        Point2D screenAnchor,
        double factor,
        double viewportWidth,
        double viewportHeight)
    {
        if (!double.IsFinite(factor) || factor <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(factor));
        }
        // The anchor's world point is taken before the zoom changes, then the center shifts by how
        // far that point would drift, so it stays under the same pixel. Example: center (0, 0),
        // zoom 1, 800 by 600, anchor (500, 300) is world (100, 0). A factor of 2 gives a preview
        // world point of (50, 0), so the new center is (50, 0).
        var anchorWorld = ScreenToWorld(screenAnchor, viewportWidth, viewportHeight);
        // Clamping stops the new viewport's constructor from throwing when the factor pushes the
        // zoom past a limit.
        var zoom = Math.Clamp(Zoom * factor, MinimumZoom, MaximumZoom);
        var preview = new DrawingViewport(Center, zoom);
        var anchorPreview = preview.ScreenToWorld(screenAnchor, viewportWidth, viewportHeight);
        return new(Center + (anchorWorld - anchorPreview), zoom);
    }

    /// <summary>Gets the visible world-space bounds.</summary>
    public BoundingBox GetVisibleBounds(double viewportWidth, double viewportHeight)
    {
        // Screen (0, height) is the bottom-left pixel and inverts to the world minimum corner.
        // Screen (width, 0) gives the world maximum corner.
        var minimum = ScreenToWorld(new(0, viewportHeight), viewportWidth, viewportHeight);
        var maximum = ScreenToWorld(new(viewportWidth, 0), viewportWidth, viewportHeight);
        return new(minimum, maximum);
    }

    private static void ValidateSize(double width, double height)
    {
        // Non-finite or non-positive sizes are rejected before any transform. Both transforms and
        // GetVisibleBounds reach this check.
        if (!double.IsFinite(width) || width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        if (!double.IsFinite(height) || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height));
        }
    }
}
