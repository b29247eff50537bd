/*
 * Defines dimension categories, unit systems and a text label primitive. The label's bounds are a
 * box centred on its anchor, sized from the estimated width and height; hit testing and
 * intersection both use that box.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Drawing;

public enum DimensionKind
{
    Linear,
    Aligned,
    Wall,
    Room,
    OverallBuilding
}

public enum DimensionUnitSystem
{
    Metric,
    Architectural
}

public sealed class TextDrawingPrimitive : DrawingPrimitive
{
    public TextDrawingPrimitive(
        Guid id,
        Guid elementId,
        Guid layerId,
        Point2D anchor,
        string text,
        double estimatedWidthMeters = 1.5,
        double estimatedHeightMeters = 0.2,
        DrawingColor? colorOverride = null)
        : base(id, elementId, layerId, colorOverride, 1.25)
    {
        // Blank text is rejected, and the size estimates must be finite and positive, so the
        // bounds box always has some area.
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        if (!double.IsFinite(estimatedWidthMeters) || estimatedWidthMeters <= 0d) throw new ArgumentOutOfRangeException(nameof(estimatedWidthMeters));
        if (!double.IsFinite(estimatedHeightMeters) || estimatedHeightMeters <= 0d) throw new ArgumentOutOfRangeException(nameof(estimatedHeightMeters));
        Anchor = anchor;
        // The stored text is trimmed, but its length never affects the bounds.
        Text = text.Trim();
        // Example: anchor (2, 3) with the default 1.5 × 0.2 gives corners (1.25, 2.9) and (2.75,
        // 3.1).
        Bounds = new BoundingBox(
            new Point2D(anchor.X - estimatedWidthMeters / 2d, anchor.Y - estimatedHeightMeters / 2d),
            new Point2D(anchor.X + estimatedWidthMeters / 2d, anchor.Y + estimatedHeightMeters / 2d));
    }

    public Point2D Anchor { get; }
    public string Text { get; }
    public override BoundingBox Bounds { get; }
    public override PlanarGeometryDescriptor GeometryDescriptor => new(
        Bounds,
        [Anchor],
        [],
        Anchor);

    public override bool HitTest(Point2D point, double tolerance) => Bounds.Contains(point, tolerance);
    public override bool Intersects(BoundingBox bounds) => bounds.Intersects(Bounds);
    /// <summary>
    /// Labels offer no snap points, so snapping passes over them.
    /// </summary>
    public override IEnumerable<SnapCandidate> GetSnapCandidates(Point2D nearPoint, double tolerance) => [];
}
