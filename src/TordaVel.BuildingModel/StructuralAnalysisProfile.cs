/*
 * Holds the design loads, optional limits and default framing spacings for an analysis, and builds
 * ready-made residential presets from configuration settings. The profile constructor checks every
 * number before it assigns anything, so a bad value throws and no half-built profile can exist.
 * Optional text is trimmed, and blank text becomes null. The catalog maps a settings object field
 * by field onto that constructor. Each preset copies the residential default settings, changes a
 * few values and goes through the same mapping.
 */
using TordaVel.Core.Configuration;

namespace TordaVel.BuildingModel;

public sealed record StructuralAnalysisProfile
{
    public StructuralAnalysisProfile(
        string name,
        double floorLiveLoadKilopascals,
        double roofLiveLoadKilopascals,
        double roofDeadLoadKilopascals,
        double floorDeadLoadKilopascals,
        double? snowLoadKilopascals = null,
        double? soilBearingCapacityKilopascals = null,
        double? maximumDeflectionRatio = null,
        string? codeProfile = null,
        string? windExposureCategory = null,
        double defaultStudSpacingMeters = 0.4064,
        double defaultJoistSpacingMeters = 0.4064,
        double defaultRafterSpacingMeters = 0.6096,
        double defaultPierSpacingXMeters = 2.4384,
        double defaultPierSpacingYMeters = 2.4384,
        string? defaultLumberSpecies = null,
        string? defaultLumberGrade = null,
        bool useConservativeDefaults = true)
    {
        // Each failed check throws ArgumentOutOfRangeException naming the parameter. Loads may be
        // zero, but spacings and the deflection ratio must be strictly positive. NaN and
        // infinities fail both kinds of check.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ValidateNonNegative(floorLiveLoadKilopascals, nameof(floorLiveLoadKilopascals));
        ValidateNonNegative(roofLiveLoadKilopascals, nameof(roofLiveLoadKilopascals));
        ValidateNonNegative(roofDeadLoadKilopascals, nameof(roofDeadLoadKilopascals));
        ValidateNonNegative(floorDeadLoadKilopascals, nameof(floorDeadLoadKilopascals));
        ValidateOptionalNonNegative(snowLoadKilopascals, nameof(snowLoadKilopascals));
        ValidateOptionalNonNegative(soilBearingCapacityKilopascals, nameof(soilBearingCapacityKilopascals));
        ValidateOptionalPositive(maximumDeflectionRatio, nameof(maximumDeflectionRatio));
        ValidatePositive(defaultStudSpacingMeters, nameof(defaultStudSpacingMeters));
        ValidatePositive(defaultJoistSpacingMeters, nameof(defaultJoistSpacingMeters));
        ValidatePositive(defaultRafterSpacingMeters, nameof(defaultRafterSpacingMeters));
        ValidatePositive(defaultPierSpacingXMeters, nameof(defaultPierSpacingXMeters));
        ValidatePositive(defaultPierSpacingYMeters, nameof(defaultPierSpacingYMeters));

        Name = name.Trim();
        FloorLiveLoadKilopascals = floorLiveLoadKilopascals;
        RoofLiveLoadKilopascals = roofLiveLoadKilopascals;
        RoofDeadLoadKilopascals = roofDeadLoadKilopascals;
        FloorDeadLoadKilopascals = floorDeadLoadKilopascals;
        SnowLoadKilopascals = snowLoadKilopascals;
        SoilBearingCapacityKilopascals = soilBearingCapacityKilopascals;
        MaximumDeflectionRatio = maximumDeflectionRatio;
        // Blank or whitespace-only text is stored as null rather than an empty string, so callers
        // only need to test for null.
        CodeProfile = string.IsNullOrWhiteSpace(codeProfile) ? null : codeProfile.Trim();
        WindExposureCategory = string.IsNullOrWhiteSpace(windExposureCategory) ? null : windExposureCategory.Trim();
        DefaultStudSpacingMeters = defaultStudSpacingMeters;
        DefaultJoistSpacingMeters = defaultJoistSpacingMeters;
        DefaultRafterSpacingMeters = defaultRafterSpacingMeters;
        DefaultPierSpacingXMeters = defaultPierSpacingXMeters;
        DefaultPierSpacingYMeters = defaultPierSpacingYMeters;
        DefaultLumberSpecies = string.IsNullOrWhiteSpace(defaultLumberSpecies) ? null : defaultLumberSpecies.Trim();
        DefaultLumberGrade = string.IsNullOrWhiteSpace(defaultLumberGrade) ? null : defaultLumberGrade.Trim();
        UseConservativeDefaults = useConservativeDefaults;
    }

    public string Name { get; }

    public double FloorLiveLoadKilopascals { get; }

