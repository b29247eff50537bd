/*
 * Turns one DimensionAnnotation into a drawable item under the DrawingPrimitive contract. The
 * constructor computes Bounds once from every drawn point plus text padding, and Intersects uses
 * them as a cheap first reject. Hit testing and area selection then test the dimension line and
 * the witness lines one by one. Snapping offers the measured endpoints and the label position.
 */
using TordaVel.Geometry;

namespace TordaVel.Drawing;

/// <summary>
/// Draws a linear architectural dimension with witness lines, a dimension line,
/// and formatted measurement text.
/// </summary>
public sealed class DimensionDrawingPrimitive : DrawingPrimitive
{
    /// <summary>Creates a dimension drawing primitive.</summary>
    public DimensionDrawingPrimitive(
        Guid id,
        Guid displayId,
        Guid layerId,
        DimensionAnnotation dimension)
        : base(id, displayId, layerId, strokeWidth: 1.25)
    {
        Dimension = dimension ?? throw new ArgumentNullException(nameof(dimension));
        // Computing this once works because every property of the annotation is get-only.
        Bounds = CalculateBounds(dimension);
    }

    /// <summary>Gets the represented linear dimension.</summary>
    public DimensionAnnotation Dimension { get; }

    /// <inheritdoc/>
    public override BoundingBox Bounds { get; }

    /// <inheritdoc/>
    public override PlanarGeometryDescriptor GeometryDescriptor =>
        new(
            Bounds,
            [Dimension.Start, Dimension.End, Dimension.TextLocation],
            [Dimension.DimensionLine, .. Dimension.GetWitnessLines()],
            Bounds.Center,
            measuredLengthMeters: Dimension.Start.DistanceTo(Dimension.End));

    /// <inheritdoc/>
    public override bool HitTest(Point2D point, double tolerance) =>
        Dimension.DimensionLine.Contains(point, tolerance) ||
        Dimension.GetWitnessLines().Any(line => line.Contains(point, tolerance));

    /// <inheritdoc/>
    public override bool Intersects(BoundingBox bounds)
    {
        ArgumentNullException.ThrowIfNull(bounds);

        // The box test first rejects areas that are far away. After that, the area matches only if
        // it touches a drawn line or contains the label position, so an area that covers only the
        // padding margin does not select the dimension.
        return bounds.Intersects(Bounds) &&
            (LineIntersects(bounds, Dimension.DimensionLine) ||
                Dimension.GetWitnessLines().Any(line => LineIntersects(bounds, line)) ||
                bounds.Contains(Dimension.TextLocation));
    }

    /// <inheritdoc/>
    public override IEnumerable<SnapCandidate> GetSnapCandidates(
        Point2D nearPoint,
        double tolerance)
    {
        foreach (Point2D candidate in new[]
        {
            Dimension.Start,
            Dimension.End,
            Dimension.TextLocation,
        })
        {
            // The test uses <=, so a point exactly at the tolerance distance still snaps. Every
            // match is reported as Nearest, with this primitive's Id and ElementId.
            if (candidate.DistanceTo(nearPoint) <= tolerance)
            {
                yield return new SnapCandidate(
                    candidate,
                    ObjectSnapKind.Nearest,
                    Id,
                    ElementId);
            }
        }
    }

    /// <summary>
    /// A segment counts as touching the box if either end lies inside it or it crosses one of the
    /// box edges. A segment that passes fully across the box is caught by the edge crossings.
    /// </summary>
    private static bool LineIntersects(BoundingBox bounds, LineSegment line) =>
        bounds.Contains(line.Start) ||
        bounds.Contains(line.End) ||
        GetEdges(bounds)
            .Any(edge => line.Intersect(edge).Kind != SegmentIntersectionKind.None);

    private static BoundingBox CalculateBounds(DimensionAnnotation dimension)
    {
        // The list holds five fixed points plus two per witness line, so Min and Max below never
        // see an empty sequence.
        List<Point2D> points =
        [
            dimension.Start,
            dimension.End,
            dimension.DimensionLine.Start,
            dimension.DimensionLine.End,
            dimension.TextLocation,
        ];

        foreach (LineSegment line in dimension.GetWitnessLines())
        {
            points.Add(line.Start);
            points.Add(line.End);
        }

        // The padding is added on every side to leave room for the text and arrows beyond the line
        // geometry. For example, a text height of 0.12 and an arrow size of 0.08 widen each side
        // by 0.12.
        double padding = Math.Max(
            dimension.Style.TextHeightMeters,
            dimension.Style.ArrowSizeMeters);

        return new BoundingBox(
            new Point2D(
                points.Min(point => point.X) - padding,
                points.Min(point => point.Y) - padding),
            new Point2D(
                points.Max(point => point.X) + padding,
                points.Max(point => point.Y) + padding));
    }
}
