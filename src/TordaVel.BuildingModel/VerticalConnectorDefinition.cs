/*
 * An immutable input record that gathers everything VerticalConnectorElement.Create needs.
 * Validate checks it before any geometry or cost is built. Required members must be set in the
 * initializer, while CustomProperties defaults to empty and BimCompatibility defaults to an
 * IfcTransportElement mapping.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

public sealed record VerticalConnectorDefinition
{
    public required Guid Id { get; init; }

    public required string Name { get; init; }

    public required Polygon Footprint { get; init; }

    public required double BaseElevationMeters { get; init; }

    public required double HeightMeters { get; init; }

    public required VerticalConnectorKind ConnectorKind { get; init; }

    public required Guid SourceLevelId { get; init; }

    public required Guid TargetLevelId { get; init; }

    public required VerticalConnectorAssembly Assembly { get; init; }

    public required StructuralProperties StructuralProperties { get; init; }

    public required ThermalProperties ThermalProperties { get; init; }

    public required FireRating FireRating { get; init; }

    public IReadOnlyCollection<CustomProperty> CustomProperties { get; init; } = [];

    public required UserMetadata UserMetadata { get; init; }

    public BimCompatibilityData BimCompatibility { get; init; } =
        new("1.0", null, "IfcTransportElement", null, null);

    internal void Validate()
    {
        // Checks run in order and the first failure throws, so a definition with both an empty Id
        // and a blank Name reports only the Id.
        if (Id == Guid.Empty)
        {
            throw new ArgumentException("An element identifier is required.", nameof(Id));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(Name);
        ArgumentNullException.ThrowIfNull(Footprint);
        // Base elevation may be zero or negative but must be finite. Height must be finite and
        // above zero, so a height of 0 or NaN throws ArgumentOutOfRangeException.
        if (!double.IsFinite(BaseElevationMeters))
        {
            throw new ArgumentOutOfRangeException(nameof(BaseElevationMeters));
        }

        if (!double.IsFinite(HeightMeters) || HeightMeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(HeightMeters));
        }

        if (SourceLevelId == Guid.Empty)
        {
            throw new ArgumentException("A source level is required.", nameof(SourceLevelId));
        }

        if (TargetLevelId == Guid.Empty)
        {
            throw new ArgumentException("A target level is required.", nameof(TargetLevelId));
        }

        if (SourceLevelId == TargetLevelId)
        {
            throw new ArgumentException("A vertical connector must span two different levels.",
                nameof(TargetLevelId));
        }

        // The required modifier only forces these members to be assigned, not to be non-null, so
        // explicit null checks are still needed.
        ArgumentNullException.ThrowIfNull(Assembly);
        ArgumentNullException.ThrowIfNull(StructuralProperties);
        ArgumentNullException.ThrowIfNull(ThermalProperties);
        ArgumentNullException.ThrowIfNull(FireRating);
        ArgumentNullException.ThrowIfNull(UserMetadata);
    }
}
