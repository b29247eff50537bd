/*
 * Holds elements and levels in id-keyed dictionaries and sends every change through RaiseChanged,
 * which notifies subscribers at once or, while a BeginUpdate scope is open, keeps only the latest
 * change until the outermost scope closes. Elements are subscribed on entry and unsubscribed on
 * removal, so their own Changed events surface as Modified notifications. Levels keep unique
 * numbers and case-insensitive names and abbreviations. Snapshot restores validate first, then
 * mutate inside one scope.
 */
namespace TordaVel.BuildingModel;

public sealed class BuildingModelDocument
{
    private readonly Dictionary<Guid, BuildingElement> elements = [];
    private readonly Dictionary<Guid, BuildingLevel> levels = [];
    /// <summary>
    /// Number of open update scopes; RaiseChanged defers notifications while it is above zero.
    /// </summary>
    private int updateDepth;
    /// <summary>
    /// Each change queued during a scope overwrites the previous one, so at most one notification
    /// is raised when the scope closes.
    /// </summary>
    private BuildingModelChangedEventArgs? pendingChange;
    public IReadOnlyCollection<BuildingElement> Elements => elements.Values.ToArray();
    /// <summary>
    /// Rebuilt on every access and sorted by DisplayOrder, then ElevationMeters, then Id;
    /// GetLevelAbove and GetLevelBelow rely on this order.
    /// </summary>
    public IReadOnlyList<BuildingLevel> Levels => levels.Values.OrderBy(level => level.DisplayOrder).ThenBy(level => level.ElevationMeters).ThenBy(level => level.Id).ToArray();

    public event EventHandler<BuildingModelChangedEventArgs>? Changed;

    public bool Contains(Guid id)
    {
        return elements.ContainsKey(id);
    }

    public BuildingModelDocumentSnapshot CreateSnapshot()
    {
        // The snapshot shares the live element instances; only the per-element snapshots capture
        // their state at this moment.
        return new BuildingModelDocumentSnapshot(
            elements.Values.ToArray(),
            elements.Values.ToDictionary(element => element.Id, element => element.CreateSnapshot()),
            Levels);
    }

    public void RestoreSnapshot(BuildingModelDocumentSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(snapshot.Elements);
        ArgumentNullException.ThrowIfNull(snapshot.ElementSnapshots);

        // A snapshot without levels restores to an empty level set, removing every current level.
        var restoredLevels = snapshot.Levels ?? [];
        // All checks before the update scope run ahead of any mutation, so a snapshot rejected
        // there leaves the document unchanged.
        ValidateLevelSet(restoredLevels);
        var elementIds = snapshot.Elements.Select(element => element.Id).ToArray();
        var elementIdSet = elementIds.ToHashSet();
        if (elementIdSet.Count != elementIds.Length)
            throw new ArgumentException("Snapshot contains duplicate element identifiers.", nameof(snapshot));

        // Together with the check below, this requires the listed elements and the state entries
        // to have identical id sets.
        var missingSnapshot = elementIds.FirstOrDefault(id => !snapshot.ElementSnapshots.ContainsKey(id));
        if (missingSnapshot != Guid.Empty)
            throw new ArgumentException($"Snapshot state is missing for element '{missingSnapshot}'.", nameof(snapshot));

        var unexpectedSnapshot = snapshot.ElementSnapshots.Keys.FirstOrDefault(id => !elementIdSet.Contains(id));
        if (unexpectedSnapshot != Guid.Empty)
            throw new ArgumentException($"Snapshot contains state for unknown element '{unexpectedSnapshot}'.", nameof(snapshot));

        // Each element takes its level id from its state entry, so the level references are
        // checked here, against the restored level set, before anything is changed.
        ValidateElementLevelReferences(snapshot.ElementSnapshots.Values, restoredLevels);
        using (BeginUpdate())
        {
            levels.Clear();
            foreach (var level in restoredLevels)
                levels.Add(level.Id, level);
            var targetIds = snapshot.ElementSnapshots.Keys.ToHashSet();
            // ToArray copies the selection so the dictionary is not modified while it is being
            // enumerated.
            foreach (var current in elements.Values.Where(element => !targetIds.Contains(element.Id)).ToArray())
            {
                current.Changed -= OnElementChanged;
                elements.Remove(current.Id);
            }
            // Only ids not already present get the snapshot's instance and a handler, so no
            // element is subscribed twice.
            foreach (var element in snapshot.Elements)
            {
                // Preserve existing instances across snapshot restores.
                if (!elements.ContainsKey(element.Id))
                {
                    elements.Add(element.Id, element);
                    element.Changed += OnElementChanged;
                }
            }

            // Runs inside the scope, so any element Changed events raised here are queued rather
            // than delivered.
            foreach (var element in snapshot.Elements)
                element.RestoreSnapshot(snapshot.ElementSnapshots[element.Id]);
            // Overwrites any Modified change queued above, so the outermost scope ends with a
            // single Restored notification.
            pendingChange = new BuildingModelChangedEventArgs(Guid.Empty, BuildingModelChangeKind.Restored);
        }
    }

