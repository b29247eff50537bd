/*
 * Holds a thermal zone's trimmed name with cooling and heating setpoints in degrees Celsius. The
 * name must contain visible text and both setpoints must be finite, but no range or ordering is
 * enforced, so negative values and a heating setpoint above the cooling one are both accepted.
 */
namespace TordaVel.BuildingModel;

/// <summary>
/// Defines HVAC thermal-zone data used by space classification and engineering assignment.
/// </summary>
public sealed record HvacZoneData
{
    /// <summary>
    /// Defines HVAC thermal-zone data used by space classification and engineering assignment.
    /// </summary>
    /// <param name="name">Defines the zone name.</param>
    /// <param name="targetCoolingTemperatureCelsius">Defines the intended cooling setpoint.</param>
    /// <param name="targetHeatingTemperatureCelsius">Defines the intended heating setpoint.</param>
    public HvacZoneData(
        string name,
        double targetCoolingTemperatureCelsius = 23.9,
        double targetHeatingTemperatureCelsius = 20.0)
    {
        // Null throws ArgumentNullException, and empty or whitespace-only text throws
        // ArgumentException, before the setpoints are examined.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // Only NaN and infinities are refused; omitting both setpoints yields the defaults of 23.9
        // for cooling and 20.0 for heating.
        if (!double.IsFinite(targetCoolingTemperatureCelsius))
        {
            throw new ArgumentOutOfRangeException(nameof(targetCoolingTemperatureCelsius));
        }

        if (!double.IsFinite(targetHeatingTemperatureCelsius))
        {
            throw new ArgumentOutOfRangeException(nameof(targetHeatingTemperatureCelsius));
        }

        Name = name.Trim();
        TargetCoolingTemperatureCelsius = targetCoolingTemperatureCelsius;
        TargetHeatingTemperatureCelsius = targetHeatingTemperatureCelsius;
    }

    /// <summary>
    /// Gets the zone name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the intended cooling setpoint in degrees Celsius.
    /// </summary>
    public double TargetCoolingTemperatureCelsius { get; }

    /// <summary>
    /// Gets the intended heating setpoint in degrees Celsius.
    /// </summary>
    public double TargetHeatingTemperatureCelsius { get; }
}
