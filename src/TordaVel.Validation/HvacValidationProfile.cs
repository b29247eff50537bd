/*
 * Holds three HVAC thresholds: a supply-return imbalance fraction, a maximum duct static pressure
 * in pascals and a minimum equipment airflow coverage fraction. The constructor checks all three
 * before assigning any, so an invalid value throws ArgumentOutOfRangeException and no partly set
 * profile exists. ResidentialDefault is built from the parameter defaults.
 */
namespace TordaVel.Validation;

/// <summary>Project-specific HVAC validation thresholds.</summary>
public sealed record HvacValidationProfile
{
    /// <summary>Creates and validates an HVAC validation profile.</summary>
    public HvacValidationProfile(
        double maximumSupplyReturnImbalanceFraction = 0.15d,
        double maximumDuctStaticPressurePascals = 250d,
        double minimumEquipmentAirflowCoverageFraction = 0.9d)
    {
        ValidateFraction(maximumSupplyReturnImbalanceFraction, nameof(maximumSupplyReturnImbalanceFraction));
        ValidatePositive(maximumDuctStaticPressurePascals, nameof(maximumDuctStaticPressurePascals));
        ValidateFraction(minimumEquipmentAirflowCoverageFraction, nameof(minimumEquipmentAirflowCoverageFraction));
        MaximumSupplyReturnImbalanceFraction = maximumSupplyReturnImbalanceFraction;
        MaximumDuctStaticPressurePascals = maximumDuctStaticPressurePascals;
        MinimumEquipmentAirflowCoverageFraction = minimumEquipmentAirflowCoverageFraction;
    }

    /// <summary>The project residential default.</summary>
    public static HvacValidationProfile ResidentialDefault { get; } = new();

    /// <summary>The maximum acceptable supply-return imbalance fraction.</summary>
    public double MaximumSupplyReturnImbalanceFraction { get; }

    /// <summary>The maximum acceptable duct static pressure in pascals.</summary>
    public double MaximumDuctStaticPressurePascals { get; }

    /// <summary>The minimum required equipment airflow coverage fraction.</summary>
    public double MinimumEquipmentAirflowCoverageFraction { get; }

    private static void ValidatePositive(double value, string parameterName)
    {
        // NaN and infinities fail double.IsFinite, and zero is rejected, so the pressure limit
        // must be strictly positive.
        if (!double.IsFinite(value) || value <= 0d)
            throw new ArgumentOutOfRangeException(parameterName);
    }

    private static void ValidateFraction(double value, string parameterName)
    {
        // Both ends are inclusive, so 0 and 1 pass, while 1.5 or NaN throws.
        if (!double.IsFinite(value) || value < 0d || value > 1d)
            throw new ArgumentOutOfRangeException(parameterName);
    }
}