    public void Add(BuildingElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Both checks run before insertion and subscription, so a rejected element is neither
        // stored nor attached; a null LevelId is accepted.
        if (element.LevelId is { } levelId && !levels.ContainsKey(levelId))
            throw new InvalidOperationException($"Element '{element.Id}' references unknown level '{levelId}'.");
        if (!elements.TryAdd(element.Id, element))
            throw new InvalidOperationException($"Element '{element.Id}' already exists.");

        element.Changed += OnElementChanged;
        RaiseChanged(new BuildingModelChangedEventArgs(element.Id, BuildingModelChangeKind.Added));
    }

    public void Clear()
    {
        // Levels are cleared too, leaving no levels at all, whereas DeleteLevel always keeps at
        // least one.
        foreach (var element in elements.Values)
            element.Changed -= OnElementChanged;
        elements.Clear();
        levels.Clear();
        RaiseChanged(new BuildingModelChangedEventArgs(Guid.Empty, BuildingModelChangeKind.Restored));
    }

    public BuildingElement Get(Guid id)
    {
        if (!elements.TryGetValue(id, out var element))
            throw new KeyNotFoundException($"Element '{id}' was not found.");
        return element;
    }

    public T Get<T>(Guid id) where T : BuildingElement
    {
        if (Get(id) is not T element)
            throw new InvalidOperationException($"Element '{id}' is not a {typeof(T).Name}.");
        return element;
    }

    public BuildingLevel GetLevel(Guid id)
    {
        if (!levels.TryGetValue(id, out var level))
            throw new KeyNotFoundException($"Level '{id}' was not found.");
        return level;
    }

    public void AddLevel(BuildingLevel level)
    {
        ArgumentNullException.ThrowIfNull(level);
        if (levels.ContainsKey(level.Id))
            throw new InvalidOperationException($"Level '{level.Id}' already exists.");
        EnsureUniqueLevelIdentity(level, null);
        levels.Add(level.Id, level);
        // Level changes use the Restored kind, with the level's id in the ElementId slot.
        RaiseChanged(new BuildingModelChangedEventArgs(level.Id, BuildingModelChangeKind.Restored));
    }

    public void ReplaceLevel(BuildingLevel level)
    {
        ArgumentNullException.ThrowIfNull(level);
        if (!levels.ContainsKey(level.Id))
            throw new KeyNotFoundException($"Level '{level.Id}' was not found.");
        // Excluding its own id lets a level keep its number, name or abbreviation; renaming level
        // 2 passes because the old level 2 is skipped.
        EnsureUniqueLevelIdentity(level, level.Id);
        levels[level.Id] = level;
        RaiseChanged(new BuildingModelChangedEventArgs(level.Id, BuildingModelChangeKind.Restored));
    }

    public bool DeleteLevel(Guid id)
    {
        if (!levels.ContainsKey(id))
            return false;
        // Checked before occupancy, so deleting the only level fails with this message even when
        // elements sit on it.
        if (levels.Count == 1)
            throw new InvalidOperationException("A project must retain at least one building level.");
        if (elements.Values.Any(element => element.LevelId == id))
            throw new InvalidOperationException("An occupied level cannot be deleted until its elements are reassigned.");
        levels.Remove(id);
        RaiseChanged(new BuildingModelChangedEventArgs(id, BuildingModelChangeKind.Restored));
        return true;
    }

    public void AssignElementToLevel(Guid elementId, Guid levelId, string modifiedBy)
    {
        // The level is checked first, so an unknown level is reported even when the element id is
        // unknown too.
        if (!levels.ContainsKey(levelId))
            throw new KeyNotFoundException($"Level '{levelId}' was not found.");
        Get(elementId).AssignLevel(levelId, modifiedBy);
    }

    public BuildingLevel? GetLevelAbove(Guid id)
    {
        var ordered = Levels.ToList();
        // Neighbours follow the sorted Levels order: with B1, G, L1, the level above G is L1 and
        // below it B1; the last level has nothing above.
        var index = ordered.FindIndex(level => level.Id == id);
        if (index < 0)
            throw new KeyNotFoundException($"Level '{id}' was not found.");
        return index + 1 < Levels.Count ? Levels[index + 1] : null;
    }

    public BuildingLevel? GetLevelBelow(Guid id)
    {
        var ordered = Levels.ToList();
        var index = ordered.FindIndex(level => level.Id == id);
        if (index < 0)
            throw new KeyNotFoundException($"Level '{id}' was not found.");
        return index > 0 ? Levels[index - 1] : null;
    }

    public IDisposable BeginUpdate()
    {
        // Scopes nest by counting: after two calls depth is 2, disposing the inner scope lowers it
        // to 1, and the outer disposal raises the pending change.
        updateDepth++;
        return new UpdateScope(this);
    }

