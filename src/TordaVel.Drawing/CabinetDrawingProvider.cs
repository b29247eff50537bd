/*
 * Turns a cabinet element into plan-view drawing primitives on one layer: a filled footprint, an
 * outlined footprint, detail lines for the countertop, the y = 0 edge, drawers and doors, and a
 * centred type label. The detail lines are laid out in cabinet-local coordinates, with x across
 * the width and y into the depth, and Transform rotates and moves each point into place. Every
 * primitive gets a fresh id and carries the cabinet's id.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Drawing;

public sealed class CabinetDrawingProvider
{
    private static readonly DrawingColor Fill = new(150, 105, 65, 135);
    private static readonly DrawingColor Outline = new(214, 164, 98, 230);

    public IReadOnlyList<DrawingPrimitive> Create(CabinetElement cabinet, Guid layerId)
    {
        ArgumentNullException.ThrowIfNull(cabinet);
        if (layerId == Guid.Empty)
        {
            throw new ArgumentException("A cabinet layer is required.", nameof(layerId));
        }

        var primitives = new List<DrawingPrimitive>
        {
            new PolygonDrawingPrimitive(
                Guid.NewGuid(),
                cabinet.Id,
                layerId,
                cabinet.Geometry.Footprint,
                true,
                Fill,
                1.0),
            new PolygonDrawingPrimitive(
                Guid.NewGuid(),
                cabinet.Id,
                layerId,
                cabinet.Geometry.Footprint,
                false,
                Outline,
                1.6)
        };
        primitives.AddRange(CreatePlanViewDetails(cabinet, layerId));
        // The label sits at the centre of the footprint's bounding box and passes the cabinet's
        // WidthMeters, raised to at least 0.6.
        primitives.Add(new TextDrawingPrimitive(
            Guid.NewGuid(),
            cabinet.Id,
            layerId,
            cabinet.Geometry.Footprint.BoundingBox.Center,
            CabinetLabel(cabinet),
            Math.Max(0.6, cabinet.WidthMeters),
            0.18,
            Outline));
        return primitives;
    }

    private static IEnumerable<DrawingPrimitive> CreatePlanViewDetails(CabinetElement cabinet, Guid layerId)
    {
        var parameters = cabinet.Parameters;
        var depth = parameters.DepthMeters;
        var width = parameters.WidthMeters;
        var overhang = parameters.CountertopOverhangMeters;
        // Example for depth 0.6: the band is min(0.168, 0.18) = 0.168; with no toe kick set,
        // toeKickDepth is min(0.072, 0.075) = 0.072, while a set toe kick is capped at 35% of
        // depth.
        var planBandDepth = Math.Min(depth * 0.28, 0.18);
        var toeKickDepth = parameters.ToeKickDepthMeters > 1e-9
            ? Math.Min(parameters.ToeKickDepthMeters, depth * 0.35)
            : Math.Min(depth * 0.12, 0.075);

        // Only the listed base-style types draw the closed width-by-depth rectangle, and only when
        // the overhang is positive; the rectangle uses the cabinet's width and depth, not the
        // overhang amount.
        if (overhang > 1e-9 && HasVisibleCountertopOverhang(parameters.Type))
        {
            yield return Polyline(cabinet, layerId, [new Point2D(0, 0), new Point2D(width, 0), new Point2D(width, depth), new Point2D(0, depth), new Point2D(0, 0)], 1);
        }
        // The y = 0 edge is always drawn, slightly heavier than the other detail lines.
        yield return Line(cabinet, layerId, new Point2D(0, 0), new Point2D(width, 0), 1.1);

        // Drawer cabinets get a line at the toe-kick depth, one at the drawer-zone depth, and
        // DrawerCount minus one evenly spaced dividers inside the zone.
        if (parameters.DrawerCount > 0)
        {
            // The zone grows 0.075 per drawer, is at least the band depth and at most 42% of
            // depth; for depth 0.6 and 3 drawers it is min(0.252, max(0.168, 0.225)) = 0.225,
            // giving dividers at 0.075 and 0.15.
            var drawerZoneDepth = Math.Min(depth * 0.42, Math.Max(planBandDepth, parameters.DrawerCount * 0.075));
            yield return Line(cabinet, layerId, new Point2D(0, toeKickDepth), new Point2D(width, toeKickDepth), 0.75);
            yield return Line(cabinet, layerId, new Point2D(0, drawerZoneDepth), new Point2D(width, drawerZoneDepth), 0.75);
            for (var index = 1; index < parameters.DrawerCount; index++)
            {
                var y = drawerZoneDepth * index / parameters.DrawerCount;
                yield return Line(cabinet, layerId, new Point2D(0, y), new Point2D(width, y), 0.75);
            }
        }

        // Door splits are drawn only when there are no drawers and more than one door; for width
        // 0.9 and 3 doors the ticks sit at x = 0.3 and 0.6 and run only the band depth.
        if (parameters.DoorCount > 1 && parameters.DrawerCount == 0)
        {
            for (var index = 1; index < parameters.DoorCount; index++)
            {
                var x = width * index / parameters.DoorCount;
                yield return Line(cabinet, layerId, new Point2D(x, 0), new Point2D(x, planBandDepth), 0.75);
            }
        }
    }

    private static DrawingPrimitive Line(
        CabinetElement cabinet,
        Guid layerId,
        Point2D start,
        Point2D end,
        double strokeWidth = 0.8)
    {
        return new LineDrawingPrimitive(
            Guid.NewGuid(),
            cabinet.Id,
            layerId,
            new LineSegment(Transform(cabinet, start), Transform(cabinet, end)),
            Outline,
            strokeWidth);
    }

    private static DrawingPrimitive Polyline(
        CabinetElement cabinet,
        Guid layerId,
        IReadOnlyList<Point2D> points,
        double strokeWidth)
    {
        var polygon = new Polygon(points.Select(point => Transform(cabinet, point)).ToArray());
        return new PolygonDrawingPrimitive(
            Guid.NewGuid(),
            cabinet.Id,
            layerId,
            polygon,
            false,
            Outline,
            strokeWidth);
    }

    private static Point2D Transform(CabinetElement cabinet, Point2D local)
    {
        // Rotates the local point by the cabinet's RotationRadians, then shifts it by the
        // insertion point taken as a vector from the origin.
        return local.Rotate(cabinet.Geometry.RotationRadians) + (cabinet.Geometry.InsertionPoint - default(Point2D));
    }

    private static string CabinetLabel(CabinetElement cabinet)
    {
        // Any type not matched here falls back to the generic "Cabinet" label.
        return cabinet.Parameters.Type switch
        {
            CabinetType.Base => "Base",
            CabinetType.Wall => "Wall Cab",
            CabinetType.Tall => "Tall",
            CabinetType.SinkBase => "Sink",
            CabinetType.DrawerBase => "Drawer",
            CabinetType.Corner => "Corner",
            CabinetType.Pantry => "Pantry",
            CabinetType.Vanity => "Vanity",
            CabinetType.Island => "Island",
            _ => "Cabinet"
        };
    }

    private static bool HasVisibleCountertopOverhang(CabinetType type)
    {
        // Wall, Tall and Pantry cabinets, and any other unlisted type, draw no overhang rectangle.
        return type is
            CabinetType.Base or
            CabinetType.SinkBase or
            CabinetType.DrawerBase or
            CabinetType.Corner or
            CabinetType.Vanity or
            CabinetType.Island;
    }

}
