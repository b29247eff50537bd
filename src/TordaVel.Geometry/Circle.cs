/*
 * A plan circle whose bounding box is its center plus and minus the radius.
 */
namespace TordaVel.Geometry;

public sealed record Circle(Point2D Center, double Radius)
{
    public BoundingBox BoundingBox => new(
        new Point2D(Center.X - Radius, Center.Y - Radius),
        new Point2D(Center.X + Radius, Center.Y + Radius));
}
