using TordaVel.Geometry;

namespace TordaVel.Reporting.Blueprints;

/// <summary>Describes one deterministic two-dimensional floor-plan draw operation.</summary>
public sealed record FloorPlanLine(
    Point2D Start,
    Point2D End,
    BlueprintLineRole Role,
    Guid ElementId,
    string LayerName);

/// <summary>Carries the projected lines for one plan viewport.</summary>
public sealed record FloorPlanProjection(IReadOnlyList<FloorPlanLine> Lines);
