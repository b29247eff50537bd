namespace TordaVel.Core.Configuration;

/// <summary>
/// A structural analysis profile as stored in settings, in kilopascals and meters. The initial
/// values are the residential default (40 psf floor live, 10 psf floor dead, 20 psf roof live,
/// 15 psf roof dead, 16 in studs and joists, 24 in rafters, 8 ft piers).
/// </summary>
public sealed record StructuralAnalysisProfileSettings
{
    public static StructuralAnalysisProfileSettings ResidentialDefault { get; } = new();

    public string Name { get; init; } = "Residential Default";

    public string? CodeProfile { get; init; } = "generic-residential";

    public double FloorLiveLoadKilopascals { get; init; } = 1.92;

    public double FloorDeadLoadKilopascals { get; init; } = 0.48;

    public double RoofLiveLoadKilopascals { get; init; } = 0.96;

    public double RoofDeadLoadKilopascals { get; init; } = 0.72;

    public double? SnowLoadKilopascals { get; init; }

    public string? WindExposureCategory { get; init; } = "B";

    public double? SoilBearingCapacityKilopascals { get; init; } = 71.8;

    public double? MaximumDeflectionRatio { get; init; } = 360;

    public double DefaultStudSpacingMeters { get; init; } = 0.4064;

    public double DefaultJoistSpacingMeters { get; init; } = 0.4064;

    public double DefaultRafterSpacingMeters { get; init; } = 0.6096;

    public double DefaultPierSpacingXMeters { get; init; } = 2.4384;

    public double DefaultPierSpacingYMeters { get; init; } = 2.4384;

    public string? DefaultLumberSpecies { get; init; }

    public string? DefaultLumberGrade { get; init; }

    public bool UseConservativeDefaults { get; init; } = true;
}
