namespace TordaVel.Estimating;

/// <summary>
/// Represents a supplier-priced cabinet bid built by matching generated cabinet
/// element dimensions against a supplier catalog.
/// </summary>
/// <remarks>
/// Every line carries the generated cabinet dimensions and the supplier SKU/cost
/// that priced it. Lines without a cost carry null cost fields.
/// </remarks>
public sealed record CabinetCostReport(
    string SupplierName,
    string CurrencyCode,
    IReadOnlyCollection<CabinetCostLine> Lines)
{
    /// <summary>
    /// Gets the total cost across all lines, or <c>null</c> when any line
    /// carries no cost.
    /// </summary>
    public decimal? Total =>
        Lines.Any(line => !line.TotalCost.HasValue)
            ? null
            : Lines.Sum(line => line.TotalCost!.Value);
}

/// <summary>
/// A single generated cabinet priced from a supplier catalog, carrying generated
/// dimensions, the matched SKU, and unit/total cost.
/// </summary>
public sealed record CabinetCostLine(
    Guid ElementId,
    string CabinetName,
    string CabinetType,
    double WidthMeters,
    double DepthMeters,
    double HeightMeters,
    string SupplierSku,
    string SupplierDescription,
    decimal? UnitCost,
    decimal? TotalCost,
    string CurrencyCode,
    string MatchStatus);
