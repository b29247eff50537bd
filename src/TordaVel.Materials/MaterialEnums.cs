/*
 * Enumerations for measurement units, quantity take-off bases and moisture ratings.
 */
namespace TordaVel.Materials;

public enum MeasurementUnit
{
    CubicMeter,
    SquareMeter,
    LinearMeter,
    Each,
    Kilogram
}

public enum QuantityBasis
{
    GrossArea,
    NetArea,
    LinearLength,
    Count
}

public enum MoistureResistanceClass
{
    /// <summary>
    /// As the zero member, this is the default for an unset rating.
    /// </summary>
    Unspecified,
    Dry,
    Damp,
    Wet,
    Submerged
}
