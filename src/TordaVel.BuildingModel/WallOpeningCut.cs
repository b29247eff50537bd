/*
 * Describes one opening's position and size along a host wall. It rejects an empty element id,
 * non-finite values, a width or height of zero or less, and a negative distance, sill or
 * clearance. Clearance defaults to 0.1 m and is the gap that WallGeometry requires from the wall
 * ends and from other openings.
 */
namespace TordaVel.BuildingModel;

/// <summary>
/// As a record with only get-only properties, two cuts holding the same values compare equal.
/// </summary>
public sealed record WallOpeningCut
{
    public WallOpeningCut(
        Guid openingElementId,
        double distanceFromStartMeters,
        double widthMeters,
        double heightMeters,
        double sillHeightMeters,
        double requiredClearanceMeters = 0.1)
    {
        if (openingElementId == Guid.Empty)
        {
            throw new ArgumentException(
                "An opening element identifier is required.",
                nameof(openingElementId));
        }

        ValidateNonNegative(distanceFromStartMeters, nameof(distanceFromStartMeters));
        ValidatePositive(widthMeters, nameof(widthMeters));
        ValidatePositive(heightMeters, nameof(heightMeters));
        ValidateNonNegative(sillHeightMeters, nameof(sillHeightMeters));
        ValidateNonNegative(requiredClearanceMeters, nameof(requiredClearanceMeters));

        OpeningElementId = openingElementId;
        DistanceFromStartMeters = distanceFromStartMeters;
        WidthMeters = widthMeters;
        HeightMeters = heightMeters;
        SillHeightMeters = sillHeightMeters;
        RequiredClearanceMeters = requiredClearanceMeters;
    }

    public Guid OpeningElementId { get; }

    public double DistanceFromStartMeters { get; }

    public double WidthMeters { get; }

    public double HeightMeters { get; }

    public double SillHeightMeters { get; }

    public double RequiredClearanceMeters { get; }

    private static void ValidatePositive(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    /// <summary>
    /// Zero passes here, unlike in ValidatePositive, so a sill of zero or no clearance is allowed.
    /// </summary>
    private static void ValidateNonNegative(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
