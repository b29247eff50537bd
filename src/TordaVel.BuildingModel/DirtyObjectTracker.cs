/*
 * Records which elements changed since the last clean point, with each element's plan bounds
 * before and after the change. The constructor snapshots every element's bounds and subscribes to
 * the document's Changed event, so each later event updates one entry keyed by element id. A
 * Restored event instead updates the whole set, flagging vanished ids as deleted and every
 * present element as modified. Callers read DirtyElements or DirtyBounds, then call MarkClean,
 * which empties the set and re-snapshots bounds.
 */
using System.Linq;
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

public sealed class DirtyObjectTracker
{
    private readonly BuildingModelDocument document;
    /// <summary>
    /// Last plan bounds seen per element id; this is the "previous" side of that id's next change.
    /// </summary>
    private readonly Dictionary<Guid, BoundingBox> knownBounds = new();
    private readonly Dictionary<Guid, DirtyElement> dirty = new();

    public DirtyObjectTracker(BuildingModelDocument document)
    {
        this.document = document ?? throw new ArgumentNullException(nameof(document));
        foreach (var element in document.Elements)
        {
            knownBounds[element.Id] = ElementBounds.PlanBounds(element);
        }

        document.Changed += OnDocumentChanged;
    }

    public IReadOnlyCollection<DirtyElement> DirtyElements => dirty.Values.ToArray();

    /// <summary>
    /// Keeps both sides of each change and drops the null sides of added or deleted elements, so
    /// the areas cover where an element was and where it is now.
    /// </summary>
    public IReadOnlyCollection<BoundingBox> DirtyBounds =>
        dirty.Values
            .SelectMany(change => new[] { change.PreviousBounds, change.CurrentBounds })
            .OfType<BoundingBox>()
            .ToArray();

    public void MarkClean()
    {
        dirty.Clear();
        knownBounds.Clear();
        foreach (var element in document.Elements)
        {
            knownBounds[element.Id] = ElementBounds.PlanBounds(element);
        }
    }

    private void OnDocumentChanged(object? sender, BuildingModelChangedEventArgs change)
    {
        if (change.Kind == BuildingModelChangeKind.Restored)
        {
            MarkAllDirty();
            return;
        }

        // previousBounds stays null for an id never recorded, such as a newly added element.
        var previousBounds = PreviousBounds(change.ElementId, knownBounds.GetValueOrDefault(change.ElementId));
        var currentBounds = document.Contains(change.ElementId)
            ? ElementBounds.PlanBounds(document.Get(change.ElementId))
            : null;
        if (currentBounds is null)
        {
            knownBounds.Remove(change.ElementId);
        }
        else
        {
            knownBounds[change.ElementId] = currentBounds;
        }

        // A later event for the same id replaces this entry but keeps its previous bounds, so they
        // are those at the last MarkClean.
        dirty[change.ElementId] = new DirtyElement(change.ElementId, change.Kind, previousBounds, currentBounds);
    }

    private void MarkAllDirty()
    {
        var currentIds = document.Elements.Select(element => element.Id).ToHashSet();
        // Ids known before the restore but absent now become Deleted entries carrying only their
        // old bounds.
        foreach (var removed in knownBounds.Where(pair => !currentIds.Contains(pair.Key)).ToArray())
        {
            dirty[removed.Key] = new DirtyElement(removed.Key, BuildingModelChangeKind.Deleted, PreviousBounds(removed.Key, removed.Value), null);
            knownBounds.Remove(removed.Key);
        }

        foreach (var element in document.Elements)
        {
            var bounds = ElementBounds.PlanBounds(element);
            // Present elements keep their bounds from the last MarkClean as previous bounds, so
            // DirtyBounds covers both their old and current positions.
            dirty[element.Id] = new DirtyElement(element.Id, BuildingModelChangeKind.Modified, PreviousBounds(element.Id, knownBounds.GetValueOrDefault(element.Id)), bounds);
            knownBounds[element.Id] = bounds;
        }
    }

    /// <summary>
    /// An element already dirty keeps the previous bounds of its first change since the last
    /// MarkClean; any other element takes the given known bounds.
    /// </summary>
    private BoundingBox? PreviousBounds(Guid elementId, BoundingBox? knownPrevious) =>
        dirty.TryGetValue(elementId, out var earlier) ? earlier.PreviousBounds : knownPrevious;
}
