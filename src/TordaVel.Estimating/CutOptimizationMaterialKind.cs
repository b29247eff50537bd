/*
 * Names the two kinds of stock that cut planning handles: linear stock and sheet goods.
 */
namespace TordaVel.Estimating;

public enum CutOptimizationMaterialKind
{
    LinearStock,
    SheetGood,
}
