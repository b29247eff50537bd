/*
 * Validates and stores thermal values. Resistance is required, while the U-value and thermal mass
 * are optional and are checked by ValidateNonNegative only when present.
 */
namespace TordaVel.BuildingModel;

public sealed record ThermalProperties
{
    public ThermalProperties(
        double thermalResistance,
        double? uValue = null,
        double? thermalMassKilojoulesPerKelvin = null)
    {
        ValidateNonNegative(thermalResistance, nameof(thermalResistance));

        if (uValue is { } actualUValue)
        {
            ValidateNonNegative(actualUValue, nameof(uValue));
        }

        if (thermalMassKilojoulesPerKelvin is { } actualThermalMass)
        {
            ValidateNonNegative(actualThermalMass, nameof(thermalMassKilojoulesPerKelvin));
        }

        ThermalResistance = thermalResistance;
        UValue = uValue;
        ThermalMassKilojoulesPerKelvin = thermalMassKilojoulesPerKelvin;
    }

    public double ThermalResistance { get; }

    public double? UValue { get; }

    public double? ThermalMassKilojoulesPerKelvin { get; }

    private static void ValidateNonNegative(double value, string parameterName)
    {
        // Rejects NaN and both infinities as well as negatives. Zero is accepted, and so is -0.0,
        // because it does not compare below zero.
        if (!double.IsFinite(value) || value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
