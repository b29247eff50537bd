/*
 * Pins down how typed lengths become meters and how meters are written back as text. The tests
 * cover the metric and architectural systems, refusing bad input, the feet-inch-fraction format,
 * and a format-then-parse round trip.
 */
using TordaVel.Drawing;

namespace TordaVel.Tests.Drawing;

public sealed class MeasurementTests
{
    /// <summary>
    /// Worked conversions at 0.0254 m per inch: 5' 6 1/2" is 66.5 in, or 1.6891 m. 12' is 144 in,
    /// or 3.6576 m. 7 in is 0.1778 m. The comparison holds to six decimal places.
    /// </summary>
    [Theory]
    [InlineData("2500 mm", DimensionUnitSystem.Metric, 2.5)]
    [InlineData("2.5 m", DimensionUnitSystem.Metric, 2.5)]
    [InlineData("5' 6 1/2\"", DimensionUnitSystem.Architectural, 1.6891)]
    [InlineData("12'", DimensionUnitSystem.Architectural, 3.6576)]
    [InlineData("7 in", DimensionUnitSystem.Architectural, 0.1778)]
    public void Typed_lengths_parse_to_meters(string text, DimensionUnitSystem system, double meters)
    {
        Assert.True(MeasurementInputParser.TryParse(text, system, out double parsed));
        Assert.Equal(meters, parsed, 6);
    }

    /// <summary>
    /// TryParse wants a strictly positive, well-formed length, so empty text, zero, a negative
    /// number, words and a zero-denominator fraction all fail. TryParseSigned lets negatives and
    /// zero through.
    /// </summary>
    [Fact]
    public void Blank_zero_negative_and_malformed_lengths_are_refused_unless_signed()
    {
        Assert.False(MeasurementInputParser.TryParse("", DimensionUnitSystem.Metric, out _));
        Assert.False(MeasurementInputParser.TryParse("0", DimensionUnitSystem.Metric, out _));
        Assert.False(MeasurementInputParser.TryParse("-2", DimensionUnitSystem.Metric, out _));
        Assert.False(MeasurementInputParser.TryParse("five feet", DimensionUnitSystem.Architectural, out _));
        Assert.False(MeasurementInputParser.TryParse("1/0\"", DimensionUnitSystem.Architectural, out _));

        Assert.True(MeasurementInputParser.TryParseSigned("-2.5 m", DimensionUnitSystem.Metric, out double negative));
        Assert.Equal(-2.5, negative);
        Assert.True(MeasurementInputParser.TryParseSigned("0'-0\"", DimensionUnitSystem.Architectural, out double zero));
        Assert.Equal(0, zero);
    }

    [Fact]
    public void Lengths_format_as_feet_inches_and_fractions_or_as_meters()
    {
        // One meter is about 39.37 in, which is 3 ft and 3.37 in, shown as 3 3/8. The sign is
        // carried in front for -1. A tenth of a meter is about 3.94 in, and suppressZeroFeet
        // leaves off the 0 ft part. The constructor refuses a fractional denominator of 12.
        Assert.Equal("3'-3 3/8\"", new DimensionUnitFormat().Format(1));
        Assert.Equal("-3'-3 3/8\"", new DimensionUnitFormat().Format(-1));
        Assert.Equal("3 15/16\"", new DimensionUnitFormat(suppressZeroFeet: true).Format(0.1));
        Assert.Equal("1'-0\"", new DimensionUnitFormat().Format(0.3048));
        Assert.Equal("2.5 m", new DimensionUnitFormat(DimensionUnitSystem.Metric).Format(2.5));
        Assert.Throws<ArgumentException>(() => new DimensionUnitFormat(fractionalInchDenominator: 12));
    }

    [Fact]
    public void Formatted_feet_and_inches_parse_back_to_the_same_length()
    {
        // 1.6891 m is exactly 66.5 in, so it formats with a half-inch fraction and parses back to
        // the same length within four decimals.
        string text = new DimensionUnitFormat().Format(1.6891);

        Assert.True(MeasurementInputParser.TryParse(text, DimensionUnitSystem.Architectural, out double meters));
        Assert.Equal(1.6891, meters, 4);
    }
}
