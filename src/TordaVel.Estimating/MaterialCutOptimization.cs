/*
 * Holds one material's cut-optimization result: quantities required, purchased and wasted, the
 * stock boards or sheets used, and costs that may be unknown.
 */
namespace TordaVel.Estimating;

public sealed record MaterialCutOptimization(
    string MaterialSku,
    string Description,
    CutOptimizationMaterialKind MaterialKind,
    double RequiredQuantity,
    double PurchasedQuantity,
    double WasteQuantity,
    double WastePercentage,
    decimal? NaiveCost,
    decimal? OptimizedCost,
    decimal? Savings,
    IReadOnlyList<LinearStockBoard> Boards,
    IReadOnlyList<SheetStockPanel> Sheets);
