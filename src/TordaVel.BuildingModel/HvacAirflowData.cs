/*
 * Holds a design airflow and static pressure pair that is checked at construction, so both values
 * are always finite and at least zero. Both values go through one shared check that throws
 * ArgumentOutOfRangeException with the offending parameter name, and static pressure defaults to
 * zero when omitted.
 */
namespace TordaVel.BuildingModel;

/// <summary>
/// Defines design airflow and static pressure data for an HVAC element.
/// </summary>
public sealed record HvacAirflowData
{
    /// <summary>
    /// Defines design airflow and static pressure data for an HVAC element.
    /// </summary>
    /// <param name="designAirflowCubicFeetPerMinute">Defines the design airflow in cubic feet per minute.</param>
    /// <param name="designStaticPressurePascals">Defines the design static pressure in pascals.</param>
    public HvacAirflowData(
        double designAirflowCubicFeetPerMinute,
        double designStaticPressurePascals = 0)
    {
        ValidateNonNegative(
            designAirflowCubicFeetPerMinute,
            nameof(designAirflowCubicFeetPerMinute));

        // The default of zero passes this check, so callers may supply only airflow.
        ValidateNonNegative(
            designStaticPressurePascals,
            nameof(designStaticPressurePascals));

        DesignAirflowCubicFeetPerMinute = designAirflowCubicFeetPerMinute;
        DesignStaticPressurePascals = designStaticPressurePascals;
    }

    /// <summary>
    /// Gets the design airflow in cubic feet per minute.
    /// </summary>
    public double DesignAirflowCubicFeetPerMinute { get; }

    /// <summary>
    /// Gets the design static pressure in pascals.
    /// </summary>
    public double DesignStaticPressurePascals { get; }

    private static void ValidateNonNegative(double value, string parameterName)
    {
        // NaN and infinities fail IsFinite and negatives fail the comparison, while exactly zero
        // is accepted.
        if (!double.IsFinite(value) || value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
