/*
 * Defines immutable records for symbol elements placed on floor plans, options for importing SVG
 * and DXF drawings as symbols, and symbol search filters. Only the element definition has
 * behaviour. Validate checks the identifiers and the required references and throws on the first
 * failure, so it must run before the record is relied on. Optional property groups default to
 * empty collections or unrated values.
 */
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

public sealed record SymbolElementDefinition
{
    /// <summary>
    /// Validate rejects Guid.Empty, so a real identifier must be assigned; `required` only forces
    /// an initializer to be written, not that its value is non-empty.
    /// </summary>
    public required Guid Id { get; init; }
    /// <summary>
    /// Null leaves the element without a level; a present but empty Guid fails validation.
    /// </summary>
    public Guid? LevelId { get; init; }
    public required string Name { get; init; }
    public required SymbolDefinition SymbolDefinition { get; init; }
    public required SymbolPlacement Placement { get; init; }
    public required ImportedSymbolAssembly Assembly { get; init; }
    public StructuralProperties StructuralProperties { get; init; } = new(false);
    public ThermalProperties ThermalProperties { get; init; } = new(0);
    /// <summary>
    /// With no rating supplied, this defaults to a zero duration with the "Not rated" class.
    /// </summary>
    public FireRating FireRating { get; init; } = new(TimeSpan.Zero, "Not rated");
    public IReadOnlyCollection<CustomProperty> CustomProperties { get; init; } = Array.Empty<CustomProperty>();
    public required UserMetadata UserMetadata { get; init; }
    public IReadOnlyCollection<ElementDependency> Dependencies { get; init; } = Array.Empty<ElementDependency>();
    public IReadOnlyCollection<ElementConnection> Connections { get; init; } = Array.Empty<ElementConnection>();
    public BimCompatibilityData BimCompatibility { get; init; } = BimCompatibilityData.CreateDefault();

    internal void Validate()
    {
        if (Id == Guid.Empty)
            throw new ArgumentException("A symbol element identifier is required.", nameof(Id));

        // The pattern matches only when LevelId has a value, so a null level passes and only an
        // explicit Guid.Empty is rejected.
        if (LevelId is Guid levelId && levelId == Guid.Empty)
            throw new ArgumentException("A level identifier cannot be empty.", nameof(LevelId));

        // `required` still lets null be assigned, so these checks catch references left null; a
        // name that is only whitespace also fails.
        ArgumentException.ThrowIfNullOrWhiteSpace(Name);
        ArgumentNullException.ThrowIfNull(SymbolDefinition);
        ArgumentNullException.ThrowIfNull(Placement);
        ArgumentNullException.ThrowIfNull(Assembly);
        ArgumentNullException.ThrowIfNull(UserMetadata);
    }
}

public sealed record SvgSymbolImportOptions
{
    public required string Name { get; init; }
    public required string Category { get; init; }
    public double? WidthMeters { get; init; }
    public double? DepthMeters { get; init; }
    public PointAnchor InsertionAnchor { get; init; } = PointAnchor.Center;
    /// <summary>
    /// Only this default dictionary ignores case in its keys; a dictionary supplied in an
    /// initializer keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> Properties { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public sealed record DxfSymbolImportOptions
{
    public required string Name { get; init; }
    public required string Category { get; init; }
    public double? WidthMeters { get; init; }
    public double? DepthMeters { get; init; }
    public PointAnchor InsertionAnchor { get; init; } = PointAnchor.Center;
    public IReadOnlyDictionary<string, string> Properties { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public sealed record SymbolSearchCriteria
{
    public string? Query { get; init; }
    public string? Category { get; init; }
    public string? SourceFormat { get; init; }
}
