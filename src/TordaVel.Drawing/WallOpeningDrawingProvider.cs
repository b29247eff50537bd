/*
 * Produces plan symbols for wall openings. Every opening yields its footprint polygon. A door adds
 * a leaf line and a twelve-segment swing arc about its hinge jamb. An archway other than a passage
 * adds an eight-segment half circle across its width. Orientation comes from the footprint's first
 * edge.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Drawing;

public sealed class WallOpeningDrawingProvider
{
    public PolygonDrawingPrimitive Create(WallOpening opening, Guid layerId)
    {
        ArgumentNullException.ThrowIfNull(opening);
        if (layerId == Guid.Empty) throw new ArgumentException("A layer identifier is required.", nameof(layerId));

        return new PolygonDrawingPrimitive(Guid.NewGuid(), opening.Id, layerId, opening.Geometry.Footprint);
    }

    public IReadOnlyList<DrawingPrimitive> CreatePlanPrimitives(WallOpening opening, Guid layerId)
    {
        // Every segment carries the opening's id and the caller's layer, so the segments select
        // with the opening.
        LineDrawingPrimitive Line(Point2D start, Point2D end) => new(Guid.NewGuid(), opening.Id, layerId, new LineSegment(start, end));

        PolygonDrawingPrimitive footprint = Create(opening, layerId);
        if (opening is Archway archway) return CreateArchwayPrimitives(archway, layerId, footprint);
        if (opening is not Door door) return [footprint];

        IReadOnlyList<Point2D> vertices = opening.Geometry.Footprint.Vertices;
        // The first footprint edge sets the width axis, so the footprint needs at least two
        // vertices, with the first edge running along the width.
        Vector2D widthDirection = (vertices[1] - vertices[0]).Normalize();
        Vector2D normal = widthDirection.PerpendicularCounterClockwise();
        // The Left swings hinge at the negative-width jamb, and the In swings open towards the
        // counter-clockwise normal.
        bool leftHinged = door.SwingDirection is DoorSwingDirection.LeftIn or DoorSwingDirection.LeftOut;
        bool positive = door.SwingDirection is DoorSwingDirection.LeftIn or DoorSwingDirection.RightIn;
        double width = door.Width;
        Point2D hinge = opening.Geometry.Center + widthDirection * (leftHinged ? -width / 2d : width / 2d);
        Vector2D closed = leftHinged ? widthDirection : -widthDirection;
        Vector2D open = positive ? normal : -normal;

        // Capacity 14 holds the footprint, the leaf and twelve arc segments.
        var primitives = new List<DrawingPrimitive>(14)
        {
            footprint,
            Line(hinge, hinge + open * width)
        };

        double closedAngle = Math.Atan2(closed.Y, closed.X);
        // Wrapping makes the arc take the shorter turn. Example: closed (1, 0) and open (0, 1)
        // give a sweep of π/2, or 7.5° per segment.
        double signedSweep = NormalizeSignedAngle(Math.Atan2(open.Y, open.X) - closedAngle);
        const int segments = 12;
        // The arc starts at the far jamb, where the closed leaf ends, and finishes at the open
        // leaf's tip.
        Point2D previous = hinge + closed * width;
        for (int segment = 1; segment <= segments; segment++)
        {
            Vector2D direction = closed.Rotate(signedSweep * segment / segments);
            Point2D current = hinge + direction * width;
            primitives.Add(Line(previous, current));
            previous = current;
        }

        return primitives;
    }

    private static IReadOnlyList<DrawingPrimitive> CreateArchwayPrimitives(
        Archway archway,
        Guid layerId,
        PolygonDrawingPrimitive footprint)
    {
        if (archway.Kind == ArchwayKind.Square) return [footprint];

        IReadOnlyList<Point2D> vertices = archway.Geometry.Footprint.Vertices;
        Vector2D widthDirection = (vertices[1] - vertices[0]).Normalize();
        Vector2D normal = widthDirection.PerpendicularCounterClockwise();
        // The curve is a half circle spanning the opening, rising towards the counter-clockwise
        // normal.
        double radius = archway.Width / 2d;
        Point2D center = archway.Geometry.Center;
        Point2D left = center - widthDirection * radius;
        const int segments = 8;
        var primitives = new List<DrawingPrimitive>(segments + 2) { footprint };
        Point2D previous = left;
        for (int segment = 1; segment <= segments; segment++)
        {
            double t = segment / (double)segments;
            double width = -radius + archway.Width * t;
            // Max clamps tiny negative values from rounding at the two ends. Example: width 1 and
            // t = 0.25 give offset −0.25 and height about 0.433.
            double height = Math.Sqrt(Math.Max(0d, radius * radius - width * width));
            Point2D current = center + widthDirection * width + normal * height;
            primitives.Add(new LineDrawingPrimitive(
                Guid.NewGuid(),
                archway.Id,
                layerId,
                new LineSegment(previous, current)));
            previous = current;
        }
        return primitives;
    }

    /// <summary>
    /// Wraps an angle into [−π, π] by whole turns. Example: 3π/2 becomes −π/2.
    /// </summary>
    private static double NormalizeSignedAngle(double angle)
    {
        while (angle > Math.PI) angle -= Math.PI * 2d;
        while (angle < -Math.PI) angle += Math.PI * 2d;
        return angle;
    }
}
