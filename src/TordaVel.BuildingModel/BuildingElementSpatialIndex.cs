/*
 * Indexes building elements on a square grid over their plan bounds for fast area lookups. Each
 * indexed element keeps the bounds and cell list it had when added, and a reverse map lists the
 * ids in each cell. AddOrUpdate removes any old entry first, so the two maps stay in step, and
 * Remove drops cell sets that become empty. Query collects candidates from the cells under a
 * search box, then filters them by exact bounds intersection and removes duplicates.
 * ApplyDirtyChanges brings the index up to date from a tracker's change list.
 */
using TordaVel.Geometry;
using System.Linq;

namespace TordaVel.BuildingModel;

public sealed class BuildingElementSpatialIndex
{
    /// <summary>
    /// Cell side length in the same units as the bounds; the constructor guarantees it is finite
    /// and positive.
    /// </summary>
    private readonly double cellSize;
    private readonly Dictionary<Guid, IndexedElement> elements = new();
    /// <summary>
    /// Reverse of each IndexedElement's Cells; a cell key exists only while its set is non-empty.
    /// </summary>
    private readonly Dictionary<GridCell, HashSet<Guid>> cells = new();

    public BuildingElementSpatialIndex(double cellSizeMeters = 10)
    {
        // Rejects NaN, infinity, zero and negatives, because ToCell divides by this value.
        if (!double.IsFinite(cellSizeMeters) || cellSizeMeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(cellSizeMeters));
        }

        cellSize = cellSizeMeters;
    }

    public int Count => elements.Count;

    public void Rebuild(IEnumerable<BuildingElement> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        elements.Clear();
        cells.Clear();
        foreach (var element in source)
        {
            AddOrUpdate(element);
        }
    }

    public void ApplyDirtyChanges(BuildingModelDocument document, IEnumerable<DirtyElement> dirtyElements)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(dirtyElements);
        foreach (var change in dirtyElements)
        {
            // Whether the id is in the document now, not the change kind, decides between
            // re-indexing and removal.
            if (document.Contains(change.ElementId))
            {
                AddOrUpdate(document.Get(change.ElementId));
            }
            else
            {
                Remove(change.ElementId);
            }
        }
    }

    public void AddOrUpdate(BuildingElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Clears cell memberships from the old bounds; for an unknown id this does nothing.
        Remove(element.Id);
        var bounds = ElementBounds.PlanBounds(element);
        // Materialized once, so the stored list matches exactly the cells registered below.
        var occupiedCells = CellsFor(bounds).ToArray();
        elements[element.Id] = new IndexedElement(element, bounds, occupiedCells);
        foreach (var cell in occupiedCells)
        {
            if (!cells.TryGetValue(cell, out var ids))
            {
                ids = [];
                cells[cell] = ids;
            }

            ids.Add(element.Id);
        }
    }

    public bool Remove(Guid elementId)
    {
        // Returns false for an unknown id and changes nothing.
        if (!elements.Remove(elementId, out var indexed))
        {
            return false;
        }

        foreach (var cell in indexed.Cells)
        {
            if (!cells.TryGetValue(cell, out var ids))
            {
                continue;
            }

            ids.Remove(elementId);
            if (ids.Count == 0)
            {
                cells.Remove(cell);
            }
        }

        return true;
    }

    public IReadOnlyList<BuildingElement> Query(BoundingBox bounds)
    {
        ArgumentNullException.ThrowIfNull(bounds);
        var result = new Dictionary<Guid, BuildingElement>();
        // A large element is listed in many cells, and a cell can hold elements that touch it only
        // partly.
        foreach (var cell in CellsFor(bounds))
        {
            if (!cells.TryGetValue(cell, out var ids))
            {
                continue;
            }

            foreach (var id in ids)
            {
                var indexed = elements[id];
                // Sharing a cell is not overlap: with 10 m cells, boxes on x 0–1 and x 8–9 share
                // cell 0 but do not intersect. The test uses a 1e-9 tolerance.
                if (indexed.Bounds.Intersects(bounds, 1e-9))
                {
                    // TryAdd keeps one copy of an element reached through several cells.
                    result.TryAdd(id, indexed.Element);
                }
            }
        }

        return result.Values.ToArray();
    }

    /// <summary>
    /// Both ends of the range are inclusive, so a box ending exactly on a boundary also takes the
    /// next cell. For example, x from 0 to 10 with 10 m cells gives cells 0 and 1.
    /// </summary>
    private IEnumerable<GridCell> CellsFor(BoundingBox bounds)
    {
        var minX = ToCell(bounds.Minimum.X);
        var maxX = ToCell(bounds.Maximum.X);
        var minY = ToCell(bounds.Minimum.Y);
        var maxY = ToCell(bounds.Maximum.Y);
        for (var x = minX; x <= maxX; x++)
        {
            for (var y = minY; y <= maxY; y++)
            {
                yield return new GridCell(x, y);
            }
        }
    }

    /// <summary>
    /// Floor instead of truncation puts negative coordinates in the right cell: -0.5 with 10 m
    /// cells maps to -1, not 0.
    /// </summary>
    private int ToCell(double coordinate) => (int)Math.Floor(coordinate / cellSize);

    private readonly record struct GridCell(int X, int Y);

    private sealed record IndexedElement(
        BuildingElement Element,
        BoundingBox Bounds,
        IReadOnlyList<GridCell> Cells);
}
