/*
 * Catalogue entry for one material: identity, a cost in a currency, optional physical and thermal
 * figures, a waste allowance and environmental data. The constructor runs every check first and
 * then stores trimmed text and normalised values, so instances are always valid and immutable.
 * Optional text and nested data are normalised on the way in: a blank fire rating becomes null,
 * and a missing environmental record becomes a default one.
 */
namespace TordaVel.Materials;

public sealed record MaterialDefinition
{
    public MaterialDefinition(
        Guid id,
        string sku,
        string description,
        string manufacturer,
        MaterialCategory category,
        MaterialUnit unit,
        decimal unitCost,
        string currencyCode,
        double? densityKgPerCubicMeter = null,
        MaterialCoverage? coverage = null,
        double? weightKgPerUnit = null,
        double wasteFactor = 0,
        double? rValue = null,
        string? fireRating = null,
        int? lifeExpectancyYears = null,
        EnvironmentalData? environmentalData = null,
        bool isUserDefined = false)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A material identifier is required.", nameof(id));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(sku);
        ArgumentException.ThrowIfNullOrWhiteSpace(description);
        ArgumentException.ThrowIfNullOrWhiteSpace(manufacturer);
        ArgumentNullException.ThrowIfNull(category);

        // Zero is allowed, so a material can be listed at no cost; decimal keeps prices exact.
        if (unitCost < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(unitCost));
        }

        ValidateCurrency(currencyCode);
        // Density and weight must be strictly above zero when given, while the R-value below may
        // be zero; null means the figure is absent.
        ValidateOptionalPositive(densityKgPerCubicMeter, nameof(densityKgPerCubicMeter));
        ValidateOptionalPositive(weightKgPerUnit, nameof(weightKgPerUnit));
        // A fraction from 0 to 1 inclusive; NaN and infinities fail the IsFinite test.
        if (!double.IsFinite(wasteFactor) || wasteFactor < 0 || wasteFactor > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(wasteFactor));
        }

        ValidateOptionalNonNegative(rValue, nameof(rValue));
        if (lifeExpectancyYears.HasValue && lifeExpectancyYears.Value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(lifeExpectancyYears));
        }

        Id = id;
        Sku = sku.Trim();
        Description = description.Trim();
        Manufacturer = manufacturer.Trim();
        Category = category;
        Unit = unit;
        UnitCost = unitCost;
        // Checked above but stored upper-cased, so " eur " passes the check as "eur" and is kept
        // as "EUR".
        CurrencyCode = currencyCode.Trim().ToUpperInvariant();
        DensityKgPerCubicMeter = densityKgPerCubicMeter;
        Coverage = coverage;
        WeightKgPerUnit = weightKgPerUnit;
        WasteFactor = wasteFactor;
        RValue = rValue;
        // Blank or whitespace-only ratings collapse to null, so readers need only test for null.
        FireRating = string.IsNullOrWhiteSpace(fireRating) ? null : fireRating.Trim();
        LifeExpectancyYears = lifeExpectancyYears;
        // Substituting an all-defaults instance means this property is never null.
        EnvironmentalData = environmentalData ?? new EnvironmentalData();
        IsUserDefined = isUserDefined;
    }

    public Guid Id { get; }

    public string Sku { get; }

    public string Description { get; }

    /// <summary>
    /// Alias for Description; it is computed, so it adds nothing to record equality.
    /// </summary>
    public string Name => Description;

    public string Manufacturer { get; }

    public MaterialCategory Category { get; }

    public MaterialUnit Unit { get; }

    public decimal UnitCost { get; }

    public string CurrencyCode { get; }

    public double? DensityKgPerCubicMeter { get; }

    public MaterialCoverage? Coverage { get; }

    public double? WeightKgPerUnit { get; }

    public double WasteFactor { get; }

    public double? RValue { get; }

    public string? FireRating { get; }

    public int? LifeExpectancyYears { get; }

    public EnvironmentalData EnvironmentalData { get; }

    public bool IsUserDefined { get; }

    private static void ValidateCurrency(string currencyCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(currencyCode);
        var candidate = currencyCode.Trim();
        // Only the shape is checked: exactly three ASCII letters after trimming, in either case.
        // The code is not looked up in any list, so "XYZ" passes.
        if (candidate.Length != 3 || candidate.Any(character => !char.IsAsciiLetter(character)))
        {
            throw new ArgumentException(
                "Currency must be a three-letter ISO 4217 code.",
                nameof(currencyCode));
        }
    }

    private static void ValidateOptionalPositive(double? value, string parameterName)
    {
        // The property pattern binds only a non-null value, so null skips the check entirely.
        if (value is { } candidate && (!double.IsFinite(candidate) || candidate <= 0))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    private static void ValidateOptionalNonNegative(double? value, string parameterName)
    {
        if (value is { } candidate && (!double.IsFinite(candidate) || candidate < 0))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
