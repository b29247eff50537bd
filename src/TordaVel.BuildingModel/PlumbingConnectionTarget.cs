/*
 * Identifies an element, its port and the exact point where a pipe end attaches to it.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

public sealed record PlumbingConnectionTarget(
    Guid ElementId,
    string Port,
    Point2D ConnectionPoint);
