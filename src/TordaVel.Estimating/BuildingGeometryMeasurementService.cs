/*
 * Turns each building element into one measurement record of length, area, perimeter, volume and
 * surface area, with the formulas chosen by the element's concrete type. The records, any levels
 * and the current UTC time are then wrapped in a snapshot. Volume and surface area use the area
 * and perimeter passed to them only in their fallback arms, and any quantity that no arm covers
 * comes out null.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Estimating;

public sealed class BuildingGeometryMeasurementService : IBuildingGeometryMeasurementService
{
    public BuildingGeometrySnapshot Measure(IEnumerable<BuildingElement> elements, IEnumerable<BuildingLevel>? levels = null)
    {
        ArgumentNullException.ThrowIfNull(elements);
        // ToArray measures every element right away, so the snapshot holds fixed results and a
        // failing element throws here rather than on later enumeration.
        var measurements = elements.Select(MeasureElement).ToArray();
        return new BuildingGeometrySnapshot(DateTimeOffset.UtcNow, (levels ?? []).ToArray(), measurements);
    }

    private static BuildingObjectMeasurement MeasureElement(BuildingElement element)
    {
        var bounds = element.Geometry.Bounds;
        var length = ResolveLength(element);
        var area = ResolveArea(element);
        var perimeter = ResolvePerimeter(element);
        var volume = ResolveVolume(element, area);
        var surfaceArea = ResolveSurfaceArea(element, area, perimeter);
        return new BuildingObjectMeasurement(
            element.Id,
            element.Name,
            element.Category,
            element.LevelId,
            element.ConstructionAssembly.Type.ToString(),
            bounds,
            length,
            area,
            perimeter,
            surfaceArea,
            volume,
            element.ConstructionAssembly.Layers);
    }

    /// <summary>
    /// Walls report their run length and openings their width, while the other listed types take
    /// their geometry's length. Anything else, such as devices, yields null.
    /// </summary>
    private static double? ResolveLength(BuildingElement element) =>
        element switch
        {
            Wall wall => wall.Length,
            WallOpening opening => opening.Width,
            FloorElement floor => floor.Geometry.LengthMeters,
            RoofElement roof => roof.Geometry.LengthMeters,
            FoundationElement foundation => foundation.Geometry.LengthMeters,
            ElectricalWire wire => wire.Geometry.LengthMeters,
            PlumbingPipe pipe => pipe.Geometry.LengthMeters,
            DuctRun duct => duct.Geometry.LengthMeters,
            _ => null
        };

    /// <summary>
    /// Wall area is net of its openings and clamped at zero. For example, a 5 m by 3 m wall with
    /// one 1 m by 2 m opening gives 15 - 2 = 13 m².
    /// </summary>
    private static double? ResolveArea(BuildingElement element) =>
        element switch
        {
            Wall wall => Math.Max(0d, wall.Length * wall.Height - wall.Openings.Sum(opening => opening.WidthMeters * opening.HeightMeters)),
            WallOpening opening => opening.Width * opening.Height,
            VerticalConnectorElement connector => connector.AreaSquareMeters,
            PlanarBuildingElement planar => planar.Footprint.Area,
            ElectricalDevice device => device.Geometry.Footprint.Area,
            PlumbingFixture fixture => fixture.Geometry.Footprint.Area,
            HvacDevice device => device.Geometry.Footprint.Area,
            HvacZone zone => zone.Geometry.AreaSquareMeters,
            _ => null
        };

    /// <summary>
    /// Wall perimeter is that of its elevation rectangle, ignoring openings: 2 × (5 + 3) = 16 m for
    /// the wall above. Openings, wires, pipes and ducts get null.
    /// </summary>
    private static double? ResolvePerimeter(BuildingElement element) =>
        element switch
        {
            Wall wall => 2 * (wall.Length + wall.Height),
            VerticalConnectorElement connector => connector.Footprint.Perimeter,
            PlanarBuildingElement planar => planar.Footprint.Perimeter,
            ElectricalDevice device => device.Geometry.Footprint.Perimeter,
            PlumbingFixture fixture => fixture.Geometry.Footprint.Perimeter,
            HvacDevice device => device.Geometry.Footprint.Perimeter,
            HvacZone zone => zone.Geometry.Footprint.Perimeter,
            _ => null
        };

    /// <summary>
    /// Wall volume repeats the net-area formula rather than using the passed area, then multiplies
    /// by thickness: 13 × 0.2 = 2.6 m³. An opening's depth is its footprint bounding-box width,
    /// clamped at zero. Footprint types are extruded as area × height. Other elements use the
    /// bounds' volume only when an area was found, and otherwise get null.
    /// </summary>
    private static double? ResolveVolume(BuildingElement element, double? area) =>
        element switch
        {
            Wall wall => Math.Max(0d, wall.Length * wall.Height - wall.Openings.Sum(opening => opening.WidthMeters * opening.HeightMeters)) * wall.Thickness,
            WallOpening opening => opening.Width * opening.Height * Math.Max(0d, opening.Geometry.Footprint.BoundingBox.Width),
            VerticalConnectorElement connector => connector.AreaSquareMeters * connector.HeightMeters,
            PlanarBuildingElement planar => planar.Footprint.Area * planar.HeightMeters,
            ElectricalDevice device => device.Geometry.Footprint.Area * device.Geometry.HeightMeters,
            PlumbingFixture fixture => fixture.Geometry.Footprint.Area * fixture.Geometry.HeightMeters,
            HvacDevice device => device.Geometry.Footprint.Area * device.Geometry.HeightMeters,
            HvacZone zone => zone.Geometry.VolumeCubicMeters,
            _ => area is null ? null : element.Geometry.Bounds.Volume
        };

    /// <summary>
    /// Wall surface is the gross elevation face, 15 m² for the wall above. Footprint types use a
    /// prism's two faces plus its sides, 2A + P·h, so a 4 m by 5 m slab 0.25 m thick gives 40 + 18
    /// × 0.25 = 44.5 m². Others fall back to area, then perimeter, else null.
    /// </summary>
    private static double? ResolveSurfaceArea(BuildingElement element, double? area, double? perimeter) =>
        element switch
        {
            Wall wall => wall.Length * wall.Height,
            WallOpening opening => opening.Width * opening.Height,
            VerticalConnectorElement connector => 2 * connector.AreaSquareMeters + connector.Footprint.Perimeter * connector.HeightMeters,
            PlanarBuildingElement planar => 2 * planar.Footprint.Area + planar.Footprint.Perimeter * planar.HeightMeters,
            ElectricalDevice device => 2 * device.Geometry.Footprint.Area + device.Geometry.Footprint.Perimeter * device.Geometry.HeightMeters,
            PlumbingFixture fixture => 2 * fixture.Geometry.Footprint.Area + fixture.Geometry.Footprint.Perimeter * fixture.Geometry.HeightMeters,
            HvacDevice device => 2 * device.Geometry.Footprint.Area + device.Geometry.Footprint.Perimeter * device.Geometry.HeightMeters,
            HvacZone zone => 2 * zone.Geometry.AreaSquareMeters + zone.Geometry.Footprint.Perimeter * zone.Geometry.HeightMeters,
            _ => area ?? perimeter
        };
}
