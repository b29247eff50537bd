/*
 * One storey of the building: identity (id, name, abbreviation, number), its elevation and
 * heights in meters, its place in the level list and its type. The top of a level lies one
 * floor-to-floor height above its elevation.
 */
namespace TordaVel.BuildingModel;

public sealed record BuildingLevel(
    Guid Id,
    string Name,
    string Abbreviation,
    int LevelNumber,
    double ElevationMeters,
    double FloorToFloorHeightMeters,
    double DefaultWallHeightMeters,
    double DefaultCeilingHeightMeters,
    int DisplayOrder,
    BuildingLevelType LevelType,
    IReadOnlyDictionary<string, string>? Metadata = null)
{
    public double TopElevationMeters => ElevationMeters + FloorToFloorHeightMeters;
}
