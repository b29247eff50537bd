/*
 * A normalized library symbol: identity, category, size, the insertion point in its own
 * coordinates, its vector primitives, where it came from and free-form properties. A placement
 * puts a symbol into the plan at an insertion point with rotation, scale and mirroring.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

public sealed record SymbolDefinition(
    Guid Id,
    string Name,
    string Category,
    SymbolDimensions Dimensions,
    Point2D InsertionPoint,
    IReadOnlyList<SymbolVectorPrimitive> Primitives,
    SymbolSourceInfo Source,
    IReadOnlyDictionary<string, string> Properties);

public sealed record SymbolPlacement(
    Point2D InsertionPoint,
    double RotationRadians,
    double ScaleX,
    double ScaleY,
    bool MirrorX,
    bool MirrorY);
