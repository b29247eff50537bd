/*
 * Declares immutable positional records that hold the geometry of pipes, fixtures, ducts, devices
 * and zones; they contain no logic or validation.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Persistence.Projects;

/// <summary>
/// Record equality compares Points by reference, so two snapshots with equal coordinates in
/// different list instances are not equal.
/// </summary>
public sealed record PlumbingPipeGeometrySnapshot(
    IReadOnlyList<Point2D> Points,
    double StartElevationMeters,
    double EndElevationMeters,
    double NominalDiameterMeters);

public sealed record PlumbingFixtureGeometrySnapshot(
    Point2D Center,
    double WidthMeters,
    double DepthMeters,
    double BaseElevationMeters,
    double HeightMeters,
    double RotationDegrees);

/// <summary>
/// The record does not check which of WidthMeters, HeightMeters and DiameterMeters apply to a given
/// Shape.
/// </summary>
public sealed record HvacDuctGeometrySnapshot(
    IReadOnlyList<Point2D> Points,
    double StartElevationMeters,
    double EndElevationMeters,
    HvacDuctShape Shape,
    double WidthMeters,
    double HeightMeters,
    double DiameterMeters);

/// <summary>
/// Its fields match the fixture snapshot, but the two are distinct record types and never compare
/// equal.
/// </summary>
public sealed record HvacDeviceGeometrySnapshot(
    Point2D Center,
    double WidthMeters,
    double DepthMeters,
    double BaseElevationMeters,
    double HeightMeters,
    double RotationDegrees);

/// <summary>
/// FootprintVertices is kept as given, with no check on vertex count or order.
/// </summary>
public sealed record HvacZoneGeometrySnapshot(
    IReadOnlyList<Point2D> FootprintVertices,
    double BaseElevationMeters,
    double HeightMeters);
