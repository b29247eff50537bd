/*
 * Serializes an optimization report to bytes in the format that the Format property names.
 */
namespace TordaVel.Estimating;

public interface ICutPatternExporter
{
    string Format { get; }

    byte[] Export(CutListOptimizationReport report);
}
