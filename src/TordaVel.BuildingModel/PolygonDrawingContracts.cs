/*
 * Contracts for snapping polygon points and reporting whether a point was added or closed the
 * polygon.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

public interface IPolygonPointSnapper
{
    Point2D Snap(Point2D point);
}

public enum PolygonPointAcceptance
{
    Added,
    Closed
}
