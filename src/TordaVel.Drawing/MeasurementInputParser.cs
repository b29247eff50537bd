/*
 * Converts typed lengths into meters. Metric text is a plain number with an optional m or mm
 * suffix, and every other unit system goes through a feet, inches and fraction pattern. TryParse
 * accepts only finite positive lengths. TryParseSigned builds on it to allow a leading minus and
 * an explicit zero.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TordaVel.Drawing;

public static partial class MeasurementInputParser
{
    internal const double MetersPerInch = 0.0254;

    public static bool TryParse(string text, DimensionUnitSystem unitSystem, out double meters)
    {
        meters = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        if (unitSystem == DimensionUnitSystem.Metric)
        {
            // mm is tested before m because text such as "12mm" also ends in m. The flag is kept
            // so the value can be scaled afterwards.
            var suffixMillimeters = trimmed.EndsWith("mm", StringComparison.OrdinalIgnoreCase);
            if (suffixMillimeters)
            {
                trimmed = trimmed[..^2].Trim();
            }
            else if (trimmed.EndsWith("m", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed[..^1].Trim();
            }

            // Current culture is tried first so a comma decimal works where the user's culture
            // uses one, with invariant as the fallback for dot decimals.
            if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
                && !double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return false;
            }

            // For example, "2500 mm" gives 2500 / 1000 = 2.5, and both "2.5" and "2.5 m" give 2.5.
            // Zero and negative values return false.
            meters = suffixMillimeters ? value / 1000 : value;
            return double.IsFinite(meters) && meters > 0;
        }

        // Feet, inches and a whole-number fraction are each optional. They may be separated by
        // spaces or one hyphen and followed by an inch mark or "in".
        var match = ArchitecturalPattern().Match(trimmed);
        if (!match.Success)
        {
            return false;
        }

        var feet = ParseNumber(match.Groups["feet"].Value);
        var inches = ParseNumber(match.Groups["inches"].Value);
        var numerator = ParseNumber(match.Groups["numerator"].Value);
        var denominator = ParseNumber(match.Groups["denominator"].Value);
        // A zero denominator is rejected only when there is a numerator. A zero numerator skips
        // the fraction, so "0/0" counts as nothing.
        if (numerator > 0 && denominator <= 0)
        {
            return false;
        }

        // For example, "5' 6 1/2\"" gives (5 × 12 + 6 + 0.5) × 0.0254 = 1.6891 m. Digit strings
        // too large for a double end up rejected by the IsFinite check.
        meters = (feet * 12 + inches + (numerator > 0 ? numerator / denominator : 0)) * MetersPerInch;
        return double.IsFinite(meters) && meters > 0;
    }

    public static bool TryParseSigned(string text, DimensionUnitSystem unitSystem, out double meters)
    {
        meters = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        var sign = 1.0;
        if (trimmed.StartsWith("-", StringComparison.Ordinal))
        {
            sign = -1;
            trimmed = trimmed[1..].TrimStart();
        }

        // Unit marks, hyphens and spaces are stripped so that inputs like "0 mm" or "0'-0\"" reduce to a
        // bare zero. TryParse would reject these as not positive, so here they succeed with meters
        // left at 0.
        var nonSignZero = trimmed.Replace("mm", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("in", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("m", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("\"", string.Empty, StringComparison.Ordinal)
            .Replace("'", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Trim();
        if ((double.TryParse(nonSignZero, NumberStyles.Float, CultureInfo.CurrentCulture, out var zeroCandidate) && zeroCandidate == 0)
            || (double.TryParse(nonSignZero, NumberStyles.Float, CultureInfo.InvariantCulture, out zeroCandidate) && zeroCandidate == 0))
        {
            return true;
        }

        // Only one leading minus counts as the sign, and the rest must pass TryParse, so "-2.5 m"
        // gives -2.5.
        if (!TryParse(trimmed, unitSystem, out var magnitude))
        {
            return false;
        }

        meters = sign * magnitude;
        return true;
    }

    /// <summary>
    /// Empty optional groups count as 0. Matched groups hold only digits and dots, so the invariant
    /// culture reads them as the pattern intends.
    /// </summary>
    private static double ParseNumber(string value)
        => string.IsNullOrWhiteSpace(value) ? 0 : double.Parse(value, CultureInfo.InvariantCulture);

    [GeneratedRegex(
        @"^\s*(?:(?<feet>\d+(?:\.\d+)?)\s*')?\s*-?\s*(?:(?<inches>\d+(?:\.\d+)?)\s*)?(?:(?<numerator>\d+)\s*/\s*(?<denominator>\d+))?\s*(?:""|in)?\s*$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ArchitecturalPattern();
}
