/*
 * Holds the input for creating a planar element as an init-only record that subclasses extend with
 * their own construction data. Validate checks the identity, name, footprint reference, vertical
 * extent and required property objects. The collection and compatibility members default to empty
 * or standard values, so they can be omitted. ConstructionAssembly is supplied by each subclass
 * and must not be null.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

/// <summary>Shared definition for planar building elements with plan footprints.</summary>
public abstract record PlanarElementDefinition
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required Polygon Footprint { get; init; }
    public required double BaseElevationMeters { get; init; }
    public required double HeightMeters { get; init; }
    public required StructuralProperties StructuralProperties { get; init; }
    public required ThermalProperties ThermalProperties { get; init; }
    public required FireRating FireRating { get; init; }
    /// <summary>
    /// Defaults to an empty collection, so consumers can iterate without a null check.
    /// </summary>
    public IReadOnlyCollection<CustomProperty> CustomProperties { get; init; } = [];
    public required UserMetadata UserMetadata { get; init; }
    public IReadOnlyCollection<ElementDependency> Dependencies { get; init; } = [];
    public IReadOnlyCollection<ElementConnection> Connections { get; init; } = [];
    public BimCompatibilityData BimCompatibility { get; init; } = BimCompatibilityData.CreateDefault();

    /// <summary>
    /// Derived by each subclass from its own members; Validate requires a non-null result.
    /// </summary>
    internal abstract ConstructionAssembly ConstructionAssembly { get; }

    internal virtual void Validate()
    {
        if (Id == Guid.Empty)
        {
            throw new ArgumentException("An element identifier is required.", nameof(Id));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(Name);
        ArgumentNullException.ThrowIfNull(Footprint);
        // The base elevation may be zero or negative, for example -3.0 for a level below ground;
        // it only has to be finite.
        if (!double.IsFinite(BaseElevationMeters))
        {
            throw new ArgumentOutOfRangeException(nameof(BaseElevationMeters));
        }

        // Unlike the base, the height must be strictly positive.
        if (!double.IsFinite(HeightMeters) || HeightMeters <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(HeightMeters));
        }

        ArgumentNullException.ThrowIfNull(ConstructionAssembly);
        ArgumentNullException.ThrowIfNull(StructuralProperties);
        ArgumentNullException.ThrowIfNull(ThermalProperties);
        ArgumentNullException.ThrowIfNull(FireRating);
        ArgumentNullException.ThrowIfNull(UserMetadata);
    }
}
