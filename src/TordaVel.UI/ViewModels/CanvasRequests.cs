/*
 * Immutable records that carry canvas edits and handle positions: wall-end stretches, polygon
 * handle moves, room label targets and a key for caching a structural overlay.
 */
using System;

using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.UI.ViewModels;

public sealed record CanvasWallStretchRequest(Guid WallId, WallEnd End, Point2D TargetPoint);
public sealed record CanvasPolygonHandleEditRequest(
    Guid ElementId,
    CanvasPolygonHandleKind Kind,
    int Index,
    Point2D TargetPoint);

public sealed record CanvasWallEndpointHandle(
    Guid WallId,
    WallEnd End,
    Point2D Point,
    Point2D OppositePoint);
public sealed record CanvasPolygonHandle(
    Guid ElementId,
    CanvasPolygonHandleKind Kind,
    int Index,
    Point2D Point);

internal sealed record RoomLabelTarget(
    Guid RegionId,
    string CurrentName,
    Polygon? Footprint,
    Room? Room,
    bool ReuseExistingLabel);

/// <summary>
/// As a record, two keys compare equal only when the level id and both hash values match.
/// </summary>
internal sealed record StructuralOverlayCacheKey(
    Guid? AnalysisLevelId,
    int DocumentStateHash,
    int VisibleElementHash);
