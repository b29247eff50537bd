/*
 * Holds the pricing inputs of an estimate as immutable records and answers rate lookups against
 * them. EstimateRate pairs a cost with an EstimateRateKey made of a category and a unit.
 * PricingScenario copies labor and equipment rates into dictionaries keyed by that value-equal
 * key, so a lookup built from a category and unit finds the same entry. Every input is checked in
 * the constructors, so any scenario that exists holds non-negative costs, rates in [0, 1), waste
 * factors in [0, 1] and a three-letter upper-case currency. Callers read costs through the Resolve
 * methods, which return null or zero when nothing is configured.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.Estimating;

/// <summary>
/// Positional record, so two keys with the same category and unit are equal and hash alike; the
/// rate dictionaries and the Resolve lookups depend on that.
/// </summary>
public sealed record EstimateRateKey(QuantityTakeoffCategory Category, MeasurementUnit Unit);

public sealed record EstimateRate
{
    public EstimateRate(
        QuantityTakeoffCategory category,
        MeasurementUnit unit,
        decimal unitCost,
        string description)
        : this(new EstimateRateKey(category, unit), unitCost, description)
    {
    }

    /// <summary>
    /// A zero cost is accepted and only negatives are rejected; the description must contain
    /// non-whitespace text and is stored trimmed.
    /// </summary>
    public EstimateRate(EstimateRateKey key, decimal unitCost, string description)
    {
        if (unitCost < 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(unitCost));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(description);

        Key = key ?? throw new ArgumentNullException(nameof(key));
        UnitCost = unitCost;
        Description = description.Trim();
    }

    public EstimateRateKey Key { get; }

    public decimal UnitCost { get; }

    public string Description { get; }
}

public sealed record MaterialPriceOverride
{
    /// <summary>
    /// Identifies a material by ID, by SKU or by both, and at least one must be present; a
    /// whitespace-only SKU counts as absent and is stored as null.
    /// </summary>
    public MaterialPriceOverride(
        Guid? materialId,
        string? sku,
        MeasurementUnit unit,
        decimal unitCost)
    {
        if (materialId is null && string.IsNullOrWhiteSpace(sku))
        {
            throw new ArgumentException("A material ID or SKU is required.");
        }

        // A null ID passes this check and only an explicit Guid.Empty is refused, so an override
        // given by SKU alone must pass null here.
        if (materialId == Guid.Empty)
        {
            throw new ArgumentException("Material ID cannot be empty.", nameof(materialId));
        }

        if (unitCost < 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(unitCost));
        }

        MaterialId = materialId;
        Sku = string.IsNullOrWhiteSpace(sku) ? null : sku.Trim();
        Unit = unit;
        UnitCost = unitCost;
    }

    public Guid? MaterialId { get; }

    public string? Sku { get; }

    public MeasurementUnit Unit { get; }

    public decimal UnitCost { get; }
}

/// <summary>
/// Immutable pricing inputs applied on top of the shared quantity takeoff.
/// Labor, equipment, waste, tax, markup, and supplier decisions live here rather
/// than in TordaVel.Materials, which remains a vendor-neutral quantity engine.
/// </summary>
public sealed record PricingScenario
{
    /// <summary>
    /// Built once in the constructor from copies of the caller's input, so later changes to the
    /// passed collections don't reach the scenario.
    /// </summary>
    private readonly IReadOnlyDictionary<EstimateRateKey, EstimateRate> laborRates;
    private readonly IReadOnlyDictionary<EstimateRateKey, EstimateRate> equipmentRates;
    private readonly IReadOnlyDictionary<QuantityTakeoffCategory, double> additionalWasteFactors;
    private readonly IReadOnlyList<MaterialPriceOverride> materialOverrides;

    public PricingScenario(
        string name,
        string currencyCode,
        IEnumerable<EstimateRate>? laborRates = null,
        IEnumerable<EstimateRate>? equipmentRates = null,
        IEnumerable<MaterialPriceOverride>? materialOverrides = null,
        IReadOnlyDictionary<QuantityTakeoffCategory, double>? additionalWasteFactors = null,
        decimal salesTaxRate = 0m,
        decimal markupRate = 0m,
        decimal profitMarginRate = 0m,
        Guid? supplierId = null,
        string? supplierName = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ValidateCurrency(currencyCode);
        // Tax, markup and margin must lie in [0, 1): 0.0825 passes, while 1 or a negative value
        // throws before any property is set.
        ValidateRate(salesTaxRate, nameof(salesTaxRate));
        ValidateRate(markupRate, nameof(markupRate));
        ValidateRate(profitMarginRate, nameof(profitMarginRate));

        Name = name.Trim();
        // Trimmed and upper-cased only after validation has passed, so " usd " is stored as "USD".
        CurrencyCode = currencyCode.Trim().ToUpperInvariant();
        this.laborRates = CopyRates(laborRates ?? []);
        this.equipmentRates = CopyRates(equipmentRates ?? []);
        this.materialOverrides = (materialOverrides ?? []).ToArray();
        this.additionalWasteFactors = new Dictionary<QuantityTakeoffCategory, double>(
            additionalWasteFactors ?? new Dictionary<QuantityTakeoffCategory, double>()).AsReadOnly();

        // Each factor must be finite and within [0, 1] inclusive, unlike the tax and markup rates,
        // which exclude 1; NaN and infinities are refused.
        foreach (var factor in this.additionalWasteFactors.Values)
        {
            if (!double.IsFinite(factor) || factor is < 0d or > 1d)
            {
                throw new ArgumentOutOfRangeException(nameof(additionalWasteFactors));
            }
        }

        SalesTaxRate = salesTaxRate;
        MarkupRate = markupRate;
        ProfitMarginRate = profitMarginRate;
        SupplierId = supplierId;
        SupplierName = string.IsNullOrWhiteSpace(supplierName) ? null : supplierName.Trim();
    }

    public string Name { get; }

    public string CurrencyCode { get; }

    public IReadOnlyDictionary<EstimateRateKey, EstimateRate> LaborRates => laborRates;

    public IReadOnlyDictionary<EstimateRateKey, EstimateRate> EquipmentRates => equipmentRates;

    public IReadOnlyCollection<MaterialPriceOverride> MaterialOverrides => materialOverrides;

    public IReadOnlyDictionary<QuantityTakeoffCategory, double> AdditionalWasteFactors =>
        additionalWasteFactors;

    public decimal SalesTaxRate { get; }

    public decimal MarkupRate { get; }

    public decimal ProfitMarginRate { get; }

    public Guid? SupplierId { get; }

    public string? SupplierName { get; }

    /// <summary>
    /// Returns null rather than zero when no rate exists for the exact category and unit pair, so a
    /// caller can tell a missing rate from a configured zero. A rate stored under another unit of
    /// the same category isn't found.
    /// </summary>
    public decimal? ResolveLaborUnitCost(QuantityTakeoffCategory category, MeasurementUnit unit)
    {
        return laborRates.TryGetValue(new EstimateRateKey(category, unit), out var rate)
            ? rate.UnitCost
            : null;
    }

    public decimal? ResolveEquipmentUnitCost(QuantityTakeoffCategory category, MeasurementUnit unit)
    {
        return equipmentRates.TryGetValue(new EstimateRateKey(category, unit), out var rate)
            ? rate.UnitCost
            : null;
    }

    /// <summary>
    /// An absent category means no extra waste, so 0 is returned instead of null.
    /// </summary>
    public double ResolveAdditionalWasteFactor(QuantityTakeoffCategory category)
    {
        return additionalWasteFactors.TryGetValue(category, out var factor) ? factor : 0d;
    }

    public decimal? ResolveMaterialOverride(
        Guid? materialId,
        string? sku,
        MeasurementUnit unit)
    {
        // Takes the first override, in input order, that has the requested unit and matches either
        // by non-null ID or by SKU ignoring case. For example, an override with SKU "ab-1" in Each
        // answers a lookup for "AB-1" in Each. A null ID or SKU in the lookup never matches,
        // because only non-null candidate values are compared. Returns null when nothing matches.
        return materialOverrides.FirstOrDefault(candidate =>
            candidate.Unit == unit &&
            ((candidate.MaterialId is not null && candidate.MaterialId == materialId) ||
             (candidate.Sku is not null &&
              string.Equals(candidate.Sku, sku, StringComparison.OrdinalIgnoreCase))))
            ?.UnitCost;
    }

    /// <summary>
    /// Rejects null entries and any second rate with the same category and unit, so each key maps
    /// to exactly one rate; the message names the clashing pair.
    /// </summary>
    private static IReadOnlyDictionary<EstimateRateKey, EstimateRate> CopyRates(
        IEnumerable<EstimateRate> rates)
    {
        var result = new Dictionary<EstimateRateKey, EstimateRate>();
        foreach (var rate in rates)
        {
            ArgumentNullException.ThrowIfNull(rate);
            if (!result.TryAdd(rate.Key, rate))
            {
                throw new ArgumentException(
                    $"Duplicate rate for {rate.Key.Category} {rate.Key.Unit}.");
            }
        }

        return result.AsReadOnly();
    }

    private static void ValidateCurrency(string currencyCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(currencyCode);
        var normalized = currencyCode.Trim();
        // Checks shape only: exactly three ASCII letters, in either case, after trimming. Digits,
        // symbols and non-ASCII letters fail.
        if (normalized.Length != 3 || normalized.Any(character => !char.IsAsciiLetter(character)))
        {
            throw new ArgumentException(
                "Currency must be a three-letter ISO 4217 code.",
                nameof(currencyCode));
        }
    }

    private static void ValidateRate(decimal value, string parameterName)
    {
        if (value is < 0m or >= 1m)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    /// <summary>
    /// Built once when the type is first initialized, through the same constructor, so these rates
    /// get the same checks as any other input. Categories without an equipment entry here resolve
    /// to a null equipment cost.
    /// </summary>
    public static PricingScenario ResidentialDefault { get; } = new(
        name: "Residential Default",
        currencyCode: "USD",
        laborRates:
        [
            // Framing is priced through its physical framing member, never
            // through the vertical frame wall itself. Pricing both would
            // double count the same installed work.
            new EstimateRate(QuantityTakeoffCategory.Studs, MeasurementUnit.LinearMeter, 1.25m, "Framing labor"),
            new EstimateRate(QuantityTakeoffCategory.Headers, MeasurementUnit.LinearMeter, 1.50m, "Header installation labor"),
            new EstimateRate(QuantityTakeoffCategory.Plates, MeasurementUnit.LinearMeter, 1.10m, "Plate installation labor"),
            new EstimateRate(QuantityTakeoffCategory.Drywall, MeasurementUnit.SquareMeter, 60.00m, "Drywall installation labor"),
            new EstimateRate(QuantityTakeoffCategory.Insulation, MeasurementUnit.CubicMeter, 35.00m, "Insulation installation labor"),
            new EstimateRate(QuantityTakeoffCategory.Siding, MeasurementUnit.SquareMeter, 8.00m, "Siding installation labor"),
            new EstimateRate(QuantityTakeoffCategory.Trim, MeasurementUnit.LinearMeter, 2.00m, "Trim labor"),
            new EstimateRate(QuantityTakeoffCategory.Doors, MeasurementUnit.Each, 85.00m, "Door installation labor"),
            new EstimateRate(QuantityTakeoffCategory.Windows, MeasurementUnit.Each, 120.00m, "Window installation labor"),
            new EstimateRate(QuantityTakeoffCategory.Sealants, MeasurementUnit.LinearMeter, 0.75m, "Sealant labor"),
            new EstimateRate(QuantityTakeoffCategory.Flashing, MeasurementUnit.LinearMeter, 1.00m, "Flashing labor"),
            new EstimateRate(QuantityTakeoffCategory.Concrete, MeasurementUnit.CubicMeter, 45.00m, "Concrete placement labor"),
            new EstimateRate(QuantityTakeoffCategory.Rebar, MeasurementUnit.Kilogram, 0.65m, "Rebar placement labor"),
            new EstimateRate(QuantityTakeoffCategory.Gravel, MeasurementUnit.CubicMeter, 18.00m, "Gravel placement labor"),
            new EstimateRate(QuantityTakeoffCategory.Excavation, MeasurementUnit.CubicMeter, 16.00m, "Excavation labor"),
            new EstimateRate(QuantityTakeoffCategory.Fill, MeasurementUnit.CubicMeter, 12.00m, "Backfill labor"),
            new EstimateRate(QuantityTakeoffCategory.AnchorBolts, MeasurementUnit.Each, 4.00m, "Anchor bolt labor"),
            new EstimateRate(QuantityTakeoffCategory.VaporBarrier, MeasurementUnit.SquareMeter, 1.50m, "Vapor barrier labor"),
            new EstimateRate(QuantityTakeoffCategory.Roofing, MeasurementUnit.SquareMeter, 9.00m, "Roofing labor"),
            new EstimateRate(QuantityTakeoffCategory.Paint, MeasurementUnit.SquareMeter, 2.00m, "Painting labor"),
            new EstimateRate(QuantityTakeoffCategory.Flooring, MeasurementUnit.SquareMeter, 7.00m, "Flooring labor")
        ],
        equipmentRates:
        [
            new EstimateRate(QuantityTakeoffCategory.Concrete, MeasurementUnit.CubicMeter, 12.00m, "Concrete equipment"),
            new EstimateRate(QuantityTakeoffCategory.Excavation, MeasurementUnit.CubicMeter, 9.00m, "Excavation equipment"),
            new EstimateRate(QuantityTakeoffCategory.Fill, MeasurementUnit.CubicMeter, 5.00m, "Backfill equipment"),
            new EstimateRate(QuantityTakeoffCategory.Roofing, MeasurementUnit.SquareMeter, 1.00m, "Roofing equipment"),
            new EstimateRate(QuantityTakeoffCategory.Flooring, MeasurementUnit.SquareMeter, 0.50m, "Flooring equipment")
        ],
        salesTaxRate: 0.0825m,
        markupRate: 0.10m,
        profitMarginRate: 0.08m);
}
