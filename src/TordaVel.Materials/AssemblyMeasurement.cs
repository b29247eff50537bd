/*
 * The measured size of one assembly instance: its gross face area, the area taken by openings, its
 * linear length and a count. Resolve picks the figure a component's quantity basis names; the net
 * area is the gross area less openings, never below zero.
 */
namespace TordaVel.Materials;

public sealed record AssemblyMeasurement
{
    public AssemblyMeasurement(
        double grossArea,
        double openingArea,
        double linearLength,
        double count = 1)
    {
        ValidateNonNegative(grossArea, nameof(grossArea));
        ValidateNonNegative(openingArea, nameof(openingArea));
        ValidateNonNegative(linearLength, nameof(linearLength));
        ValidateNonNegative(count, nameof(count));

        GrossArea = grossArea;
        OpeningArea = openingArea;
        LinearLength = linearLength;
        Count = count;
    }

    public double GrossArea { get; }

    public double OpeningArea { get; }

    public double LinearLength { get; }

    public double Count { get; }

    public double NetArea => Math.Max(0, GrossArea - OpeningArea);

    public double Resolve(QuantityBasis basis) => basis switch
    {
        QuantityBasis.GrossArea => GrossArea,
        QuantityBasis.NetArea => NetArea,
        QuantityBasis.LinearLength => LinearLength,
        QuantityBasis.Count => Count,
        _ => throw new ArgumentOutOfRangeException(nameof(basis))
    };

    private static void ValidateNonNegative(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
