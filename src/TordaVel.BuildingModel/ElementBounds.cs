/*
 * Projects an element's 3D bounds onto the plan by dropping Z, keeping only the minimum and
 * maximum X and Y.
 */
using System;
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

public static class ElementBounds
{
    public static BoundingBox PlanBounds(BuildingElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        var bounds = element.Geometry.Bounds;
        return new BoundingBox(
            new Point2D(bounds.Minimum.X, bounds.Minimum.Y),
            new Point2D(bounds.Maximum.X, bounds.Maximum.Y));
    }
}
