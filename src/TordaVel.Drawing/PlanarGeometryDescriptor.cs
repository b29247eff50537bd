/*
 * Describes a primitive's plan geometry in one neutral shape: its bounds, its defining points, its
 * segments, a centre point and, where one applies, the length it measures.
 */
using TordaVel.Geometry;

namespace TordaVel.Drawing;

public sealed record PlanarGeometryDescriptor
{
    /// <summary>
    /// Null bounds, points or segments are rejected. Center and the measured length are stored as
    /// given.
    /// </summary>
    public PlanarGeometryDescriptor(BoundingBox bounds, IReadOnlyList<Point2D> points,
        IReadOnlyList<LineSegment> segments, Point2D center, double? measuredLengthMeters = null)
    {
        Bounds = bounds ?? throw new ArgumentNullException(nameof(bounds));
        Points = points ?? throw new ArgumentNullException(nameof(points));
        Segments = segments ?? throw new ArgumentNullException(nameof(segments));
        Center = center;
        MeasuredLengthMeters = measuredLengthMeters;
    }

    public BoundingBox Bounds { get; }
    public IReadOnlyList<Point2D> Points { get; }
    public IReadOnlyList<LineSegment> Segments { get; }
    public Point2D Center { get; }
    public double? MeasuredLengthMeters { get; }

    /// <summary>
    /// Both ends become the points, the segment is its own single segment, and its length is the
    /// measured length.
    /// </summary>
    public static PlanarGeometryDescriptor From(LineSegment segment) =>
        new(segment.BoundingBox, [segment.Start, segment.End], [segment],
            segment.Start + segment.Direction * 0.5, segment.Length);

    /// <summary>
    /// The centre is the bounding box centre, not an average of the vertices, and no measured
    /// length is set.
    /// </summary>
    public static PlanarGeometryDescriptor From(Polygon polygon) =>
        new(polygon.BoundingBox, polygon.Vertices, polygon.Edges, polygon.BoundingBox.Center);

    /// <summary>
    /// A circle contributes only its centre as a point and no segments, so anything walking
    /// Segments sees nothing for it.
    /// </summary>
    public static PlanarGeometryDescriptor From(Circle circle) =>
        new(circle.BoundingBox, [circle.Center], [], circle.Center);
}
