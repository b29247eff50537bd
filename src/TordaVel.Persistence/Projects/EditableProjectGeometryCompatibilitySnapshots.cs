using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Persistence.Projects;

/// <summary>Compatibility snapshot for an editable wall opening cut.</summary>
public sealed record WallOpeningGeometrySnapshot(
    Guid HostWallId,
    WallOpeningCut Cut,
    Point2D Center,
    IReadOnlyList<Point2D> FootprintVertices,
    Bounds3D Bounds);

/// <summary>Compatibility snapshot for an editable room volume.</summary>
public sealed record RoomGeometrySnapshot(
    IReadOnlyList<Point2D> FootprintVertices,
    double HeightMeters);

/// <summary>Compatibility snapshot for an editable ceiling or floor plane.</summary>
public sealed record PlanarElementGeometrySnapshot(
    IReadOnlyList<Point2D> FootprintVertices,
    double BaseElevationMeters,
    double HeightMeters,
    double EdgeOffsetMeters);

/// <summary>Compatibility snapshot for an editable exclusion volume.</summary>
public sealed record BoundsGeometrySnapshot(
    Bounds3D Bounds);

/// <summary>Compatibility snapshot for an editable electrical wire.</summary>
public sealed record ElectricalWireGeometrySnapshot(
    IReadOnlyList<Point2D> Points,
    double ElevationMeters);

/// <summary>Compatibility snapshot for an editable electrical device marker.</summary>
public sealed record ElectricalDeviceGeometrySnapshot(
    Point2D Center,
    double WidthMeters,
    double DepthMeters,
    double BaseElevationMeters,
    double HeightMeters,
    double RotationDegrees);
