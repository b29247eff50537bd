/*
 * Axis-aligned plan rectangles: measures derived from the two corners, construction from a point
 * set, inclusive overlap and containment tests, translation and union; every operation returns a
 * new box.
 */
namespace TordaVel.Geometry;

/// <summary>An axis-aligned rectangle in the plan.</summary>
public sealed record BoundingBox(Point2D Minimum, Point2D Maximum)
{
    public Point2D Center => new((Minimum.X + Maximum.X) / 2, (Minimum.Y + Maximum.Y) / 2);

    public double Width => Maximum.X - Minimum.X;

    public double Height => Maximum.Y - Minimum.Y;

    /// <summary>
    /// The sequence is read once into an array because Min and Max each walk it, four passes in
    /// all. Example: (1,5) and (3,2) give Minimum (1,2), Maximum (3,5).
    /// </summary>
    public static BoundingBox FromPoints(IEnumerable<Point2D> points)
    {
        Point2D[] array = points.ToArray();
        if (array.Length == 0)
        {
            throw new ArgumentException("A bounding box needs at least one point.", nameof(points));
        }

        return new BoundingBox(
            new Point2D(array.Min(point => point.X), array.Min(point => point.Y)),
            new Point2D(array.Max(point => point.X), array.Max(point => point.Y)));
    }

    /// <summary>
    /// Edges that only touch count as intersecting; the tolerance widens both boxes, so boxes a gap
    /// of 0.5 apart intersect with tolerance 0.5.
    /// </summary>
    public bool Intersects(BoundingBox other, double tolerance = 0) =>
        Minimum.X <= other.Maximum.X + tolerance && other.Minimum.X <= Maximum.X + tolerance &&
        Minimum.Y <= other.Maximum.Y + tolerance && other.Minimum.Y <= Maximum.Y + tolerance;

    public bool Contains(Point2D point, double tolerance = 0) =>
        point.X >= Minimum.X - tolerance && point.X <= Maximum.X + tolerance &&
        point.Y >= Minimum.Y - tolerance && point.Y <= Maximum.Y + tolerance;

    public BoundingBox Translate(Vector2D offset) => new(Minimum + offset, Maximum + offset);

    /// <summary>
    /// The smallest box holding both boxes.
    /// </summary>
    public BoundingBox Union(BoundingBox other) => new(
        new Point2D(Math.Min(Minimum.X, other.Minimum.X), Math.Min(Minimum.Y, other.Minimum.Y)),
        new Point2D(Math.Max(Maximum.X, other.Maximum.X), Math.Max(Maximum.Y, other.Maximum.Y)));
}
