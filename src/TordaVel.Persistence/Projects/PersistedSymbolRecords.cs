using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Persistence.Projects;

/// <summary>
/// The snapshot holds a full copy of the definition with its primitives, not just its Id.
/// </summary>
public sealed record SymbolInstanceGeometrySnapshot(
    PersistedSymbolDefinition Definition,
    SymbolPlacement Placement);

public sealed record CabinetGeometrySnapshot(
    CabinetParameters Parameters,
    Point2D InsertionPoint,
    double RotationRadians);

public sealed record PersistedSymbolDefinition(
    Guid Id,
    string Name,
    string Category,
    PersistedSymbolDimensions Dimensions,
    Point2D InsertionPoint,
    IReadOnlyList<PersistedSymbolVectorPrimitive> Primitives,
    PersistedSymbolSourceInfo Source,
    IReadOnlyDictionary<string, string> Properties)
{
    /// <summary>
    /// The new dictionary uses OrdinalIgnoreCase, so keys that differ only by case, such as
    /// "Finish" and "finish", make this constructor throw ArgumentException. ToArray freezes the
    /// converted primitives at the time of the call.
    /// </summary>
    public static PersistedSymbolDefinition FromDomain(SymbolDefinition symbol) => new(
        symbol.Id,
        symbol.Name,
        symbol.Category,
        new PersistedSymbolDimensions(
            symbol.Dimensions.WidthMeters,
            symbol.Dimensions.DepthMeters,
            symbol.Dimensions.SourceUnit),
        symbol.InsertionPoint,
        symbol.Primitives.Select(PersistedSymbolVectorPrimitive.FromDomain).ToArray(),
        new PersistedSymbolSourceInfo(
            symbol.Source.SourceFormat,
            symbol.Source.SourcePath,
            symbol.Source.SourceBlockName),
        new Dictionary<string, string>(symbol.Properties, StringComparer.OrdinalIgnoreCase));

    public SymbolDefinition ToDomain() => new(
        Id,
        Name,
        Category,
        new SymbolDimensions(
            Dimensions.WidthMeters,
            Dimensions.DepthMeters,
            Dimensions.SourceUnit),
        InsertionPoint,
        Primitives.Select(primitive => primitive.ToDomain()).ToArray(),
        new SymbolSourceInfo(Source.SourceFormat, Source.SourcePath, Source.SourceBlockName),
        Properties);
}

/// <summary>
/// Width and depth are held in meters, while SourceUnit keeps the unit the symbol arrived in.
/// </summary>
public sealed record PersistedSymbolDimensions(
    double WidthMeters,
    double DepthMeters,
    SymbolDefinitionUnit SourceUnit);

public sealed record PersistedSymbolSourceInfo(
    string SourceFormat,
    string SourcePath,
    string SourceBlockName);

/// <summary>
/// Color strings and thickness pass through unchanged in both directions.
/// </summary>
public sealed record PersistedSymbolPrimitiveStyle(
    string StrokeColor,
    string FillColor,
    double StrokeThicknessMeters)
{
    public static PersistedSymbolPrimitiveStyle FromDomain(SymbolPrimitiveStyle style) => new(
        style.StrokeColor,
        style.FillColor,
        style.StrokeThicknessMeters);

    public SymbolPrimitiveStyle ToDomain() => new(
        StrokeColor,
        FillColor,
        StrokeThicknessMeters);
}
