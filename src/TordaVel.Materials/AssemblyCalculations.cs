/*
 * Two immutable records used in estimating: one holds a material's required quantity as a base
 * amount plus waste, and the other holds a cost split into material and labour in one currency.
 * Each constructor runs all its checks before it sets any property, so any instance that is built
 * satisfies those checks.
 */
namespace TordaVel.Materials;

public sealed record MaterialRequirement
{
    public MaterialRequirement(
        Guid materialId,
        MeasurementUnit unit,
        double baseQuantity,
        double wasteQuantity = 0)
    {
        if (materialId == Guid.Empty)
        {
            throw new ArgumentException("A material identifier is required.", nameof(materialId));
        }

        ValidateQuantity(baseQuantity, nameof(baseQuantity));
        ValidateQuantity(wasteQuantity, nameof(wasteQuantity));

        MaterialId = materialId;
        Unit = unit;
        BaseQuantity = baseQuantity;
        WasteQuantity = wasteQuantity;
    }

    public Guid MaterialId { get; }

    public MeasurementUnit Unit { get; }

    public double BaseQuantity { get; }

    public double WasteQuantity { get; }

    /// <summary>
    /// Computed on read and not stored, so it takes no part in record equality; for example, a base
    /// of 10 and waste of 1.5 give 11.5.
    /// </summary>
    public double TotalQuantity => BaseQuantity + WasteQuantity;

    private static void ValidateQuantity(double value, string parameterName)
    {
        // IsFinite rejects NaN and infinities; a plain less-than-zero test would let NaN through
        // because NaN compares false.
        if (!double.IsFinite(value) || value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}

public sealed record AssemblyCostBreakdown
{
    public AssemblyCostBreakdown(
        decimal materialCost,
        decimal laborCost,
        string currencyCode)
    {
        if (materialCost < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(materialCost));
        }

        if (laborCost < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(laborCost));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(currencyCode);

        MaterialCost = materialCost;
        LaborCost = laborCost;
        // Stored trimmed and upper-cased, so " usd " becomes "USD".
        CurrencyCode = currencyCode.Trim().ToUpperInvariant();
    }

    public decimal MaterialCost { get; }

    public decimal LaborCost { get; }

    public string CurrencyCode { get; }

    /// <summary>
    /// Sum of the two parts, for example 120.50 material plus 80 labour gives 200.50; decimal keeps
    /// the cents exact.
    /// </summary>
    public decimal Total => MaterialCost + LaborCost;
}
