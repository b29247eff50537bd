/*
 * Turns a chosen device kind, assembly, circuit and dimensions into a finished electrical element.
 * For a device it checks the fit against the host wall or room, derives the placement and box
 * geometry, prices the materials through the assembly, wraps everything in a definition, and then
 * constructs the concrete device type. Wires follow the same path, but each end is first validated
 * against the element it joins, and the route must start and end exactly on those points.
 * CreateDefinition is the only place that fills cost, metadata and compatibility data, so every
 * element made here shares those defaults. The service keeps no state between calls.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

/// <summary>Creates standardized electrical objects from user-selected assemblies and spatial context.</summary>
public sealed class ElectricalPlacementService
{
    public ElectricalDevice PlaceOnWall(Wall hostWall,
        ElectricalElementKind kind, double distanceFromWallStartMeters,
        ElectricalAssembly assembly, ElectricalCircuitData circuit,
        ElectricalPlacementData dimensions, string createdBy,
        ElectricalDisplayColor? color = null)
    {
        ArgumentNullException.ThrowIfNull(hostWall);
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentNullException.ThrowIfNull(circuit);
        ArgumentNullException.ThrowIfNull(dimensions);
        ArgumentException.ThrowIfNullOrWhiteSpace(createdBy);
        // The kind is checked before any geometry work, so unsupported kinds never reach the
        // switches below; their default branches can therefore only mean a breaker panel.
        if (kind is not (ElectricalElementKind.Outlet or
            ElectricalElementKind.LightSwitch or ElectricalElementKind.BreakerPanel))
        {
            throw new ArgumentException(
                "Only outlets, light switches, and breaker panels can be placed on walls.",
                nameof(kind));
        }
        if (!double.IsFinite(distanceFromWallStartMeters))
        {
            throw new ArgumentOutOfRangeException(nameof(distanceFromWallStartMeters));
        }

        // The device is centred at the given distance along the wall, so half its width must fit
        // on each side. For example, a 0.1 m outlet at 0.04 m reaches -0.01 m and is rejected,
        // while the 1e-9 tolerance still admits a device flush with either end.
        var halfWidth = dimensions.WidthMeters / 2.0;
        if (distanceFromWallStartMeters - halfWidth < -1e-9 ||
            distanceFromWallStartMeters + halfWidth > hostWall.Length + 1e-9)
        {
            throw new InvalidOperationException(
                "The electrical device does not fit within the host wall.");
        }
        // The top of the device is its mounting height plus its own height, and it must not pass
        // the wall height by more than 1e-9.
        if (dimensions.MountingHeightMeters + dimensions.HeightMeters >
            hostWall.Height + 1e-9)
        {
            throw new InvalidOperationException(
                "The electrical device exceeds the host wall height.");
        }

        // The centre lies on the wall's centre line, and the direction is normalised so the
        // distance is counted in metres along that line.
        var axis = hostWall.Geometry.CenterLine.Direction.Normalize();
        var center = hostWall.Geometry.CenterLine.Start +
            axis * distanceFromWallStartMeters;
        // Atan2 gives the wall's heading in degrees within (-180, 180], so the device's width runs
        // along the wall. A wall pointing along +Y gives 90, and a negative heading is normalised
        // later by the geometry.
        var rotation = Math.Atan2(axis.Y, axis.X) * 180.0 / Math.PI;
        // Any rotation in the caller's dimensions is dropped here and replaced by the wall
        // heading; the wall id and the distance along the wall are recorded.
        var placement = new ElectricalPlacementData(
            dimensions.WidthMeters,
            dimensions.HeightMeters,
            dimensions.MountingHeightMeters,
            rotation,
            hostWallId: hostWall.Id,
            depthMeters: dimensions.DepthMeters,
            distanceFromHostStartMeters: distanceFromWallStartMeters);
        // The device box starts at the mounting height, which the geometry uses as its base
        // elevation.
        var geometry = new ElectricalDeviceGeometry(
            center,
            placement.WidthMeters,
            placement.DepthMeters,
            placement.MountingHeightMeters,
            placement.HeightMeters,
            placement.RotationDegrees);

        var category = kind switch
        {
            ElectricalElementKind.Outlet => ElementCategory.ElectricalOutlet,
            ElectricalElementKind.LightSwitch => ElementCategory.LightSwitch,
            _ => ElementCategory.BreakerPanel
        };
        var name = kind switch
        {
            ElectricalElementKind.Outlet => "Electrical Outlet",
            ElectricalElementKind.LightSwitch => "Light Switch",
            _ => "Breaker Panel"
        };
        // Devices pass 0.0 and 1 to the material calculation, whereas wires pass their route
        // length and 0. The device also records a lifecycle dependency on the wall and a hosted
        // connection from its Mount port to the wall's Face.
        var definition = CreateDefinition(
            category,
            name,
            geometry,
            assembly,
            assembly.CalculateElectricalMaterialRequirements(0.0, 1),
            createdBy,
            new[]
            {
                new ElementDependency(hostWall.Id, DependencyKind.HostedBy,
                    propagateChanges: true)
            },
            new[]
            {
                new ElementConnection(hostWall.Id, ConnectionKind.HostedBy,
                    "Mount", "Face")
            });

        // A breaker panel is always constructed with the default slot count as its final argument.
        return kind switch
        {
            ElectricalElementKind.Outlet => new ElectricalOutlet(
                definition, circuit, placement, color),
            ElectricalElementKind.LightSwitch => new LightSwitch(
                definition, circuit, placement, color),
            _ => new BreakerPanel(definition, circuit, placement, color, BreakerPanelConnectionLayout.DefaultNodeCount)
        };
    }

    public ElectricalDevice PlaceCeilingFixture(Point2D center,
        ElectricalElementKind kind, ElectricalAssembly assembly,
        ElectricalCircuitData circuit, ElectricalPlacementData dimensions,
        string createdBy, Room? room = null, ElectricalDisplayColor? color = null)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentNullException.ThrowIfNull(circuit);
        ArgumentNullException.ThrowIfNull(dimensions);
        ArgumentException.ThrowIfNullOrWhiteSpace(createdBy);
        if (kind is not (ElectricalElementKind.LightFixture or ElectricalElementKind.CeilingFanFixture))
        {
            throw new ArgumentException(
                "Only lights and ceiling fans are ceiling fixtures.",
                nameof(kind));
        }
        // The room checks run only when a room is given. Without a room the fixture can go
        // anywhere and gets no host room id.
        if (room is not null && !room.Geometry.Footprint.Contains(center, 1e-9))
        {
            throw new InvalidOperationException(
                "The fixture center must be inside the selected room.");
        }
        if (room is not null && dimensions.MountingHeightMeters +
            dimensions.HeightMeters > room.Geometry.HeightMeters + 1e-9)
        {
            throw new InvalidOperationException(
                "The fixture exceeds the selected room height.");
        }

        // Unlike wall placement, this keeps the caller's rotation and sets no wall id or distance.
        var placement = new ElectricalPlacementData(
            dimensions.WidthMeters,
            dimensions.HeightMeters,
            dimensions.MountingHeightMeters,
            dimensions.RotationDegrees,
            roomId: room?.Id,
            depthMeters: dimensions.DepthMeters);
        var geometry = new ElectricalDeviceGeometry(
            center,
            placement.WidthMeters,
            placement.DepthMeters,
            placement.MountingHeightMeters,
            placement.HeightMeters,
            placement.RotationDegrees);
        // Ceiling fixtures get no dependencies or connections, even when a room is supplied.
        var definition = CreateDefinition(
            kind == ElectricalElementKind.LightFixture ?
                ElementCategory.LightFixture : ElementCategory.FanFixture,
            kind == ElectricalElementKind.LightFixture ?
                "Ceiling Light" : "Ceiling Fan",
            geometry,
            assembly,
            assembly.CalculateElectricalMaterialRequirements(0.0, 1),
            createdBy,
            Array.Empty<ElementDependency>(),
            Array.Empty<ElementConnection>());

        return kind == ElectricalElementKind.LightFixture ?
            new LightFixture(definition, circuit, placement, color) :
            new CeilingFanFixture(definition, circuit, placement, color);
    }

    /// <summary>
    /// This overload connects at each device's centre, which always passes the device-extent check
    /// because the distance to the centre is zero.
    /// </summary>
    public ElectricalWire CreateWire(ElectricalDevice first, ElectricalDevice second,
        IEnumerable<Point2D> route, ElectricalAssembly assembly,
        ElectricalCircuitData circuit, string createdBy,
        double elevationMeters = 0.0, ElectricalDisplayColor? color = null) =>
        CreateWire(first, first.Geometry.Center, second, second.Geometry.Center,
            route, assembly, circuit, createdBy, elevationMeters, color);

    /// <summary>
    /// Both ports are set to "Electrical". On a breaker panel that name skips the breaker-node
    /// check and falls through to the device-extent check.
    /// </summary>
    public ElectricalWire CreateWire(ElectricalElement first,
        Point2D firstConnectionPoint, ElectricalElement second,
        Point2D secondConnectionPoint, IEnumerable<Point2D> route,
        ElectricalAssembly assembly, ElectricalCircuitData circuit, string createdBy,
        double elevationMeters = 0.0, ElectricalDisplayColor? color = null) =>
        CreateWire(first, firstConnectionPoint, "Electrical", second,
            secondConnectionPoint, "Electrical", route, assembly, circuit,
            createdBy, elevationMeters, color);

    public ElectricalWire CreateWire(ElectricalElement first,
        Point2D firstConnectionPoint, string firstPort,
        ElectricalElement second, Point2D secondConnectionPoint,
        string secondPort, IEnumerable<Point2D> route, ElectricalAssembly assembly,
        ElectricalCircuitData circuit, string createdBy,
        double elevationMeters = 0.0, ElectricalDisplayColor? color = null)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        // Elements are compared by id, so two instances that share an id count as the same
        // element.
        if (first.Id == second.Id)
        {
            throw new InvalidOperationException("A wire requires two different devices.");
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(firstPort);
        ArgumentException.ThrowIfNullOrWhiteSpace(secondPort);
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentNullException.ThrowIfNull(circuit);
        ArgumentException.ThrowIfNullOrWhiteSpace(createdBy);

        // The wire geometry is built before the connection checks, so any error from the route is
        // raised first.
        var geometry = new ElectricalWireGeometry(route, elevationMeters);
        ValidateConnectionPoint(first, firstConnectionPoint, firstPort);
        ValidateConnectionPoint(second, secondConnectionPoint, secondPort);
        // Both route ends must fall within 1e-9 m of their connection points, with the first point
        // at the first element and the last at the second. A route given in reverse order is
        // therefore rejected.
        if (geometry.Points[0].DistanceTo(firstConnectionPoint) > 1e-9 ||
            geometry.Points[^1].DistanceTo(secondConnectionPoint) > 1e-9)
        {
            throw new InvalidOperationException(
                "Wire route endpoints must terminate at the selected electrical connection points.");
        }

        // The wire records Start and End connections to the two elements, using trimmed port
        // names, and its materials are priced by route length.
        var definition = CreateDefinition(
            ElementCategory.ElectricalWire,
            "Electrical Wire",
            geometry,
            assembly,
            assembly.CalculateElectricalMaterialRequirements(geometry.LengthMeters, 0),
            createdBy,
            Array.Empty<ElementDependency>(),
            new[]
            {
                new ElementConnection(first.Id,
                    ConnectionKind.ElectricallyConnected, "Start", firstPort.Trim()),
                new ElementConnection(second.Id,
                    ConnectionKind.ElectricallyConnected, "End", secondPort.Trim())
            });
        return new ElectricalWire(definition, circuit, color);
    }

    private static void ValidateConnectionPoint(
        ElectricalElement element, Point2D point, string port)
    {
        switch (element)
        {
            // Only ports whose names begin with "Breaker" are matched against the panel's breaker
            // nodes, by case-insensitive name and a position within 1e-9. Any other port on a
            // panel falls through to the device case below.
            case BreakerPanel panel
                when port.StartsWith("Breaker", StringComparison.OrdinalIgnoreCase):
                if (!BreakerPanelConnectionLayout.GetNodes(panel)
                        .Any(node => string.Equals(
                            node.Port, port, StringComparison.OrdinalIgnoreCase) &&
                            node.Location.DistanceTo(point) <= 1e-9))
                {
                    throw new InvalidOperationException(
                        "The breaker-panel connection point is not a valid breaker node.");
                }
                break;
            case ElectricalDevice device:
                // A point passes if it lies within a circle whose radius is half the larger of
                // width and depth, and rotation is ignored. For a 0.2 by 0.1 box the radius is
                // 0.1, so a corner about 0.112 m from the centre is rejected.
                var halfDimension = Math.Max(
                    device.Geometry.WidthMeters, device.Geometry.DepthMeters) / 2.0;
                if (point.DistanceTo(device.Geometry.Center) > halfDimension + 1e-9)
                {
                    throw new InvalidOperationException(
                        "The wire connection point is outside the electrical device.");
                }
                break;
            case ElectricalWire wire:
                // Consecutive route points are paired into segments, and the point must lie on one
                // of them, so a new wire can branch from anywhere along an existing wire, not only
                // from its ends.
                if (!wire.Geometry.Points.Zip(wire.Geometry.Points.Skip(1),
                        (start, end) => new LineSegment(start, end))
                    .Any(segment => segment.Contains(point, 1e-9)))
                {
                    throw new InvalidOperationException(
                        "The wire connection point is not on the existing conductor.");
                }
                break;
            default:
                throw new InvalidOperationException(
                    "Wires can connect only to electrical devices or existing wires.");
        }
    }

    private static BuildingElementDefinition CreateDefinition(
        ElementCategory category, string name, IGeometry geometry,
        ElectricalAssembly assembly,
        IReadOnlyList<MaterialRequirement> requirements, string createdBy,
        IReadOnlyCollection<ElementDependency> dependencies,
        IReadOnlyCollection<ElementConnection> connections)
    {
        // Material and labor cost come from the assembly's pricing of the requirements. The other
        // two amounts are always zero, and the code is always "26-ELECTRICAL".
        var cost = assembly.CalculateCost(requirements);
        // One timestamp serves as both created and modified time, and the creator is also recorded
        // as the last modifier.
        var now = DateTimeOffset.UtcNow;
        return new BuildingElementDefinition
        {
            Id = Guid.NewGuid(),
            Name = name,
            Category = category,
            Geometry = geometry,
            ConstructionAssembly = assembly,
            Cost = new CostData(cost.MaterialCost, cost.LaborCost, 0.0m, 0.0m,
                cost.CurrencyCode, "26-ELECTRICAL"),
            StructuralProperties = new StructuralProperties(false),
            ThermalProperties = new ThermalProperties(0.0),
            FireRating = new FireRating(TimeSpan.Zero, "Unrated"),
            UserMetadata = new UserMetadata(createdBy, now, createdBy, now, 0L,
                new[] { "Electrical" }),
            Dependencies = dependencies,
            Connections = connections,
            BimCompatibility = new BimCompatibilityData(
                "1.0", ifcEntity: "IfcFlowTerminal")
        };
    }
}
