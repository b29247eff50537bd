/*
 * Runs a caller's calculation on each element the tracker reports as changed, then marks the
 * tracker clean. Ids missing from the document are returned as deleted instead of recalculated. A
 * separate profiler measures elapsed time and managed heap change around one action.
 */
using System.Linq;

namespace TordaVel.BuildingModel;

public sealed record RecalculationResult(
    int ProcessedElements,
    IReadOnlyCollection<Guid> DeletedElementIds)
{
}

public sealed class IncrementalRecalculationService
{
    private BuildingModelDocument _document;
    private DirtyObjectTracker _dirtyTracker;

    public IncrementalRecalculationService(BuildingModelDocument document, DirtyObjectTracker tracker)
    {
        _document = document;
        _dirtyTracker = tracker;
    }

    public RecalculationResult ProcessDirtyElements(Action<BuildingElement> recalculate)
    {
        ArgumentNullException.ThrowIfNull(recalculate);
        var dirtyElements = _dirtyTracker.DirtyElements.ToArray();
        var deleted = new List<Guid>();
        foreach (var change in dirtyElements)
        {
            // Deletion is judged by the document's current contents, not by the recorded change
            // kind.
            if (!_document.Contains(change.ElementId))
            {
                deleted.Add(change.ElementId);
                continue;
            }

            recalculate(_document.Get(change.ElementId));
        }

        // This is reached only after every callback returns, so if recalculate throws, the dirty
        // set is kept.
        _dirtyTracker.MarkClean();
        return new RecalculationResult(dirtyElements.Length - deleted.Count, deleted);
    }
}

public sealed record PerformanceProfile(
    string Name,
    TimeSpan Elapsed,
    long ManagedMemoryBeforeBytes,
    long ManagedMemoryAfterBytes,
    long ManagedMemoryDeltaBytes);

public sealed class PerformanceProfiler : IPerformanceProfiler
{
    public PerformanceProfile Measure(string name, Action action)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(action);
        // A full collection runs before each reading, so live memory is compared and the delta can
        // be negative.
        var before = GC.GetTotalMemory(forceFullCollection: true);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        action();
        stopwatch.Stop();
        var after = GC.GetTotalMemory(forceFullCollection: true);
        return new PerformanceProfile(name.Trim(), stopwatch.Elapsed, before, after, after - before);
    }
}
