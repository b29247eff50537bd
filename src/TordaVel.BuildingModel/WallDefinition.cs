/*
 * Holds the input for Wall.Create: position, height, assembly, properties and the collections the
 * new wall starts with. Wall.Create calls Validate first, so required values are checked before
 * Create reads Assembly to size the geometry.
 */
using TordaVel.Geometry;
using TordaVel.Materials;
namespace TordaVel.BuildingModel;
public sealed record WallDefinition
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required Point2D Start { get; init; }
    public required Point2D End { get; init; }
    public required double HeightMeters { get; init; }
    public required WallAssembly Assembly { get; init; }
    public required bool IsLoadBearing { get; init; }
    public required ThermalProperties ThermalProperties { get; init; }
    public required FireRating FireRating { get; init; }
    /// <summary>
    /// Optional collections default to empty rather than null.
    /// </summary>
    public IReadOnlyCollection<CustomProperty> CustomProperties { get; init; } = [];
    public required UserMetadata UserMetadata { get; init; }
    public IReadOnlyCollection<ElementDependency> Dependencies { get; init; } = [];
    public IReadOnlyCollection<ElementConnection> Connections { get; init; } = [];
    public BimCompatibilityData BimCompatibility { get; init; } = BimCompatibilityData.CreateDefault();
    internal void Validate()
    {
        if (Id == Guid.Empty) throw new ArgumentException("A wall identifier is required.", nameof(Id));
        ArgumentException.ThrowIfNullOrWhiteSpace(Name);
        // Start and end points within 1e-9 of each other count as the same point, because the wall
        // would have no length.
        if (Start.DistanceTo(End) <= 1e-9) throw new ArgumentException("Wall start and end points must be distinct.");
        // Rejects NaN, infinities, zero and negative heights.
        if (!double.IsFinite(HeightMeters) || HeightMeters <= 0) throw new ArgumentOutOfRangeException(nameof(HeightMeters));
        ArgumentNullException.ThrowIfNull(Assembly);
        ArgumentNullException.ThrowIfNull(ThermalProperties);
        ArgumentNullException.ThrowIfNull(FireRating);
        ArgumentNullException.ThrowIfNull(UserMetadata);
    }
}
