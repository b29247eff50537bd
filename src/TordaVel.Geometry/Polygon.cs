/*
 * Construction normalizes and checks the vertex list, then keeps it in a private array that is
 * never changed. Measures such as edges, area and perimeter are computed from that array on each
 * access. Offset and the boolean operations convert the ring to a Clipper2 path and run the
 * Clipper call rounded to micrometers. FromPaths then turns each result path back into a Polygon.
 * Equality compares the vertex sequence, so the same ring started at another vertex or wound the
 * other way is not equal.
 */
using Clipper2Lib;

namespace TordaVel.Geometry;

/// <summary>
/// A simple closed ring in the plan. The closing edge is implied: a last vertex equal to the
/// first is dropped.
/// </summary>
public sealed class Polygon : IEquatable<Polygon>
{
    // Clipper2 rounds to this many decimals of a meter (one micrometer).
    private const int ClipperPrecision = 6;
    private readonly Point2D[] vertices;

    public Polygon(IEnumerable<Point2D> vertices)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        var points = vertices.ToList();
        // Example: (0,0),(1,0),(1,1),(0,0) loses its last vertex and keeps three.
        if (points.Count > 1 && points[0].DistanceTo(points[^1]) <= GeometryTolerance.DefaultLinearMeters)
        {
            points.RemoveAt(points.Count - 1);
        }

        // The count is checked after the closing vertex is dropped, so a closed triangle given as
        // four points passes.
        if (points.Count < 3)
        {
            throw new ArgumentException("A polygon needs at least three vertices.", nameof(vertices));
        }

        if (points.Any(point => !double.IsFinite(point.X) || !double.IsFinite(point.Y)))
        {
            throw new ArgumentException("Polygon vertices must be finite.", nameof(vertices));
        }

