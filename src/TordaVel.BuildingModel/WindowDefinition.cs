/*
 * Holds the input for creating a window: identity, name, position along the wall, sill, clearance,
 * assembly, and thermal, fire, custom, user and BIM data. Window.Create calls Validate before
 * using any of these values.
 */
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

public sealed record WindowDefinition
{
    public required Guid Id { get; init; }

    public required string Name { get; init; }

    public required double DistanceFromWallStartMeters { get; init; }

    public required double SillHeightMeters { get; init; }

    /// <summary>
    /// Defaults to 0.10 m. It becomes the RequiredClearanceMeters of the window's cut.
    /// </summary>
    public double MinimumClearanceMeters { get; init; } = 0.10d;

    public required WindowAssembly Assembly { get; init; }

    public required ThermalProperties ThermalProperties { get; init; }

    public required FireRating FireRating { get; init; }

    /// <summary>
    /// Defaults to an empty collection, so an unset value is never null.
    /// </summary>
    public IReadOnlyCollection<CustomProperty> CustomProperties { get; init; }
        = [];

    public required UserMetadata UserMetadata { get; init; }

    public BimCompatibilityData BimCompatibility { get; init; } =
        BimCompatibilityData.CreateDefault();

    /// <summary>
    /// Checks run in order, and the first failure throws. Guid.Empty is rejected as an id, and a
    /// null or whitespace name is rejected. Distance, sill and clearance must be finite and zero or
    /// more, so a sill of 0 passes but NaN does not. Assembly, thermal properties, fire rating and
    /// user metadata must not be null.
    /// </summary>
    internal void Validate()
    {
        if (Id == Guid.Empty)
        {
            throw new ArgumentException(
                "A window identifier is required.",
                nameof(Id));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(Name);

        if (!double.IsFinite(DistanceFromWallStartMeters) ||
            DistanceFromWallStartMeters < 0d)
        {
            throw new ArgumentOutOfRangeException(
                nameof(DistanceFromWallStartMeters));
        }

        if (!double.IsFinite(SillHeightMeters) ||
            SillHeightMeters < 0d)
        {
            throw new ArgumentOutOfRangeException(
                nameof(SillHeightMeters));
        }

        if (!double.IsFinite(MinimumClearanceMeters) ||
            MinimumClearanceMeters < 0d)
        {
            throw new ArgumentOutOfRangeException(
                nameof(MinimumClearanceMeters));
        }

        ArgumentNullException.ThrowIfNull(Assembly);
        ArgumentNullException.ThrowIfNull(ThermalProperties);
        ArgumentNullException.ThrowIfNull(FireRating);
        ArgumentNullException.ThrowIfNull(UserMetadata);
    }
}
