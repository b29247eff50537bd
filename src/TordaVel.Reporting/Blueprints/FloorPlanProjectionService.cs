/*
 * Projects the building elements of one plan viewport into a flat list of FloorPlanLine segments,
 * each tagged with a line role, the source element id and a layer name. Project keeps the elements
 * on the viewport level, sorts them by id and drops those on hidden layers. It then turns each
 * footprint into one line per polygon edge and each wire or pipe path into one line per
 * consecutive point pair, and gives doors an open leaf and a twelve-segment swing arc. Layer names
 * and roles come from fixed switch tables, and an unmapped plumbing system or device kind throws
 * and aborts the whole projection.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Reporting.Blueprints;

/// <summary>Creates two-dimensional neutral plan geometry from resolved element definitions.</summary>
public sealed class FloorPlanProjectionService : IFloorPlanProjectionService
{
    /// <summary>Projects the visible build state for one plan viewport.</summary>
    public FloorPlanProjection Project(IEnumerable<BuildingElement> elements, DrawingViewport viewport)
    {
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentNullException.ThrowIfNull(viewport);

        // Only floor, foundation and roof plan kinds are accepted; any other view kind is
        // rejected before any element is read.
        if (viewport.ViewKind is not (
            BlueprintViewKind.FloorPlan or
            BlueprintViewKind.FoundationPlan or
            BlueprintViewKind.RoofPlan))
        {
            throw new ArgumentException("The viewport is not a plan view.", nameof(viewport));
        }

        var lines = new List<FloorPlanLine>();
        // Sorting by id gives the same line order whatever order the caller passes elements in.
        foreach (var element in elements
            .Where(element => IsOnViewportLevel(element, viewport.LevelId))
            .OrderBy(element => element.Id))
        {
            var layer = GetLayer(element);
            // A layer missing from the viewport's visibility map counts as visible, so only an
            // explicit false entry hides an element.
            if (!IsVisible(viewport, layer)) continue;

            // The first matching case wins, so case order matters wherever these types overlap; an
            // element that matches no case passes both filters yet adds no lines.
            switch (element)
            {
                case Wall wall:
                    AddPolygon(lines, wall.Geometry.Footprint, BlueprintLineRole.CutObject, wall.Id, layer);
                    break;
                case Door door:
                    AddPolygon(lines, door.Geometry.Footprint, BlueprintLineRole.VisibleObject, door.Id, layer);
                    AddDoorSwing(lines, door, layer);
                    break;
                case WallOpening opening:
                    AddPolygon(lines, opening.Geometry.Footprint, BlueprintLineRole.VisibleObject, opening.Id, layer);
                    break;
                case PlanarBuildingElement planar:
                    AddPolygon(lines, planar.Geometry.Footprint, BlueprintLineRole.VisibleObject, planar.Id, layer);
                    break;
                case ElectricalWire wire:
                    // A path of n points gives n − 1 segments, and with fewer than two points the
                    // loop adds nothing.
                    for (var index = 1; index < wire.Geometry.Points.Count; index++)
                    {
                        lines.Add(new FloorPlanLine(wire.Geometry.Points[index - 1], wire.Geometry.Points[index], BlueprintLineRole.ElectricalWire, wire.Id, layer));
                    }
                    break;
                case ElectricalDevice device:
                    AddPolygon(lines, device.Geometry.Footprint, ElectricalRole(device), device.Id, layer);
                    break;
                case PlumbingPipe pipe:
                    for (var index = 1; index < pipe.Geometry.Points.Count; index++)
                    {
                        lines.Add(new FloorPlanLine(pipe.Geometry.Points[index - 1], pipe.Geometry.Points[index], PlumbingRole(pipe.System.SystemKind), pipe.Id, layer));
                    }
                    break;
                case PlumbingFixture fixture:
                    AddPolygon(lines, fixture.Geometry.Footprint, BlueprintLineRole.PlumbingFixture, fixture.Id, layer);
                    break;
            }
        }

        return new FloorPlanProjection(lines.AsReadOnly());
    }

    /// <summary>
    /// A null viewport level shows every element, and an element without a level appears on every
    /// plan; a vertical connector also appears on the plans of its source and target levels.
    /// </summary>
    private static bool IsOnViewportLevel(BuildingElement element, Guid? levelId) =>
        levelId is null ||
        element.LevelId is null ||
        element.LevelId == levelId ||
        element is VerticalConnectorElement connector && (connector.SourceLevelId == levelId || connector.TargetLevelId == levelId);

    private static void AddDoorSwing(List<FloorPlanLine> lines, Door door, string layer)
    {
        // The first footprint edge, from vertex 0 to vertex 1, fixes the door axis, so the
        // footprint needs at least two vertices.
        var vertices = door.Geometry.Footprint.Vertices;
        var along = (vertices[1] - vertices[0]).Normalize();
        var across = along.PerpendicularCounterClockwise();
        var swingsInward = door.SwingDirection is DoorSwingDirection.LeftIn or DoorSwingDirection.RightIn;
        var hingeStart = door.SwingDirection is DoorSwingDirection.LeftIn or DoorSwingDirection.LeftOut;
        var radius = door.Width;
        // The hinge sits half the door width from the centre along the axis, and the closed leaf
        // reaches back across the opening; for example, width 0.9, centre (0, 0), axis (1, 0) and
        // a hinge-start swing put the hinge at (-0.45, 0) and the closed leaf end at (0.45, 0).
        var hinge = door.Geometry.Center + along * (hingeStart ? -radius / 2d : radius / 2d);
        var closedDirection = hingeStart ? along : -along;
        var swingDirection = swingsInward ? across : -across;
        lines.Add(new FloorPlanLine(hinge, hinge + swingDirection * radius, BlueprintLineRole.VisibleObject, door.Id, layer));

        const int segments = 12;
        var startAngle = Math.Atan2(closedDirection.Y, closedDirection.X);
        var endAngle = Math.Atan2(swingDirection.Y, swingDirection.X);
        // Wrapping the difference into the range −π to π makes the arc take the shorter way from
        // the closed leaf to the open leaf, whichever quadrants the two atan2 angles fall in.
        var sweep = NormalizeAngle(endAngle - startAngle);
        var first = hinge + closedDirection * radius;
        for (var segment = 1; segment <= segments; segment++)
        {
            // Each of the 12 steps turns a further sweep / 12, for example π/24 per step for a
            // quarter-turn sweep, and each chord starts where the previous one ended.
            var angle = sweep * segment / segments;
            var second = hinge + closedDirection.Rotate(angle) * radius;
            lines.Add(new FloorPlanLine(first, second, BlueprintLineRole.VisibleObject, door.Id, layer));
            first = second;
        }
    }

    private static void AddPolygon(ICollection<FloorPlanLine> lines, Polygon polygon, BlueprintLineRole role, Guid elementId, string layer)
    {
        foreach (var edge in polygon.Edges)
            lines.Add(new FloorPlanLine(edge.Start, edge.End, role, elementId, layer));
    }

    private static bool IsVisible(DrawingViewport viewport, string layer) =>
        !viewport.LayerVisibility.TryGetValue(layer, out var visible) || visible;

    /// <summary>
    /// Listed element types get fixed layer names, pipes get one layer per plumbing system, and any
    /// other type falls back to its category code.
    /// </summary>
    private static string GetLayer(BuildingElement element) => element switch
    {
        Wall => "Walls",
        Door => "Doors",
        Window => "Windows",
        FloorElement => "Floors",
        RoofElement => "Roofs",
        FoundationElement => "Foundations",
        VerticalConnectorElement => "Vertical Connectors",
        ElectricalElement => "Electrical",
        PlumbingPipe pipe => PlumbingLayer(pipe.System.SystemKind),
        PlumbingFixture => "Plumbing Fixtures",
        _ => element.Category.Code
    };

    private static string PlumbingLayer(PlumbingSystemKind system) => system switch
    {
        PlumbingSystemKind.ColdWater => "Plumbing - Cold Water",
        PlumbingSystemKind.HotWater => "Plumbing - Hot Water",
        PlumbingSystemKind.DrainWaste => "Plumbing - Drain Waste",
        PlumbingSystemKind.Vent => "Plumbing - Vent",
        _ => throw new ArgumentOutOfRangeException(nameof(system))
    };

    private static BlueprintLineRole PlumbingRole(PlumbingSystemKind system) => system switch
    {
        PlumbingSystemKind.ColdWater => BlueprintLineRole.PlumbingColdWater,
        PlumbingSystemKind.HotWater => BlueprintLineRole.PlumbingHotWater,
        PlumbingSystemKind.DrainWaste => BlueprintLineRole.PlumbingDrainWaste,
        PlumbingSystemKind.Vent => BlueprintLineRole.PlumbingVent,
        _ => throw new ArgumentOutOfRangeException(nameof(system))
    };

    private static BlueprintLineRole ElectricalRole(ElectricalDevice device) => device.Kind switch
    {
        ElectricalElementKind.Outlet => BlueprintLineRole.ElectricalOutlet,
        ElectricalElementKind.LightSwitch => BlueprintLineRole.ElectricalLightSwitch,
        ElectricalElementKind.LightFixture => BlueprintLineRole.ElectricalLightFixture,
        ElectricalElementKind.CeilingFanFixture => BlueprintLineRole.ElectricalFanFixture,
        ElectricalElementKind.BreakerPanel => BlueprintLineRole.ElectricalPanel,
        _ => throw new ArgumentOutOfRangeException(nameof(device))
    };

    private static double NormalizeAngle(double angle)
    {
        while (angle > Math.PI) angle -= 2d * Math.PI;
        while (angle < -Math.PI) angle += 2d * Math.PI;
        return angle;
    }
}
