/*
 * Holds environmental figures for a material, all optional, with zero or false defaults so that a
 * blank instance is valid. The constructor checks that every number is finite and in range, and
 * that any declaration link is an absolute web address, then stores the values unchanged.
 */
namespace TordaVel.Materials;

public sealed record EnvironmentalData
{
    public EnvironmentalData(
        double embodiedCarbonKgCo2ePerUnit = 0,
        double recycledContentFraction = 0,
        double vocGramsPerLiter = 0,
        bool isRenewable = false,
        string? epdUri = null)
    {
        ValidateNonNegative(embodiedCarbonKgCo2ePerUnit, nameof(embodiedCarbonKgCo2ePerUnit));
        // A fraction, so 0.35 means 35 percent; both ends of the 0 to 1 range are allowed.
        if (!double.IsFinite(recycledContentFraction) || recycledContentFraction < 0 || recycledContentFraction > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(recycledContentFraction));
        }

        ValidateNonNegative(vocGramsPerLiter, nameof(vocGramsPerLiter));
        // Uri.Scheme comes back lower-case, so an upper-case scheme still passes. An empty string
        // is not null and fails parsing. The original string is what gets stored.
        if (epdUri is not null && (!Uri.TryCreate(epdUri, UriKind.Absolute, out var parsedUri) ||
            parsedUri.Scheme is not ("http" or "https")))
        {
            throw new ArgumentException(
                "EPD URI must be an absolute HTTP or HTTPS URI.",
                nameof(epdUri));
        }

        EmbodiedCarbonKgCo2ePerUnit = embodiedCarbonKgCo2ePerUnit;
        RecycledContentFraction = recycledContentFraction;
        VocGramsPerLiter = vocGramsPerLiter;
        IsRenewable = isRenewable;
        EpdUri = epdUri;
    }

    public double EmbodiedCarbonKgCo2ePerUnit { get; }

    public double RecycledContentFraction { get; }

    public double VocGramsPerLiter { get; }

    public bool IsRenewable { get; }

    public string? EpdUri { get; }

    private static void ValidateNonNegative(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
