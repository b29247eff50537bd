/*
 * Finite plan segments: nearest-point projection, distance and containment built on it, and a
 * tolerant intersection test that reports a point, a shared stretch or nothing.
 */
namespace TordaVel.Geometry;

public sealed record LineSegment(Point2D Start, Point2D End)
{
    /// <summary>End minus start; not normalized.</summary>
    public Vector2D Direction => End - Start;

    public double Length => Direction.Length;

    public BoundingBox BoundingBox => BoundingBox.FromPoints([Start, End]);

    /// <summary>The point of the segment nearest to the given point.</summary>
    public Point2D Project(Point2D point)
    {
        Vector2D direction = Direction;
        double lengthSquared = direction.LengthSquared;
        // A zero-length segment has no direction to project along, so its start is the answer;
        // this also prevents dividing by zero.
        if (lengthSquared == 0)
        {
            return Start;
        }

        // The parameter runs 0 at Start to 1 at End and is clamped so the result stays on the
        // segment. Example: segment (0,0)-(2,0) and point (3,1) give 6/4 = 1.5, clamped to 1, so
        // (2,0).
        double parameter = Math.Clamp((point - Start).Dot(direction) / lengthSquared, 0, 1);
        return Start + (direction * parameter);
    }

    public double DistanceTo(Point2D point) => Project(point).DistanceTo(point);

    public bool Contains(Point2D point, double tolerance = GeometryTolerance.DefaultLinearMeters) =>
        DistanceTo(point) <= tolerance;

    /// <summary>
    /// Point for a single shared point, Overlap for a shared stretch of collinear segments,
    /// None otherwise, collinear segments with a gap between them included.
    /// </summary>
    public SegmentIntersection Intersect(LineSegment other, double tolerance = GeometryTolerance.DefaultLinearMeters)
    {
        Vector2D r = Direction;
        Vector2D s = other.Direction;
        double lengthR = r.Length;
        double lengthS = s.Length;
        // A segment no longer than the tolerance is treated as a point: the longer segment is
        // tested against the other's Start. When the lengths are equal this segment counts as the
        // longer.
        if (lengthR <= tolerance || lengthS <= tolerance)
        {
            LineSegment longer = lengthR >= lengthS ? this : other;
            Point2D point = lengthR >= lengthS ? other.Start : Start;
            return longer.Contains(point, tolerance) ? SegmentIntersection.AtPoint(longer.Project(point)) : SegmentIntersection.None;
        }

        Vector2D startOffset = other.Start - Start;
        double denominator = r.Cross(s);
        // The parallel test scales with both lengths, so it works the same for millimeter and
        // kilometer segments.
        if (Math.Abs(denominator) <= 1e-12 * lengthR * lengthS)
        {
            // The cross product divided by this segment's length is the distance from the other
            // Start to this line; if the parallel lines lie farther apart than the tolerance, they
            // never meet.
            if (Math.Abs(startOffset.Cross(r)) / lengthR > tolerance)
            {
                return SegmentIntersection.None;
            }

            double lengthSquared = r.LengthSquared;
            // t0 and t1 place the other segment's ends along this one in 0..1 units, and min/max
            // handle opposite directions. Example: this (0,0)-(4,0), other (3,0)-(6,0) give t0
            // 0.75 and t1 1.5, clamped to 0.75..1, a shared length of 1, so the overlap is
            // (3,0)-(4,0).
            double t0 = startOffset.Dot(r) / lengthSquared;
            double t1 = t0 + (s.Dot(r) / lengthSquared);
            double from = Math.Max(0, Math.Min(t0, t1));
            double to = Math.Min(1, Math.Max(t0, t1));
            double sharedLength = (to - from) * lengthR;
            if (sharedLength > tolerance)
            {
                return new SegmentIntersection(SegmentIntersectionKind.Overlap, null, new LineSegment(Start + (r * from), Start + (r * to)));
            }

            // A shared length near zero means the ends touch, for example (4,0)-(6,0) against
            // (0,0)-(4,0) gives the point (4,0); a clearly negative length is a gap.
            return sharedLength >= -tolerance
                ? SegmentIntersection.AtPoint(Start + (r * Math.Clamp((from + to) / 2, 0, 1)))
                : SegmentIntersection.None;
        }

        // t is the crossing's position along this segment and u its position along the other.
        // Example: (0,0)-(2,0) and (1,-1)-(1,1) give t = u = 0.5, the point (1,0).
        double t = startOffset.Cross(s) / denominator;
        double u = startOffset.Cross(r) / denominator;
        // The tolerance in meters becomes a parameter slack for each segment, so a crossing just
        // past an endpoint still counts.
        double toleranceR = tolerance / lengthR;
        double toleranceS = tolerance / lengthS;
        if (t < -toleranceR || t > 1 + toleranceR || u < -toleranceS || u > 1 + toleranceS)
        {
            return SegmentIntersection.None;
        }

        return SegmentIntersection.AtPoint(Start + (r * Math.Clamp(t, 0, 1)));
    }
}

public enum SegmentIntersectionKind
{
    None,
    Point,
    Overlap,
    Collinear
}

public sealed record SegmentIntersection(SegmentIntersectionKind Kind, Point2D? Point, LineSegment? Overlap)
{
    public static SegmentIntersection None { get; } = new(SegmentIntersectionKind.None, null, null);

    internal static SegmentIntersection AtPoint(Point2D point) => new(SegmentIntersectionKind.Point, point, null);
}
