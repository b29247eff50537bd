/*
 * Layer and level filters for one 3D scene build. A null LevelId means all levels.
 */
namespace TordaVel.ThreeD;

public sealed record ThreeDSceneBuildOptions
{
    public bool IncludeWalls { get; init; } = true;
    public bool IncludeFloors { get; init; } = true;
    public bool IncludeRoofs { get; init; } = true;
    public bool IncludeFoundations { get; init; } = true;
    public bool IncludeOpenings { get; init; } = true;
    public bool IncludeElectrical { get; init; } = true;
    public bool IncludePlumbing { get; init; } = true;
    public bool IncludeCabinets { get; init; } = true;
    public Guid? LevelId { get; init; }
}
