/*
 * Runs cut-list optimization synchronously, turning one request into one report.
 */
namespace TordaVel.Estimating;

public interface ICutListOptimizationEngine
{
    CutListOptimizationReport Optimize(CutListOptimizationRequest request);
}
