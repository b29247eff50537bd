/*
 * Immutable inputs for cut planning: sheet pieces to cut, and stock lengths and sheet sizes with
 * optional costs, all in meters.
 */
namespace TordaVel.Estimating;

public sealed record SheetCutDemand(
    string MaterialSku,
    string Description,
    double WidthMeters,
    double LengthMeters,
    int Quantity,
    Guid? MaterialId = null,
    string? Source = null);

public sealed record StockLengthOption(
    double LengthMeters,
    decimal UnitCost = 0m)
{
    /// <summary>
    /// Multiplies feet by 0.3048, so 8 feet becomes 2.4384 m.
    /// </summary>
    public static StockLengthOption FromFeet(double feet, decimal unitCost = 0m)
        => new(feet * 0.3048, unitCost);
}

public sealed record SheetStockOption(
    double WidthMeters,
    double LengthMeters,
    decimal UnitCost = 0m)
{
    public double Area => WidthMeters * LengthMeters;

    /// <summary>
    /// A 4 by 8 foot sheet: 1.2192 m by 2.4384 m.
    /// </summary>
    public static SheetStockOption FourByEightFeet(decimal unitCost = 0m)
        => new(1.2192, 2.4384, unitCost);
}
