/*
 * Contract for timing a named action and returning a PerformanceProfile.
 */
namespace TordaVel.BuildingModel;

public interface IPerformanceProfiler
{
    PerformanceProfile Measure(string name, Action action);
}
