/*
 * Turns a length in metres into display text, either as feet and inches with a reduced
 * power-of-two fraction or as plain metres. The constructor fixes the unit system, the fraction
 * denominator and the zero-feet rule, and Format picks the path. The architectural path rounds
 * once to whole fraction units, then splits them into feet, inches and a fraction.
 */
using System.Globalization;

namespace TordaVel.Drawing;

/// <summary>Formats architectural dimensions internally in metres, never UI-control units.</summary>
public sealed record DimensionUnitFormat
{
    public DimensionUnitFormat(DimensionUnitSystem unitSystem = DimensionUnitSystem.Architectural,
        int fractionalInchDenominator = 16, bool suppressZeroFeet = false)
    {
        // x & (x - 1) clears the lowest set bit, so it is zero only for powers of two. For
        // example, 16 & 15 is 0 and passes, while 12 & 11 is 8 and throws. A value of 1 is
        // accepted and leaves no fraction at all.
        if (fractionalInchDenominator <= 0 || (fractionalInchDenominator & (fractionalInchDenominator - 1)) != 0)
        {
            throw new ArgumentException("Fractional inch denominator must be a positive power of two.",
                nameof(fractionalInchDenominator));
        }

        UnitSystem = unitSystem;
        FractionalInchDenominator = fractionalInchDenominator;
        SuppressZeroFeet = suppressZeroFeet;
    }

    public DimensionUnitSystem UnitSystem { get; }
    public int FractionalInchDenominator { get; }
    public bool SuppressZeroFeet { get; }

    /// <summary>
    /// Any system other than Architectural prints metres with up to three decimals in invariant
    /// culture, so 2.5 becomes "2.5 m".
    /// </summary>
    public string Format(double meters) => UnitSystem switch
    {
        DimensionUnitSystem.Architectural => FormatArchitectural(meters),
        _ => meters.ToString("0.###", CultureInfo.InvariantCulture) + " m"
    };

    private string FormatArchitectural(double meters)
    {
        if (!double.IsFinite(meters)) throw new ArgumentOutOfRangeException(nameof(meters));
        // The sign is taken apart from the magnitude, so -1 m prints as -3'-3 3/8".
        string negative = meters < 0 ? "-" : string.Empty;
        // Example at 16: 1 m is 39.37 in, times 16 gives 629.92, which rounds to 630. Then 630 /
        // 192 is 3 feet, and the remaining 54 units are 3 inches and 6/16, printed as 3'-3 3/8".
        long total = (long)Math.Round(Math.Abs(meters) / MeasurementInputParser.MetersPerInch * FractionalInchDenominator,
            MidpointRounding.AwayFromZero);
        long feet = total / (12 * FractionalInchDenominator);
        long remainderUnits = total % (12 * FractionalInchDenominator);
        long wholeInches = remainderUnits / FractionalInchDenominator;
        long numerator = remainderUnits % FractionalInchDenominator;
        if (numerator == FractionalInchDenominator)
        {
            wholeInches++;
            numerator = 0;
        }
        if (wholeInches == 12)
        {
            feet++;
            wholeInches = 0;
        }

        string fraction = numerator == 0 ? string.Empty : " " + Reduce(numerator, FractionalInchDenominator);
        // With SuppressZeroFeet, 0.1 m (63 sixteenths) prints as 3 15/16" instead of 0'-3 15/16".
        return feet == 0 && SuppressZeroFeet
            ? $"{negative}{wholeInches}{fraction}\""
            : $"{negative}{feet}'-{wholeInches}{fraction}\"";
    }

    private static string Reduce(long numerator, long denominator)
    {
        long divisor = GreatestCommonDivisor(numerator, denominator);
        return $"{numerator / divisor}/{denominator / divisor}";
    }

    /// <summary>
    /// Euclid's algorithm: for 6 and 16 the pairs go (16,6), (6,4), (4,2), (2,0), giving 2, so
    /// Reduce turns 6/16 into 3/8.
    /// </summary>
    private static long GreatestCommonDivisor(long first, long second)
    {
        while (second != 0)
        {
            long value = first % second;
            first = second;
            second = value;
        }

        return Math.Abs(first);
    }
}
