/*
 * Creates duct, register, equipment, thermostat and zone elements from caller inputs and prices
 * each one through its assembly. The two geometry classes work out their footprint and bounds
 * once, in the constructor, and Translate or Resize return new instances. In HvacPlacementService
 * each Place or Create method validates its arguments, gets material requirements from the
 * assembly and passes them to CreateDefinition, then wraps the definition in a typed element. Only
 * AddConnectedDuct changes the document: it checks both duct ends before touching anything, then
 * adds and connects the duct inside one update and deletes it again if a connection throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

/// <summary>
/// A box-shaped device whose plan footprint is a rectangle turned about its center, with fixed base
/// elevation and height; every value is set once and never changes.
/// </summary>
public sealed class HvacDeviceGeometry : IGeometry, IEquatable<HvacDeviceGeometry>
{
    public HvacDeviceGeometry(Point2D center, double widthMeters, double depthMeters, double baseElevationMeters, double heightMeters, double rotationDegrees = 0)
    {
        // Width, depth and height must be finite and above zero; base elevation and rotation only
        // need to be finite, so a negative elevation or angle is accepted.
        ValidatePositive(widthMeters, nameof(widthMeters));
        ValidatePositive(depthMeters, nameof(depthMeters));
        ValidatePositive(heightMeters, nameof(heightMeters));
        if (!double.IsFinite(baseElevationMeters))
            throw new ArgumentOutOfRangeException(nameof(baseElevationMeters));
        if (!double.IsFinite(rotationDegrees))
            throw new ArgumentOutOfRangeException(nameof(rotationDegrees));

        // CreateFootprint reads Center, the sizes and RotationDegrees, so these assignments must
        // run before the Footprint line.
        Center = center;
        WidthMeters = widthMeters;
        DepthMeters = depthMeters;
        BaseElevationMeters = baseElevationMeters;
        HeightMeters = heightMeters;
        RotationDegrees = NormalizeDegrees(rotationDegrees);
        Footprint = CreateFootprint();
        // Bounds come from the footprint's axis-aligned box, so a rotated device gets a box wider
        // than its sides: a 2 by 1 device turned 90 degrees spans 1 in X and 2 in Y, from base
        // elevation up to base plus height.
        Bounds = new Bounds3D(
            new Point3D(Footprint.BoundingBox.Minimum.X, Footprint.BoundingBox.Minimum.Y, baseElevationMeters),
            new Point3D(Footprint.BoundingBox.Maximum.X, Footprint.BoundingBox.Maximum.Y, baseElevationMeters + heightMeters));
    }

    public Point2D Center { get; }
    public double WidthMeters { get; }
    public double DepthMeters { get; }
    public double BaseElevationMeters { get; }
    public double HeightMeters { get; }
    public double RotationDegrees { get; }
    public Polygon Footprint { get; }
    public Bounds3D Bounds { get; }

    /// <summary>
    /// Moves only the center; size, elevation and rotation are carried over, and the constructor
    /// checks them again.
    /// </summary>
    public HvacDeviceGeometry Translate(Vector2D displacement)
        => new(Center + displacement, WidthMeters, DepthMeters, BaseElevationMeters, HeightMeters, RotationDegrees);

    /// <summary>
    /// Keeps center, elevation and rotation; the new sizes go through the same positive-size
    /// checks.
    /// </summary>
    public HvacDeviceGeometry Resize(double widthMeters, double depthMeters, double heightMeters)
        => new(Center, widthMeters, depthMeters, BaseElevationMeters, heightMeters, RotationDegrees);

    private Polygon CreateFootprint()
    {
        var halfWidth = WidthMeters / 2;
        var halfDepth = DepthMeters / 2;
        // Corners run from minimum X and Y round to minimum X, maximum Y; for center (5,5), width
        // 2, depth 1 they are (4,4.5), (6,4.5), (6,5.5), (4,5.5).
        var unrotated = new Polygon([
            new Point2D(Center.X - halfWidth, Center.Y - halfDepth),
            new Point2D(Center.X + halfWidth, Center.Y - halfDepth),
            new Point2D(Center.X + halfWidth, Center.Y + halfDepth),
            new Point2D(Center.X - halfWidth, Center.Y + halfDepth)]);
        // The stored angle is already normalized, so 360 is treated the same as 0 and skips the
        // rotation; any other angle is turned into radians and applied about the center.
        return RotationDegrees == 0
            ? unrotated
            : unrotated.Rotate(RotationDegrees * Math.PI / 180d, Center);
    }

    /// <summary>
    /// Compares the stored inputs rather than the footprint; because rotation is normalized,
    /// geometries built with 370 and 10 degrees compare equal.
    /// </summary>
    public bool Equals(HvacDeviceGeometry? other)
        => other is not null && Center == other.Center && WidthMeters.Equals(other.WidthMeters)
           && DepthMeters.Equals(other.DepthMeters) && BaseElevationMeters.Equals(other.BaseElevationMeters)
           && HeightMeters.Equals(other.HeightMeters) && RotationDegrees.Equals(other.RotationDegrees);

    public override bool Equals(object? obj) => Equals(obj as HvacDeviceGeometry);

    public override int GetHashCode()
        => HashCode.Combine(Center, WidthMeters, DepthMeters, BaseElevationMeters, HeightMeters, RotationDegrees);

    /// <summary>
    /// C# % keeps the sign of the dividend, so -90 % 360 gives -90, which becomes 270; 725 gives 5.
    /// </summary>
    private static double NormalizeDegrees(double value)
    {
        var result = value % 360;
        return result < 0 ? result + 360 : result;
    }

    private static void ValidatePositive(double value, string parameterName)
    {
        // Rejects NaN, infinities, zero and negative values.
        if (!double.IsFinite(value) || value <= 0)
            throw new ArgumentOutOfRangeException(parameterName);
    }
}

/// <summary>
/// A prism over a caller-supplied polygon; only null is checked, so the polygon's shape is used
/// exactly as given.
/// </summary>
public sealed class HvacZoneGeometry : IGeometry, IEquatable<HvacZoneGeometry>
{
    public HvacZoneGeometry(Polygon footprint, double baseElevationMeters, double heightMeters)
    {
        ArgumentNullException.ThrowIfNull(footprint);
        if (!double.IsFinite(baseElevationMeters))
            throw new ArgumentOutOfRangeException(nameof(baseElevationMeters));
        // Height must be finite and above zero, while base elevation only needs to be finite.
        if (!double.IsFinite(heightMeters) || heightMeters <= 0)
            throw new ArgumentOutOfRangeException(nameof(heightMeters));

        Footprint = footprint;
        BaseElevationMeters = baseElevationMeters;
        HeightMeters = heightMeters;
        Bounds = new Bounds3D(
            new Point3D(footprint.BoundingBox.Minimum.X, footprint.BoundingBox.Minimum.Y, baseElevationMeters),
            new Point3D(footprint.BoundingBox.Maximum.X, footprint.BoundingBox.Maximum.Y, baseElevationMeters + heightMeters));
    }

    public Polygon Footprint { get; }
    public double BaseElevationMeters { get; }
    public double HeightMeters { get; }
    public Bounds3D Bounds { get; }
    /// <summary>
    /// Area is the polygon's own area, and volume is that area times height: 20 m² at 2.5 m gives
    /// 50 m³.
    /// </summary>
    public double AreaSquareMeters => Footprint.Area;
    public double VolumeCubicMeters => AreaSquareMeters * HeightMeters;

    /// <summary>
    /// Moves the polygon in plan and leaves base elevation and height unchanged.
    /// </summary>
    public HvacZoneGeometry Translate(Vector2D displacement)
        => new(Footprint.Translate(displacement), BaseElevationMeters, HeightMeters);

    /// <summary>
    /// Footprint equality is whatever Polygon.Equals decides.
    /// </summary>
    public bool Equals(HvacZoneGeometry? other)
        => other is not null && Footprint.Equals(other.Footprint)
           && BaseElevationMeters.Equals(other.BaseElevationMeters) && HeightMeters.Equals(other.HeightMeters);

    public override bool Equals(object? obj) => Equals(obj as HvacZoneGeometry);

    public override int GetHashCode()
        => HashCode.Combine(Footprint, BaseElevationMeters, HeightMeters);
}

/// <summary>
/// Names the element a duct end attaches to, the port name passed to the document connection, and
/// the plan point where that duct end must lie.
/// </summary>
public sealed record HvacConnectionTarget(Guid ElementId, string Port, Point2D ConnectionPoint);

/// <summary>
/// Keeps no state of its own; the only document it touches is the one passed to AddConnectedDuct.
/// </summary>
public sealed class HvacPlacementService
{
    /// <summary>
    /// Single distance tolerance shared by the endpoint match, the segment test, the footprint test
    /// and the edge-distance test.
    /// </summary>
    private const double Tolerance = 1e-9;

    /// <summary>
    /// Builds and prices a duct but does not add it to any document.
    /// </summary>
    public DuctRun CreateDuct(
        string name,
        IEnumerable<Point2D> route,
        double startElevationMeters,
        double endElevationMeters,
        HvacDuctShape shape,
        double widthMeters,
        double heightMeters,
        double diameterMeters,
        HvacDuctData duct,
        HvacAssembly assembly,
        string createdBy,
        HvacSystemReference? system = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(duct);
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentException.ThrowIfNullOrWhiteSpace(createdBy);

        var geometry = new HvacDuctGeometry(route, startElevationMeters, endElevationMeters,
            shape, widthMeters, heightMeters, diameterMeters);
        // The second count is the number of interior route points: a 4-point route gives 2, and
        // Math.Max keeps a 2-point route at 0; every other count is zero.
        var requirements = assembly.CalculateHvacMaterialRequirements(
            geometry.LengthMeters, Math.Max(0, geometry.Points.Count - 2), 0, 0, 0, 0);
        var definition = CreateDefinition(ElementCategory.HvacDuct, name, geometry, assembly,
            requirements, createdBy, "IfcDuctSegment");
        return new DuctRun(definition, duct, system);
    }

    /// <summary>
    /// Checks all targets before the document is changed, so an invalid target throws with no
    /// update begun and nothing added.
    /// </summary>
    public DuctRun AddConnectedDuct(
        BuildingModelDocument document,
        string name,
        IEnumerable<Point2D> route,
        double startElevationMeters,
        double endElevationMeters,
        HvacDuctShape shape,
        double widthMeters,
        double heightMeters,
        double diameterMeters,
        HvacDuctData duct,
        HvacAssembly assembly,
        string createdBy,
        HvacSystemReference? system = null,
        HvacConnectionTarget? startTarget = null,
        HvacConnectionTarget? endTarget = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        var run = CreateDuct(name, route, startElevationMeters, endElevationMeters,
            shape, widthMeters, heightMeters, diameterMeters, duct, assembly, createdBy, system);
        ValidateTarget(document, run, HvacDuctEndpoint.Start, startTarget);
        ValidateTarget(document, run, HvacDuctEndpoint.End, endTarget);
        // Both ends on the same element is rejected here, because each model connection must be
        // unique.
        if (startTarget is not null && endTarget is not null && startTarget.ElementId == endTarget.ElementId)
            throw new InvalidOperationException("Both ends of a duct cannot connect to the same element because model connections are unique.");

        // The update scope stays open until the method returns, so the add, both connects and any
        // rollback delete all fall inside it.
        using var update = document.BeginUpdate();
        document.Add(run);
        try
        {
            // Start is connected before End, so if End throws the Start connection already exists
            // when the run is deleted and the exception is rethrown.
            Connect(document, run, HvacDuctEndpoint.Start, startTarget, createdBy);
            Connect(document, run, HvacDuctEndpoint.End, endTarget, createdBy);
            return run;
        }
        catch
        {
            document.Delete(run.Id, createdBy);
            throw;
        }
    }

    /// <summary>
    /// Counts one register in the third requirement slot; any register kind other than Supply
    /// becomes a ReturnRegister.
    /// </summary>
    public HvacDevice PlaceRegister(
        string name,
        HvacDeviceGeometry geometry,
        HvacRegisterData register,
        HvacAssembly assembly,
        string createdBy,
        HvacSystemReference? system = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(register);
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentException.ThrowIfNullOrWhiteSpace(createdBy);
        var definition = CreateDefinition(ElementCategory.HvacRegister, name, geometry, assembly,
            assembly.CalculateHvacMaterialRequirements(0, 0, 1, 0, 0, 0), createdBy, "IfcAirTerminal");
        return register.RegisterKind != HvacRegisterKind.Supply
            ? new ReturnRegister(definition, register, system)
            : new SupplyRegister(definition, register, system);
    }

    /// <summary>
    /// Counts one unit in the fourth requirement slot; any equipment kind other than AirHandler
    /// becomes a Condenser.
    /// </summary>
    public HvacDevice PlaceEquipment(
        string name,
        HvacDeviceGeometry geometry,
        HvacEquipmentData equipment,
        HvacAssembly assembly,
        string createdBy,
        HvacSystemReference? system = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(equipment);
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentException.ThrowIfNullOrWhiteSpace(createdBy);
        var definition = CreateDefinition(ElementCategory.HvacEquipment, name, geometry, assembly,
            assembly.CalculateHvacMaterialRequirements(0, 0, 0, 1, 0, 0), createdBy, "IfcUnitaryEquipment");
        return equipment.EquipmentKind != HvacEquipmentKind.AirHandler
            ? new Condenser(definition, equipment, system)
            : new AirHandler(definition, equipment, system);
    }

    /// <summary>
    /// Counts one thermostat in the fifth requirement slot.
    /// </summary>
    public Thermostat PlaceThermostat(
        string name,
        HvacDeviceGeometry geometry,
        HvacThermostatData thermostat,
        HvacAssembly assembly,
        string createdBy,
        HvacSystemReference? system = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(thermostat);
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentException.ThrowIfNullOrWhiteSpace(createdBy);
        var definition = CreateDefinition(ElementCategory.HvacThermostat, name, geometry, assembly,
            assembly.CalculateHvacMaterialRequirements(0, 0, 0, 0, 1, 0), createdBy, "IfcController");
        return new Thermostat(definition, thermostat, system);
    }

    /// <summary>
    /// Passes an empty requirement list, so the zone's cost is whatever the assembly reports for no
    /// materials.
    /// </summary>
    public HvacZone CreateZone(
        string name,
        HvacZoneGeometry geometry,
        HvacZoneData zone,
        HvacAssembly assembly,
        string createdBy,
        HvacSystemReference? system = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentException.ThrowIfNullOrWhiteSpace(createdBy);
        var definition = CreateDefinition(ElementCategory.HvacZone, name, geometry, assembly,
            [], createdBy, "IfcZone");
        return new HvacZone(definition, zone, system);
    }

    /// <summary>
    /// A null target does nothing; the duct side's port name is the endpoint's enum name, either
    /// Start or End.
    /// </summary>
    private static void Connect(BuildingModelDocument document, DuctRun duct,
        HvacDuctEndpoint endpoint, HvacConnectionTarget? target, string modifiedBy)
    {
        if (target is null)
            return;
        document.Connect(duct.Id, endpoint.ToString(), target.ElementId, target.Port,
            ConnectionKind.HvacConnected, modifiedBy);
    }

    /// <summary>
    /// Checks run in this order: not itself, the target exists and is an HVAC element, the duct end
    /// coincides with the connection point, then a test for each element type.
    /// </summary>
    private static void ValidateTarget(BuildingModelDocument document, DuctRun duct,
        HvacDuctEndpoint endpoint, HvacConnectionTarget? target)
    {
        if (target is null)
            return;
        if (target.ElementId == duct.Id)
            throw new InvalidOperationException("A duct cannot connect to itself.");
        // The type pattern also fails when Get returns null, so a missing element gets the same
        // message as a non-HVAC one.
        if (document.Get(target.ElementId) is not HvacElement element)
            throw new InvalidOperationException("HVAC ducts can connect only to HVAC elements.");
        // Start is the first route point and End is the last.
        var endpointPoint = endpoint == HvacDuctEndpoint.Start
            ? duct.Geometry.Points[0]
            : duct.Geometry.Points[^1];
        // The duct end must meet the chosen point within Tolerance; being near the target element
        // is not enough.
        if (endpointPoint.DistanceTo(target.ConnectionPoint) > Tolerance)
            throw new InvalidOperationException(
                $"The duct {endpoint.ToString().ToLowerInvariant()} must terminate at its selected connection point.");

        switch (element)
        {
            // A duct target needs the same air path, and the point may lie anywhere on its route,
            // not only at its ends.
            case DuctRun otherDuct:
                if (otherDuct.Duct.AirPath != duct.Duct.AirPath)
                    throw new InvalidOperationException("Connected ducts must carry the same HVAC air path.");
                // Zip pairs each point with the next, so points A, B, C give segments AB and BC.
                var touchesDuctSegment = otherDuct.Geometry.Points
                    .Zip(otherDuct.Geometry.Points.Skip(1), (start, end) => new LineSegment(start, end))
                    .Any(segment => segment.Contains(target.ConnectionPoint, Tolerance));
                if (!touchesDuctSegment)
                    throw new InvalidOperationException("The branch connection point is not on the existing duct.");
                break;
            case HvacDevice device:
                // A point is accepted if it lies inside the footprint or on its outline; negating
                // All(distance > Tolerance) is the same as some edge lying within Tolerance.
                var insideDevice = device.Geometry.Footprint.Contains(target.ConnectionPoint, Tolerance);
                var onDeviceBoundary = !device.Geometry.Footprint.Edges
                    .All(edge => edge.DistanceTo(target.ConnectionPoint) > Tolerance);
                if (!insideDevice && !onDeviceBoundary)
                    throw new InvalidOperationException("The connection point is outside the HVAC device.");
                break;
            case HvacZone zone:
                // Same inside-or-on-edge test as for devices, using the zone polygon.
                var insideZone = zone.Geometry.Footprint.Contains(target.ConnectionPoint, Tolerance);
                var onZoneBoundary = !zone.Geometry.Footprint.Edges
                    .All(edge => edge.DistanceTo(target.ConnectionPoint) > Tolerance);
                if (!insideZone && !onZoneBoundary)
                    throw new InvalidOperationException("The connection point is outside the HVAC zone.");
                break;
            default:
                // Any other HvacElement subtype is rejected.
                throw new InvalidOperationException("Unsupported HVAC connection target.");
        }
    }

    /// <summary>
    /// Every element gets a new Guid and a trimmed name, and its material and labor costs come from
    /// the assembly, with the two other cost amounts set to zero.
    /// </summary>
    private static BuildingElementDefinition CreateDefinition(
        ElementCategory category,
        string name,
        IGeometry geometry,
        HvacAssembly assembly,
        IReadOnlyList<MaterialRequirement> requirements,
        string createdBy,
        string ifcEntity)
    {
        var cost = assembly.CalculateCost(requirements);
        // A single timestamp, taken once, fills both the created and modified fields, and the same
        // user is recorded in both.
        var now = DateTimeOffset.UtcNow;
        return new BuildingElementDefinition
        {
            Id = Guid.NewGuid(),
            Name = name.Trim(),
            Category = category,
            Geometry = geometry,
            ConstructionAssembly = assembly,
            Cost = new CostData(cost.MaterialCost, cost.LaborCost, 0m, 0m, cost.CurrencyCode, "23-HVAC"),
            StructuralProperties = new StructuralProperties(false),
            ThermalProperties = new ThermalProperties(thermalResistance: 0),
            FireRating = new FireRating(TimeSpan.Zero, "Unrated"),
            UserMetadata = new UserMetadata(createdBy, now, createdBy, now, 0, ["HVAC"]),
            BimCompatibility = new BimCompatibilityData("1.6", null, ifcEntity)
        };
    }
}
