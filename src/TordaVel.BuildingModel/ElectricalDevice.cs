/*
 * Base for devices that have a footprint (including breaker panels): the constructor requires
 * device geometry whose width, depth and height match the placement within tolerance. Every later
 * change (Move, Resize, wall following) ends in ReplaceDeviceGeometry, which stores the geometry,
 * the placement and a cost for exactly one device in a single update. UpdateFromWallConnection
 * recomputes the center and rotation from the host wall's center line, so a hosted device keeps
 * its distance along the wall when the wall moves.
 */
using System.Text.Json;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

/// <summary>
/// Base class for positioned electrical devices and panels.
/// </summary>
public abstract class ElectricalDevice : ElectricalElement, IWallConnectionDependent
{
    /// <summary>
    /// Initializes a positioned electrical device.
    /// </summary>
    protected ElectricalDevice(
        BuildingElementDefinition definition,
        ElectricalElementKind kind,
        ElementCategory expectedCategory,
        ElectricalCircuitData circuit,
        ElectricalPlacementData placement,
        ElectricalDisplayColor displayColor)
        : base(definition, kind, expectedCategory, circuit, displayColor)
    {
        Placement = placement ?? throw new ArgumentNullException(nameof(placement));
        if (definition.Geometry is not ElectricalDeviceGeometry geometry)
        {
            throw new ArgumentException(
                "Electrical devices require ElectricalDeviceGeometry.",
                nameof(definition));
        }

        // Dimensions are compared with GeometryTolerance rather than exact equality, so small
        // rounding differences still pass.
        if (!GeometryTolerance.NearlyEqual(geometry.WidthMeters, placement.WidthMeters)
            || !GeometryTolerance.NearlyEqual(geometry.DepthMeters, placement.DepthMeters)
            || !GeometryTolerance.NearlyEqual(geometry.HeightMeters, placement.HeightMeters))
        {
            throw new ArgumentException(
                "Device geometry must match placement dimensions.",
                nameof(definition));
        }
    }

    /// <summary>
    /// Gets placement data.
    /// </summary>
    public ElectricalPlacementData Placement { get; private set; }

    /// <summary>
    /// Gets the concrete geometry.
    /// </summary>
    public new ElectricalDeviceGeometry Geometry => (ElectricalDeviceGeometry)base.Geometry;

    /// <summary>
    /// Calculates installation material requirements.
    /// </summary>
    public IReadOnlyList<MaterialRequirement> CalculateMaterialRequirements()
    {
        return ConstructionAssembly.CalculateElectricalMaterialRequirements(
            conductorLengthMeters: 0,
            deviceCount: 1);
    }

    /// <summary>
    /// Moves only device geometry and mounting identity.
    /// </summary>
    public void Move(Vector2D displacement, string modifiedBy)
    {
        // The stored host distance is cleared, so the next wall update measures from the moved
        // center.
        var placement = new ElectricalPlacementData(
            Placement.WidthMeters,
            Placement.HeightMeters,
            Placement.MountingHeightMeters,
            Placement.RotationDegrees,
            Placement.HostWallId,
            Placement.RoomId,
            Placement.DepthMeters,
            null);
        ReplaceDeviceGeometry(Geometry.Translate(displacement), placement, modifiedBy);
    }

    /// <summary>
    /// Resizes user-defined dimensions while preserving mounting and host identity.
    /// </summary>
    public void Resize(double widthMeters, double depthMeters, double heightMeters, string modifiedBy)
    {
        // Building the new placement first means bad dimensions throw before any geometry is
        // resized or stored.
        var placement = new ElectricalPlacementData(
            widthMeters,
            heightMeters,
            Placement.MountingHeightMeters,
            Placement.RotationDegrees,
            Placement.HostWallId,
            Placement.RoomId,
            depthMeters,
            Placement.DistanceFromHostStartMeters);
        ReplaceDeviceGeometry(Geometry.Resize(widthMeters, depthMeters, heightMeters), placement, modifiedBy);
    }

    /// <summary>
    /// Replaces device geometry, placement, and count-derived cost atomically.
    /// </summary>
    public void ReplaceDeviceGeometry(
        ElectricalDeviceGeometry geometry,
        ElectricalPlacementData placement,
        string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(placement);
        // The cost is for one device with zero wire length, so resizing or moving never changes
        // the amount.
        var materials = ConstructionAssembly.CalculateElectricalMaterialRequirements(0, 1);
        var costBreakdown = ConstructionAssembly.CalculateCost(materials);
        UpdateGeometryAndCost(
            geometry,
            new CostData(
                costBreakdown.MaterialCost,
                costBreakdown.LaborCost,
                decimal.Zero,
                decimal.Zero,
                costBreakdown.CurrencyCode,
                Cost.CostCode),
            () => Placement = placement,
            modifiedBy);
    }

    /// <inheritdoc />
    protected override void RestorePlacement(ElectricalPlacementData? placement)
    {
        // Overrides the base rule: device snapshots must contain placement, and null throws.
        Placement = placement ?? throw new ArgumentException(
            "Device snapshots require placement.",
            nameof(placement));
    }

    /// <inheritdoc />
    public void UpdateFromWallConnection(
        Wall sourceWall,
        ElementConnection connection,
        Point2D connectionPoint,
        string modifiedBy)
    {
        // Only the device's own host wall affects it; connection changes on any other wall are
        // ignored.
        if (Placement.HostWallId != sourceWall.Id)
        {
            return;
        }

        var direction = sourceWall.Geometry.CenterLine.Direction.Normalize();
        // A stored distance wins; otherwise the current center is projected onto the center line
        // and measured from its start.
        var distance = Placement.DistanceFromHostStartMeters
            ?? sourceWall.Geometry.CenterLine.Start.DistanceTo(sourceWall.Geometry.CenterLine.Project(Geometry.Center));
        // This keeps half the device width on each side of the center inside the wall. With a 4 m
        // wall, a 0.5 m width and 3.9 m stored, the distance becomes 3.75. If the wall is shorter
        // than the device, the lower bound is above the upper one and Math.Clamp throws.
        distance = Math.Clamp(
            distance,
            Placement.WidthMeters / 2,
            sourceWall.Length - Placement.WidthMeters / 2);
        var center = sourceWall.Geometry.CenterLine.Start + direction * distance;
        // Gives the wall's angle in degrees; a direction of (0, 1) gives 90, and (-1, 0) gives
        // 180.
        var rotation = Math.Atan2(direction.Y, direction.X) * 180 / Math.PI;
        // Width, height, depth, mounting height and RoomId are kept. The clamped distance is
        // stored, so later wall moves start from it.
        var placement = new ElectricalPlacementData(
            Placement.WidthMeters,
            Placement.HeightMeters,
            Placement.MountingHeightMeters,
            rotation,
            hostWallId: sourceWall.Id,
            roomId: Placement.RoomId,
            depthMeters: Placement.DepthMeters,
            distanceFromHostStartMeters: distance);
        var geometry = new ElectricalDeviceGeometry(
            center,
            placement.WidthMeters,
            placement.DepthMeters,
            placement.MountingHeightMeters,
            placement.HeightMeters,
            rotation);
        ReplaceDeviceGeometry(geometry, placement, modifiedBy);
    }
}
