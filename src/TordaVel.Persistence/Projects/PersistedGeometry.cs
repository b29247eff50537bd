/*
 * Converts a live plan geometry object into a flat record that pairs a Kind tag with one filled-in
 * snapshot, so the shape can be stored with the project. FromGeometry checks the incoming geometry
 * against each concrete shape type in turn. It copies that shape's points, footprint vertices and
 * measurements into the matching snapshot record and sets Kind to the shape's name. Geometry that
 * matches none of the listed types keeps only its bounding box, under Kind "Bounds".
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Persistence.Projects;

/// <summary>
/// One record type serves every shape. Kind says which nullable property holds the payload, and
/// FromGeometry fills only that one, leaving the others null.
/// </summary>
public sealed record PersistedGeometry
{
    /// <summary>
    /// Required, so no instance can be built without a tag. The tags FromGeometry writes are the
    /// property names themselves, e.g. "HvacDuct" goes with HvacDuct set.
    /// </summary>
    public required string Kind { get; init; }
    public WallGeometrySnapshot? Wall { get; init; }
    public WallOpeningGeometrySnapshot? WallOpening { get; init; }
    public PlanarElementGeometrySnapshot? PlanarElement { get; init; }
    public RoomGeometrySnapshot? Room { get; init; }
    /// <summary>
    /// Filled only by the fallback arm, for geometry types FromGeometry does not list.
    /// </summary>
    public BoundsGeometrySnapshot? Bounds { get; init; }
    public ElectricalWireGeometrySnapshot? ElectricalWire { get; init; }
    public ElectricalDeviceGeometrySnapshot? ElectricalDevice { get; init; }
    public PlumbingPipeGeometrySnapshot? PlumbingPipe { get; init; }
    public PlumbingFixtureGeometrySnapshot? PlumbingFixture { get; init; }
    public HvacDuctGeometrySnapshot? HvacDuct { get; init; }
    public HvacDeviceGeometrySnapshot? HvacDevice { get; init; }
    public HvacZoneGeometrySnapshot? HvacZone { get; init; }
    /// <summary>
    /// The symbol's definition is converted through PersistedSymbolDefinition.FromDomain and stored
    /// inside each instance's snapshot, next to its placement.
    /// </summary>
    public SymbolInstanceGeometrySnapshot? SymbolInstance { get; init; }
    public CabinetGeometrySnapshot? Cabinet { get; init; }

    /// <summary>
    /// The arms are tried from top to bottom, and the first matching type pattern wins. A subtype
    /// of a listed type must therefore sit above its base type's arm to get its own Kind.
    /// Collections are turned into new arrays with ToArray at conversion time, so later changes to
    /// the live lists do not show up in the snapshot. Devices and fixtures keep rotation in
    /// degrees, while cabinets keep it in radians, just as each source exposes it. A null argument
    /// falls through to the discard arm, where reading Bounds throws.
    /// </summary>
    public static PersistedGeometry FromGeometry(IGeometry geometry) =>
        geometry switch
        {
            WallGeometry wall => new()
            {
                Kind = "Wall",
                Wall = new WallGeometrySnapshot(wall.CenterLine.Start, wall.CenterLine.End, wall.HeightMeters, wall.ThicknessMeters, wall.Openings.ToArray())
            },
            WallOpeningGeometry opening => new()
            {
                Kind = "WallOpening",
                WallOpening = new WallOpeningGeometrySnapshot(opening.HostWallId, opening.Cut, opening.Center, opening.Footprint.Vertices.ToArray(), opening.Bounds)
            },
            PlanarElementGeometry planar => new()
            {
                Kind = "PlanarElement",
                PlanarElement = new PlanarElementGeometrySnapshot(planar.Footprint.Vertices.ToArray(), planar.BaseElevationMeters, planar.HeightMeters, planar.EdgeOffsetMeters)
            },
            RoomGeometry room => new()
            {
                Kind = "Room",
                Room = new RoomGeometrySnapshot(room.Footprint.Vertices.ToArray(), room.HeightMeters)
            },
            ElectricalWireGeometry wire => new()
            {
                Kind = "ElectricalWire",
                ElectricalWire = new ElectricalWireGeometrySnapshot(wire.Points.ToArray(), wire.ElevationMeters)
            },
            ElectricalDeviceGeometry device => new()
            {
                Kind = "ElectricalDevice",
                ElectricalDevice = new ElectricalDeviceGeometrySnapshot(device.Center, device.WidthMeters, device.DepthMeters, device.BaseElevationMeters, device.HeightMeters, device.RotationDegrees)
            },
            PlumbingPipeGeometry pipe => new()
            {
                Kind = "PlumbingPipe",
                PlumbingPipe = new PlumbingPipeGeometrySnapshot(pipe.Points.ToArray(), pipe.StartElevationMeters, pipe.EndElevationMeters, pipe.NominalDiameterMeters)
            },
            PlumbingFixtureGeometry fixture => new()
            {
                Kind = "PlumbingFixture",
                PlumbingFixture = new PlumbingFixtureGeometrySnapshot(fixture.Center, fixture.WidthMeters, fixture.DepthMeters, fixture.BaseElevationMeters, fixture.HeightMeters, fixture.RotationDegrees)
            },
            HvacDuctGeometry duct => new()
            {
                Kind = "HvacDuct",
                HvacDuct = new HvacDuctGeometrySnapshot(duct.Points.ToArray(), duct.StartElevationMeters, duct.EndElevationMeters, duct.Shape, duct.WidthMeters, duct.HeightMeters, duct.DiameterMeters)
            },
            HvacDeviceGeometry device => new()
            {
                Kind = "HvacDevice",
                HvacDevice = new HvacDeviceGeometrySnapshot(device.Center, device.WidthMeters, device.DepthMeters, device.BaseElevationMeters, device.HeightMeters, device.RotationDegrees)
            },
            HvacZoneGeometry zone => new()
            {
                Kind = "HvacZone",
                HvacZone = new HvacZoneGeometrySnapshot(zone.Footprint.Vertices.ToArray(), zone.BaseElevationMeters, zone.HeightMeters)
            },
            SymbolInstanceGeometry symbol => new()
            {
                Kind = "SymbolInstance",
                SymbolInstance = new SymbolInstanceGeometrySnapshot(PersistedSymbolDefinition.FromDomain(symbol.Definition), symbol.Placement)
            },
            CabinetGeometry cabinet => new()
            {
                Kind = "Cabinet",
                Cabinet = new CabinetGeometrySnapshot(cabinet.Parameters, cabinet.InsertionPoint, cabinet.RotationRadians)
            },
            _ => new()
            {
                Kind = "Bounds",
                Bounds = new BoundsGeometrySnapshot(geometry.Bounds)
            }
        };
}

/// <summary>
/// A wall is stored by its center-line endpoints plus height, thickness and the opening cuts it
/// hosts. For example, a wall from (0,0) to (4,0) that is 2.7 m high and 0.2 m thick keeps exactly
/// those values and its opening list.
/// </summary>
public sealed record WallGeometrySnapshot(
    Point2D Start,
    Point2D End,
    double HeightMeters,
    double ThicknessMeters,
    IReadOnlyList<WallOpeningCut> Openings);
