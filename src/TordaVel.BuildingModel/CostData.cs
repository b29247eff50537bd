/*
 * Holds one validated cost breakdown. The constructor rejects negative amounts and any currency
 * that is not three letters, normalizes the currency and the optional cost code, and stores the
 * results in get-only properties, so every instance has passed these checks.
 */
namespace TordaVel.BuildingModel;

public sealed record CostData
{
    public CostData(
        decimal materialCost,
        decimal laborCost,
        decimal equipmentCost,
        decimal overheadCost,
        string currencyCode,
        string? costCode = null)
    {
        if (materialCost < decimal.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(materialCost));
        }

        if (laborCost < decimal.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(laborCost));
        }

        if (equipmentCost < decimal.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(equipmentCost));
        }

        if (overheadCost < decimal.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(overheadCost));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(currencyCode);
        // Trimming and upper-casing happen before the length and letter test, so ' usd ' becomes
        // 'USD' and passes, while 'US$' fails the letter test.
        var normalizedCurrency = currencyCode.Trim().ToUpperInvariant();

        if (normalizedCurrency.Length != 3 || normalizedCurrency.Any(character => character is < 'A' or > 'Z'))
        {
            throw new ArgumentException(
                "Currency must be a three-letter ISO 4217 code.",
                nameof(currencyCode));
        }

        MaterialCost = materialCost;
        LaborCost = laborCost;
        EquipmentCost = equipmentCost;
        OverheadCost = overheadCost;
        CurrencyCode = normalizedCurrency;
        CostCode = string.IsNullOrWhiteSpace(costCode) ? null : costCode.Trim();
    }

    public decimal MaterialCost { get; }

    public decimal LaborCost { get; }

    public decimal EquipmentCost { get; }

    public decimal OverheadCost { get; }

    public string CurrencyCode { get; }

    public string? CostCode { get; }

    /// <summary>
    /// Summed on every read, e.g. 100 + 40 + 10 + 5 gives 155. Decimal addition throws
    /// OverflowException rather than wrapping if the sum exceeds decimal.MaxValue.
    /// </summary>
    public decimal Total => MaterialCost + LaborCost + EquipmentCost + OverheadCost;
}
