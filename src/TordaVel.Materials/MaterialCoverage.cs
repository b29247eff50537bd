/*
 * Records how much one unit of a material covers, as a quantity in the given unit; a quantity that
 * is zero, negative, NaN or infinite throws.
 */
namespace TordaVel.Materials;

public sealed record MaterialCoverage
{
    public MaterialCoverage(double quantity, MeasurementUnit unit)
    {
        if (!double.IsFinite(quantity) || quantity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(quantity));
        }

        Quantity = quantity;
        Unit = unit;
    }

    public double Quantity { get; }

    public MeasurementUnit Unit { get; }
}
