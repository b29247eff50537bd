/*
 * Each stock board or sheet carries its own cut plan and computes used and waste amounts on
 * demand; reusable offcuts count as neither used nor waste.
 */
namespace TordaVel.Estimating;

public sealed record LinearStockBoard(
    int BoardNumber,
    string MaterialSku,
    double StockLengthMeters,
    IReadOnlyList<AssignedLinearCut> Cuts,
    IReadOnlyList<LinearOffcut> Offcuts)
{
    /// <summary>
    /// Sums only the assigned cut lengths, leaving out kerf and offcuts; for example, cuts of 1.2
    /// and 0.8 give 2.0.
    /// </summary>
    public double UsedLengthMeters => Cuts.Sum(cut => cut.LengthMeters);

    /// <summary>
    /// Not a constructor parameter, so it stays 0 unless set in an object initializer.
    /// </summary>
    public double KerfLossMeters { get; init; }

    /// <summary>
    /// For example, offcuts of 0.3 (reusable) and 0.1 (not reusable) with 0.02 of kerf give 0.12.
    /// </summary>
    public double WasteLengthMeters => Offcuts
        .Where(offcut => !offcut.IsReusable)
        .Sum(offcut => offcut.LengthMeters) + KerfLossMeters;
}

public sealed record LinearOffcut(double LengthMeters, bool IsReusable);

public sealed record SheetStockPanel(
    int SheetNumber,
    string MaterialSku,
    double WidthMeters,
    double LengthMeters,
    IReadOnlyList<PanelPlacement> Placements,
    IReadOnlyList<SheetOffcut> Offcuts)
{
    public double Area => WidthMeters * LengthMeters;

    /// <summary>
    /// Multiplies each placement's own width and length; X and Y do not affect the sum.
    /// </summary>
    public double UsedArea => Placements.Sum(placement => placement.WidthMeters * placement.LengthMeters);

    public double WasteArea => Offcuts
        .Where(offcut => !offcut.IsReusable)
        .Sum(offcut => offcut.Area);
}

public sealed record PanelPlacement(
    double X,
    double Y,
    double WidthMeters,
    double LengthMeters,
    string Source);

public sealed record SheetOffcut(double WidthMeters, double LengthMeters, bool IsReusable)
{
    public double Area => WidthMeters * LengthMeters;
}
