/*
 * A measured building at one moment: its levels and one measurement per element. Quantities that
 * do not apply to an element's type are null.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.Estimating;

public sealed record BuildingGeometrySnapshot(
    DateTimeOffset CreatedAt,
    IReadOnlyList<BuildingLevel> Levels,
    IReadOnlyList<BuildingObjectMeasurement> Objects);

public sealed record BuildingObjectMeasurement(
    Guid ElementId,
    string Name,
    ElementCategory Category,
    Guid? LevelId,
    string AssemblyType,
    Bounds3D Bounds,
    double? LengthMeters,
    double? AreaSquareMeters,
    double? PerimeterMeters,
    double? SurfaceAreaSquareMeters,
    double? VolumeCubicMeters,
    IReadOnlyList<MaterialLayer> Layers);
