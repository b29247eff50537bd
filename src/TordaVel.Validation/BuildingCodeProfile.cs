/*
 * Holds the limits the code-profile rules compare against, in metres, square metres, kilopascals
 * and rise over run. GenericResidential carries typical residential values and is the profile the
 * engine falls back to; other profiles are copies made with a with-expression.
 */
namespace TordaVel.Validation;

public sealed record BuildingCodeProfile
{
    public static BuildingCodeProfile GenericResidential { get; } = new();

    public string Id { get; init; } = "generic-residential";

    public double MaximumStudSpacingMeters { get; init; } = 0.6096;

    public double MinimumRoomAreaSquareMeters { get; init; } = 6.5;

    public double MinimumRoomWidthMeters { get; init; } = 2.134;

    public double MinimumHallwayWidthMeters { get; init; } = 0.914;

    public double MinimumDoorClearanceMeters { get; init; } = 0.813;

    public double MinimumEgressWindowAreaSquareMeters { get; init; } = 0.53;

    public double MinimumEgressWindowWidthMeters { get; init; } = 0.508;

    public double MinimumEgressWindowHeightMeters { get; init; } = 0.61;

    public double MaximumEgressWindowSillHeightMeters { get; init; } = 1.118;

    public double MinimumWallThicknessMeters { get; init; } = 0.089;

    public double MinimumCeilingHeightMeters { get; init; } = 2.134;

    public double MinimumRoofPitchRisePerRun { get; init; } = 2d / 12d;

    public double MinimumFlatRoofDrainageSlope { get; init; } = 0.0208;

    public double MaximumFloorJoistSpacingMeters { get; init; } = 0.6096;

    public double MaximumUnsupportedFloorSpanMeters { get; init; } = 4.5;

    public double MinimumFoundationDepthMeters { get; init; } = 0.305;

    public double MinimumFoundationFootingWidthMeters { get; init; } = 0.305;

    public double MinimumFoundationBearingCapacityKpa { get; init; } = 72;

    public bool RequireFoundationFrostDepth { get; init; }
}
