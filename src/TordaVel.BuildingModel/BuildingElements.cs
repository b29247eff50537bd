/*
 * Describes one building element with an init-only definition record that Validate checks before
 * use, and a positional snapshot record that holds the same data plus optional electrical,
 * plumbing and HVAC state. Both are records, so equality compares values and copies are made with
 * `with` expressions.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

public sealed record BuildingElementDefinition
{
    public required Guid Id { get; init; }

    /// <summary>
    /// Null means the element has no level; Validate rejects only Guid.Empty.
    /// </summary>
    public Guid? LevelId { get; init; }

    public required string Name { get; init; }

    public required ElementCategory Category { get; init; }

    public required IGeometry Geometry { get; init; }

    public required ConstructionAssembly ConstructionAssembly { get; init; }

    public required CostData Cost { get; init; }

    public required StructuralProperties StructuralProperties { get; init; }

    public required ThermalProperties ThermalProperties { get; init; }

    public required FireRating FireRating { get; init; }

    /// <summary>
    /// Unset collections default to empty arrays, but an explicit null still gets past the
    /// initializer, so Validate checks these too.
    /// </summary>
    public IReadOnlyCollection<CustomProperty> CustomProperties { get; init; } = Array.Empty<CustomProperty>();

    public required UserMetadata UserMetadata { get; init; }

    public IReadOnlyCollection<ElementDependency> Dependencies { get; init; } = Array.Empty<ElementDependency>();

    public IReadOnlyCollection<ElementConnection> Connections { get; init; } = Array.Empty<ElementConnection>();

    public BimCompatibilityData BimCompatibility { get; init; } = BimCompatibilityData.CreateDefault();

    /// <summary>
    /// `required` only forces assignment at creation and does not stop null, so each check here is
    /// needed; the first failing check throws and the rest do not run.
    /// </summary>
    internal void Validate()
    {
        if (Id == Guid.Empty)
        {
            throw new ArgumentException("An element identifier is required.", nameof(Id));
        }

        // A null LevelId compares unequal to Guid.Empty, so it passes this check.
        if (LevelId == Guid.Empty)
        {
            throw new ArgumentException("A level identifier cannot be empty.", nameof(LevelId));
        }

        // A name of only spaces throws ArgumentException, and a null name throws
        // ArgumentNullException.
        ArgumentException.ThrowIfNullOrWhiteSpace(Name);
        ArgumentNullException.ThrowIfNull(Category);
        ArgumentNullException.ThrowIfNull(Geometry);
        ArgumentNullException.ThrowIfNull(ConstructionAssembly);
        ArgumentNullException.ThrowIfNull(Cost);
        ArgumentNullException.ThrowIfNull(StructuralProperties);
        ArgumentNullException.ThrowIfNull(ThermalProperties);
        ArgumentNullException.ThrowIfNull(FireRating);
        ArgumentNullException.ThrowIfNull(CustomProperties);
        ArgumentNullException.ThrowIfNull(UserMetadata);
        ArgumentNullException.ThrowIfNull(Dependencies);
        ArgumentNullException.ThrowIfNull(Connections);
        ArgumentNullException.ThrowIfNull(BimCompatibility);
    }
}

/// <summary>
/// The trailing parameters default to null, and LevelId comes after the electrical and plumbing
/// state, so positional callers must follow this order; nothing here runs Validate.
/// </summary>
public sealed record BuildingElementSnapshot(
    Guid Id,
    string Name,
    ElementCategory Category,
    IGeometry Geometry,
    ConstructionAssembly ConstructionAssembly,
    CostData Cost,
    StructuralProperties StructuralProperties,
    ThermalProperties ThermalProperties,
    FireRating FireRating,
    IReadOnlyCollection<CustomProperty> CustomProperties,
    UserMetadata UserMetadata,
    BimCompatibilityData BimCompatibility,
    IReadOnlyCollection<ElementDependency> Dependencies,
    IReadOnlyCollection<ElementConnection> Connections,
    ElectricalElementState? ElectricalState = null,
    PlumbingElementState? PlumbingState = null,
    Guid? LevelId = null,
    HvacElementState? HvacState = null);