    public void Connect(Guid firstElementId, string firstPort, Guid secondElementId, string secondPort, ConnectionKind kind, string modifiedBy)
    {
        // An existing link in either direction blocks a second one.
        if (firstElementId == secondElementId)
            throw new InvalidOperationException("An element cannot connect to itself.");
        ArgumentException.ThrowIfNullOrWhiteSpace(firstPort);
        ArgumentException.ThrowIfNullOrWhiteSpace(secondPort);

        var first = Get(firstElementId);
        var second = Get(secondElementId);
        if (first.ConnectedElements.Any(connection => connection.TargetElementId == secondElementId)
            || second.ConnectedElements.Any(connection => connection.TargetElementId == firstElementId))
            throw new InvalidOperationException("The elements are already connected.");

        // Each side gets its own record naming the other element, with ports swapped so the
        // holder's port comes first.
        first.Connect(new ElementConnection(secondElementId, kind, firstPort, secondPort), modifiedBy);
        second.Connect(new ElementConnection(firstElementId, kind, secondPort, firstPort), modifiedBy);
    }

    public bool Delete(Guid id, string modifiedBy)
    {
        if (!elements.Remove(id, out var removed))
            return false;
        removed.Changed -= OnElementChanged;
        // Captured before the loop below calls Disconnect, so the list reflects connections as
        // they stood before deletion.
        var connectedPipes = elements.Values.OfType<PlumbingPipe>()
            .Where(pipe => pipe.ConnectedElements.Any(connection => connection.TargetElementId == id))
            .ToArray();
        // Any Changed events these calls raise arrive as separate Modified notifications unless a
        // scope is open.
        foreach (var element in elements.Values)
        {
            element.Disconnect(id, modifiedBy);
            element.RemoveDependency(id, modifiedBy);
        }

        foreach (var pipe in connectedPipes)
            pipe.ReplaceGeometry(pipe.Geometry, modifiedBy);

        RaiseChanged(new BuildingModelChangedEventArgs(id, BuildingModelChangeKind.Deleted));
        return true;
    }

    private void OnElementChanged(object? sender, BuildingElementChangedEventArgs e)
    {
        RaiseChanged(new BuildingModelChangedEventArgs(e.ElementId, BuildingModelChangeKind.Modified));
    }

    private void EnsureUniqueLevelIdentity(BuildingLevel level, Guid? excludedId)
    {
        // A clash on number, or a case-insensitive clash on name or abbreviation, rejects the
        // level; "Roof" and "ROOF" collide.
        if (levels.Values.Any(existing => existing.Id != excludedId && (existing.LevelNumber == level.LevelNumber || string.Equals(existing.Name, level.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(existing.Abbreviation, level.Abbreviation, StringComparison.OrdinalIgnoreCase))))
            throw new InvalidOperationException("Level number, name, and abbreviation must each be unique within a project.");
    }

    private static void ValidateLevelSet(IEnumerable<BuildingLevel> source)
    {
        var values = source.ToArray();
        // Each identity field must yield as many distinct values as there are levels; "Level 1"
        // and "LEVEL 1" count once, so the set is rejected.
        if (values.Select(level => level.Id).Distinct().Count() != values.Length
            || values.Select(level => level.LevelNumber).Distinct().Count() != values.Length
            || values.Select(level => level.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Length
            || values.Select(level => level.Abbreviation).Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Length)
        {
            throw new ArgumentException("Snapshot contains duplicate level identity values.", nameof(source));
        }
    }

    private static void ValidateElementLevelReferences(IEnumerable<BuildingElementSnapshot> source, IEnumerable<BuildingLevel> restoredLevels)
    {
        var levelIds = restoredLevels.Select(level => level.Id).ToHashSet();
        var element = source.FirstOrDefault(candidate => candidate.LevelId is { } levelId && !levelIds.Contains(levelId));
        if (element is not null)
            throw new ArgumentException($"Element '{element.Id}' references an unknown level '{element.LevelId}'.", nameof(source));
    }

    private void RaiseChanged(BuildingModelChangedEventArgs change)
    {
        if (updateDepth > 0)
        {
            pendingChange = change;
            return;
        }

        Changed?.Invoke(this, change);
    }

    private void EndUpdate()
    {
        if (updateDepth <= 0)
            throw new InvalidOperationException("No model update scope is active.");

        updateDepth--;
        // pendingChange is cleared before invoking, so a handler that opens and closes its own
        // scope does not redeliver it.
        if (updateDepth == 0 && pendingChange is not null)
        {
            var change = pendingChange;
            pendingChange = null;
            Changed?.Invoke(this, change);
        }
    }

    private sealed class UpdateScope(BuildingModelDocument owner) : IDisposable
    {
        private bool disposed;

        public void Dispose()
        {
            // Repeated Dispose calls are ignored, so one scope lowers the depth only once.
            if (disposed)
                return;
            disposed = true;
            owner.EndUpdate();
        }
    }
}
