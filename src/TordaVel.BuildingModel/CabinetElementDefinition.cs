/*
 * Collects everything CabinetElement.Create needs: identity, level, placement, parameters,
 * assembly and descriptive metadata. Optional members default to a non-load-bearing element with
 * zero thermal resistance and an unrated fire classification. Custom properties, dependencies and
 * connections default to empty, and BIM data comes from BimCompatibilityData.CreateDefault.
 * Validate checks what the record cannot enforce by itself, since required members can still be
 * given empty or null values.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

/// <summary>Complete definition used to construct a cabinet element.</summary>
public sealed record CabinetElementDefinition
{
    /// <summary>Gets the unique cabinet identifier.</summary>
    public required Guid Id { get; init; }

    /// <summary>Gets the optional owning level.</summary>
    public Guid? LevelId { get; init; }

    /// <summary>Gets the display name.</summary>
    public required string Name { get; init; }

    /// <summary>Gets the parameterized cabinet dimensions and features.</summary>
    public required CabinetParameters Parameters { get; init; }

    /// <summary>Gets the cabinet plan insertion point in meters.</summary>
    public required Point2D InsertionPoint { get; init; }

    /// <summary>Gets the plan rotation in radians, counterclockwise from the local x-axis.</summary>
    public double RotationRadians { get; init; }

    /// <summary>Gets the cabinet assembly definition.</summary>
    public required CabinetAssembly Assembly { get; init; }

    /// <summary>Gets optional structural properties.</summary>
    public StructuralProperties StructuralProperties { get; init; } = new(
        isLoadBearing: false,
        designLoadKilonewtons: null,
        allowableStressMegapascals: null,
        structuralSystem: null,
        analysisData: null);

    /// <summary>Gets optional thermal properties.</summary>
    public ThermalProperties ThermalProperties { get; init; } = new(
        thermalResistance: 0d);

    /// <summary>Gets the fire rating.</summary>
    public FireRating FireRating { get; init; } = new(
        duration: TimeSpan.Zero,
        classification: "Not rated");

    /// <summary>Gets optional custom properties.</summary>
    public IReadOnlyCollection<CustomProperty> CustomProperties { get; init; } =
        Array.Empty<CustomProperty>();

    /// <summary>Gets required user metadata.</summary>
    public required UserMetadata UserMetadata { get; init; }

    /// <summary>Gets explicit element dependencies.</summary>
    public IReadOnlyCollection<ElementDependency> Dependencies { get; init; } =
        Array.Empty<ElementDependency>();

    /// <summary>Gets explicit element connections.</summary>
    public IReadOnlyCollection<ElementConnection> Connections { get; init; } =
        Array.Empty<ElementConnection>();

    /// <summary>
    /// Gets BIM compatibility data. Builders may omit this; the default element
    /// definition supplies vocabulary-independent identity state.
    /// </summary>
    public BimCompatibilityData BimCompatibility { get; init; } =
        BimCompatibilityData.CreateDefault();

    /// <summary>
    /// Called by CabinetElement.Create before any geometry is built. Parameters need no range
    /// checks here because the CabinetParameters constructor already rejects bad dimensions and
    /// counts.
    /// </summary>
    internal void Validate()
    {
        if (Id == Guid.Empty)
            throw new ArgumentException("A cabinet identifier is required.", nameof(Id));

        // A missing level is allowed as null. An explicitly empty Guid is rejected, so a level,
        // when one is given, is a non-empty identifier.
        if (LevelId == Guid.Empty)
            throw new ArgumentException(
                "A level identifier cannot be empty.",
                nameof(LevelId));

        // Required members can still be assigned null through init, so these checks are needed
        // even though the compiler demands a value. A name made only of whitespace is also
        // rejected.
        ArgumentException.ThrowIfNullOrWhiteSpace(Name);
        ArgumentNullException.ThrowIfNull(Parameters);

        // Any finite angle is accepted, including negative angles and angles beyond a full turn.
        // NaN and infinities are rejected here, before CabinetGeometry repeats the same check.
        if (!double.IsFinite(RotationRadians))
            throw new ArgumentOutOfRangeException(nameof(RotationRadians));

        ArgumentNullException.ThrowIfNull(Assembly);
        ArgumentNullException.ThrowIfNull(UserMetadata);
    }
}
