/*
 * Describes an element's structural role. Load and stress values are optional but must be finite
 * and non-negative when given, a blank system name becomes null, and missing analysis data is
 * replaced by StructuralAnalysisData.Empty.
 */
namespace TordaVel.BuildingModel;

public sealed record StructuralProperties
{
    public StructuralProperties(
        bool isLoadBearing,
        double? designLoadKilonewtons = null,
        double? allowableStressMegapascals = null,
        string? structuralSystem = null,
        StructuralAnalysisData? analysisData = null)
    {
        ValidateOptionalNonNegative(designLoadKilonewtons, nameof(designLoadKilonewtons));
        ValidateOptionalNonNegative(allowableStressMegapascals, nameof(allowableStressMegapascals));

        IsLoadBearing = isLoadBearing;
        DesignLoadKilonewtons = designLoadKilonewtons;
        AllowableStressMegapascals = allowableStressMegapascals;
        StructuralSystem = string.IsNullOrWhiteSpace(structuralSystem) ? null : structuralSystem.Trim();
        AnalysisData = analysisData ?? StructuralAnalysisData.Empty;
    }

    public bool IsLoadBearing { get; }

    public double? DesignLoadKilonewtons { get; }

    public double? AllowableStressMegapascals { get; }

    public string? StructuralSystem { get; }

    public StructuralAnalysisData AnalysisData { get; }

    private static void ValidateOptionalNonNegative(double? value, string parameterName)
    {
        // A null value passes untouched. The IsFinite test is what rejects NaN, because NaN < 0 is
        // false, and it also rejects both infinities.
        if (value is { } actual && (!double.IsFinite(actual) || actual < 0))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