    public double RoofLiveLoadKilopascals { get; }

    public double RoofDeadLoadKilopascals { get; }

    public double FloorDeadLoadKilopascals { get; }

    public double? SnowLoadKilopascals { get; }

    public double? SoilBearingCapacityKilopascals { get; }

    public double? MaximumDeflectionRatio { get; }

    public string? CodeProfile { get; }

    public string? WindExposureCategory { get; }

    public double DefaultStudSpacingMeters { get; }

    public double DefaultJoistSpacingMeters { get; }

    public double DefaultRafterSpacingMeters { get; }

    public double DefaultPierSpacingXMeters { get; }

    public double DefaultPierSpacingYMeters { get; }

    public string? DefaultLumberSpecies { get; }

    public string? DefaultLumberGrade { get; }

    public bool UseConservativeDefaults { get; }

    /// <summary>
    /// The IsFinite test is needed because NaN compares false with everything, so value &lt; 0
    /// alone would let NaN through.
    /// </summary>
    private static void ValidateNonNegative(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    /// <summary>
    /// Null means the setting is absent and is accepted; a present value must pass the same
    /// non-negative rule as a required load.
    /// </summary>
    private static void ValidateOptionalNonNegative(double? value, string parameterName)
    {
        if (value.HasValue)
        {
            ValidateNonNegative(value.Value, parameterName);
        }
    }

    /// <summary>
    /// Unlike the load checks, zero fails here: a ratio of 0 throws, a ratio of 360 passes, and
    /// null passes.
    /// </summary>
    private static void ValidateOptionalPositive(double? value, string parameterName)
    {
        if (value.HasValue && (!double.IsFinite(value.Value) || value.Value <= 0))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    private static void ValidatePositive(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}

public static class StructuralAnalysisProfileCatalog
{
    /// <summary>
    /// The settings are passed by position, so they must follow the constructor's parameter order.
    /// Most of them are doubles, so swapping two of them would still compile. Invalid settings make
    /// the constructor throw here.
    /// </summary>
    public static StructuralAnalysisProfile FromSettings(StructuralAnalysisProfileSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return new StructuralAnalysisProfile(
            settings.Name,
            settings.FloorLiveLoadKilopascals,
            settings.RoofLiveLoadKilopascals,
            settings.RoofDeadLoadKilopascals,
            settings.FloorDeadLoadKilopascals,
            settings.SnowLoadKilopascals,
            settings.SoilBearingCapacityKilopascals,
            settings.MaximumDeflectionRatio,
            settings.CodeProfile,
            settings.WindExposureCategory,
            settings.DefaultStudSpacingMeters,
            settings.DefaultJoistSpacingMeters,
            settings.DefaultRafterSpacingMeters,
            settings.DefaultPierSpacingXMeters,
            settings.DefaultPierSpacingYMeters,
            settings.DefaultLumberSpecies,
            settings.DefaultLumberGrade,
            settings.UseConservativeDefaults);
    }

    /// <summary>
    /// Static initializers run in textual order, so these presets are built before BuiltInProfiles.
    /// An invalid value in the default settings makes the first use of this class throw a
    /// TypeInitializationException.
    /// </summary>
    public static StructuralAnalysisProfile ResidentialDefault { get; } =
        FromSettings(StructuralAnalysisProfileSettings.ResidentialDefault);

    /// <summary>
    /// The with expression copies the default settings and overrides only the name, snow load and
    /// code profile; every other value comes from the default.
    /// </summary>
    public static StructuralAnalysisProfile ModerateSnowResidential { get; } =
        FromSettings(StructuralAnalysisProfileSettings.ResidentialDefault with
        {
            Name = "Moderate Snow Residential",
            SnowLoadKilopascals = 1.44,
            CodeProfile = "generic-residential-snow"
        });

    /// <summary>
    /// This copies the default settings in the same way and overrides only the name, the two pier
    /// spacings and the code profile, so the loads match the default.
    /// </summary>
    public static StructuralAnalysisProfile RaisedFloorResidential { get; } =
        FromSettings(StructuralAnalysisProfileSettings.ResidentialDefault with
        {
            Name = "Raised Floor Residential",
            DefaultPierSpacingXMeters = 1.8288,
            DefaultPierSpacingYMeters = 1.8288,
            CodeProfile = "generic-residential-raised-floor"
        });

    /// <summary>
    /// This must stay after the three presets: placed above them, it would capture null entries,
    /// because their initializers would not yet have run.
    /// </summary>
    public static IReadOnlyList<StructuralAnalysisProfile> BuiltInProfiles { get; } =
    [
        ResidentialDefault,
        ModerateSnowResidential,
        RaisedFloorResidential
    ];
}