        this.vertices = points.ToArray();
        // The field must be assigned before this check because SignedArea reads it. The limit is
        // one square micrometer, which rejects collinear rings.
        if (Math.Abs(SignedArea) <= GeometryTolerance.DefaultLinearMeters * GeometryTolerance.DefaultLinearMeters)
        {
            throw new ArgumentException("A polygon must enclose an area.", nameof(vertices));
        }
    }

    public IReadOnlyList<Point2D> Vertices => vertices;

    public int VertexCount => vertices.Length;

    /// <summary>
    /// A new array on each access; the modulo makes the last edge run from the final vertex back to
    /// the first.
    /// </summary>
    public IReadOnlyList<LineSegment> Edges =>
        vertices.Select((vertex, index) => new LineSegment(vertex, vertices[(index + 1) % vertices.Length])).ToArray();

    /// <summary>Shoelace area; positive for a counter-clockwise ring.</summary>
    public double SignedArea
    {
        get
        {
            double twiceArea = 0;
            for (int index = 0; index < vertices.Length; index++)
            {
                Point2D current = vertices[index];
                Point2D next = vertices[(index + 1) % vertices.Length];
                // Example: the square (0,0),(1,0),(1,1),(0,1) gives terms 0, 1, 1, 0, so twice the
                // area is 2 and the area is 1.
                twiceArea += (current.X * next.Y) - (next.X * current.Y);
            }

            return twiceArea / 2;
        }
    }

    public double Area => Math.Abs(SignedArea);

    public double Perimeter => Edges.Sum(edge => edge.Length);

    public bool IsCounterClockwise => SignedArea > 0;

    public BoundingBox BoundingBox => BoundingBox.FromPoints(vertices);

    /// <summary>True inside the ring or within the tolerance of its boundary.</summary>
    public bool Contains(Point2D point, double tolerance = GeometryTolerance.DefaultLinearMeters)
    {
        // Boundary points are accepted first, because the crossing test below can go either way
        // for them.
        if (Edges.Any(edge => edge.Contains(point, tolerance)))
        {
            return true;
        }

        bool inside = false;
        for (int index = 0, previous = vertices.Length - 1; index < vertices.Length; previous = index++)
        {
            Point2D a = vertices[index];
            Point2D b = vertices[previous];
            // A ray is cast toward +X and flips the state at each crossed edge. The half-open Y
            // test counts a shared vertex once, skips horizontal edges and keeps b.Y - a.Y
            // nonzero.
            if ((a.Y > point.Y) != (b.Y > point.Y) &&
                point.X < ((b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y)) + a.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>The nearest point on the boundary.</summary>
    public Point2D Project(Point2D point) =>
        Edges.Select(edge => edge.Project(point)).MinBy(candidate => candidate.DistanceTo(point));

    /// <summary>
    /// Each vertex is turned about center. The result goes through the constructor again, as the
    /// translated ring does.
    /// </summary>
    public Polygon Rotate(double radians, Point2D center) =>
        new(vertices.Select(vertex => center + new Vector2D(vertex.X - center.X, vertex.Y - center.Y).Rotate(radians)));

    public Polygon Translate(Vector2D offset) => new(vertices.Select(vertex => vertex + offset));

    /// <summary>Grows the ring outward by a positive distance, or shrinks it by a negative one.</summary>
    public PolygonBooleanResult Offset(double distance, PolygonJoinStyle joinStyle = PolygonJoinStyle.Miter)
    {
        JoinType joinType = joinStyle switch
        {
            PolygonJoinStyle.Round => JoinType.Round,
            PolygonJoinStyle.Square => JoinType.Square,
            PolygonJoinStyle.Bevel => JoinType.Bevel,
            _ => JoinType.Miter
        };

        // A counter-clockwise ring keeps a positive offset outward whatever the input orientation.
        PathsD source = [ToPath(IsCounterClockwise ? this : new Polygon(vertices.Reverse()))];
        // The argument 2.0 is Clipper2's miter limit. A shrink larger than the ring can leave no
        // contours, which IsEmpty reports.
        return FromPaths(Clipper.InflatePaths(source, distance, joinType, EndType.Polygon, 2.0, ClipperPrecision));
    }

    /// <summary>
    /// Each boolean uses the NonZero fill rule, and the result may have several contours or none.
    /// </summary>
    public PolygonBooleanResult Union(Polygon other) =>
        FromPaths(Clipper.Union([ToPath(this)], [ToPath(other)], FillRule.NonZero, ClipperPrecision));

    public PolygonBooleanResult Difference(Polygon other) =>
        FromPaths(Clipper.Difference([ToPath(this)], [ToPath(other)], FillRule.NonZero, ClipperPrecision));

    public PolygonBooleanResult Intersection(Polygon other) =>
        FromPaths(Clipper.Intersect([ToPath(this)], [ToPath(other)], FillRule.NonZero, ClipperPrecision));

    /// <summary>
    /// Vertices are compared exactly, with no tolerance, in order.
    /// </summary>
    public bool Equals(Polygon? other) =>
        other is not null && vertices.SequenceEqual(other.vertices);

    public override bool Equals(object? obj) => Equals(obj as Polygon);

    /// <summary>
    /// The hash covers the same ordered vertices as Equals, so equal polygons hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new System.HashCode();
        foreach (Point2D vertex in vertices)
        {
            hash.Add(vertex);
        }

        return hash.ToHashCode();
    }

    private static PathD ToPath(Polygon polygon) => new(polygon.vertices.Select(vertex => new PointD(vertex.X, vertex.Y)));

    private static PolygonBooleanResult FromPaths(PathsD paths)
    {
        var contours = new List<Polygon>();
        foreach (PathD path in paths)
        {
            var points = path.Select(point => new Point2D(point.x, point.y)).ToArray();
            // Slivers that round away to nothing are not contours.
            if (points.Length >= 3 && Math.Abs(Clipper.Area(path)) > GeometryTolerance.DefaultLinearMeters * GeometryTolerance.DefaultLinearMeters)
            {
                contours.Add(new Polygon(points));
            }
        }

        return new PolygonBooleanResult(contours);
    }
}

/// <summary>
/// The contours of a boolean or offset result: counter-clockwise contours are outer
/// boundaries, clockwise contours are holes.
/// </summary>
public sealed record PolygonBooleanResult(IReadOnlyList<Polygon> Contours)
{
    /// <summary>Outer areas less hole areas.</summary>
    public double Area => Contours.Sum(contour => contour.SignedArea);

    public bool IsEmpty => Contours.Count == 0;
}

public enum PolygonJoinStyle
{
    Miter,
    Round,
    Square,
    Bevel
}
