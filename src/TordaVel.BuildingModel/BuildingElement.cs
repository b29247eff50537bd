/*
 * Base for every model element: it holds geometry, construction, cost, performance data, custom
 * properties, user metadata and BIM data, plus dependencies and connections to other elements
 * keyed by target id. Every recorded edit goes through ApplyChange, which checks the modifier
 * name, runs the edit, records a modification in UserMetadata and raises Changed with the new
 * revision. CreateSnapshot captures the whole state, including extra state for electrical,
 * plumbing and HVAC subclasses. RestoreSnapshot validates a snapshot with the same id, overwrites
 * every field and then lets subclasses restore their own part.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

/// <summary>
/// Base class for all elements that can participate in the building model.
/// </summary>
public abstract class BuildingElement
{
    /// <summary>
    /// Keyed by target element id, so an element holds at most one dependency per target;
    /// connections below follow the same rule.
    /// </summary>
    private readonly Dictionary<Guid, ElementDependency> dependencies = [];
    private readonly Dictionary<Guid, ElementConnection> connections = [];
    /// <summary>
    /// Never changed in place: each edit builds a new case-insensitive dictionary and swaps the
    /// reference, so a dictionary a caller already read keeps its old contents.
    /// </summary>
    private IReadOnlyDictionary<string, CustomProperty> customProperties;

    protected BuildingElement(BuildingElementDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Validate runs before any field is set, so an invalid definition throws before any part
        // of the element is filled in.
        definition.Validate();

        Id = definition.Id;
        LevelId = definition.LevelId;
        Name = definition.Name.Trim();
        Category = definition.Category;
        Geometry = definition.Geometry;
        ConstructionAssembly = definition.ConstructionAssembly;
        Cost = definition.Cost;
        StructuralProperties = definition.StructuralProperties;
        ThermalProperties = definition.ThermalProperties;
        FireRating = definition.FireRating;
        customProperties = CopyCustomProperties(definition.CustomProperties);
        UserMetadata = definition.UserMetadata;
        BimCompatibility = definition.BimCompatibility;

        // Links pass the same checks as later edits, so an empty target, a self-reference or a
        // duplicate target in the definition throws here. Construction records no revision and
        // raises no event.
        foreach (var dependency in definition.Dependencies)
        {
            AddDependencyCore(dependency);
        }

        foreach (var connection in definition.Connections)
        {
            AddConnectionCore(connection);
        }
    }

    public event EventHandler<BuildingElementChangedEventArgs>? Changed;

    public Guid Id { get; }

    public Guid? LevelId { get; private set; }

    public string Name { get; private set; }

    public ElementCategory Category { get; private set; }

    public IGeometry Geometry { get; private set; }

    public ConstructionAssembly ConstructionAssembly { get; private set; }

    /// <summary>
    /// Read from the construction assembly each time, so replacing the assembly also changes this
    /// list.
    /// </summary>
    public IReadOnlyList<MaterialDefinition> Materials => ConstructionAssembly.Materials;

    public CostData Cost { get; private set; }

    public StructuralProperties StructuralProperties { get; private set; }

    public ThermalProperties ThermalProperties { get; private set; }

    public FireRating FireRating { get; private set; }

    public IReadOnlyDictionary<string, CustomProperty> CustomProperties => customProperties;

    public UserMetadata UserMetadata { get; private set; }

    public BimCompatibilityData BimCompatibility { get; private set; }

    /// <summary>
    /// Each read builds a new collection from the dictionary values, so callers can keep or iterate
    /// it while the element changes.
    /// </summary>
    public IReadOnlyCollection<ElementDependency> Dependencies => [.. dependencies.Values];

    public IReadOnlyCollection<ElementConnection> ConnectedElements => [.. connections.Values];

    /// <summary>
    /// Subclass state is captured through type tests: the electrical, plumbing and HVAC slots are
    /// each filled only when this element is of that type, and are null otherwise.
    /// </summary>
    public BuildingElementSnapshot CreateSnapshot() =>
        new(
            Id: Id,
            Name: Name,
            Category: Category,
            Geometry: Geometry,
            ConstructionAssembly: ConstructionAssembly,
            Cost: Cost,
            StructuralProperties: StructuralProperties,
            ThermalProperties: ThermalProperties,
            FireRating: FireRating,
            CustomProperties: [.. CustomProperties.Values],
            UserMetadata: UserMetadata,
            BimCompatibility: BimCompatibility,
            Dependencies: [.. Dependencies],
            Connections: [.. ConnectedElements],
            ElectricalState: (this as ElectricalElement)?.CreateElectricalState(),
            PlumbingState: (this as PlumbingElement)?.CreatePlumbingState(),
            LevelId: LevelId,
            HvacState: (this as HvacElement)?.CreateHvacState());

    public void RestoreSnapshot(BuildingElementSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.Id != Id)
        {
            throw new InvalidOperationException(
                $"Snapshot '{snapshot.Id}' cannot be applied to element '{Id}'.");
        }
        // Validation comes before every assignment, so a rejected snapshot leaves the element
        // untouched. The id check runs first, so a snapshot for another element is reported as
        // InvalidOperationException.
        ValidateSnapshot(snapshot);

        Name = snapshot.Name;
        Category = snapshot.Category;
        Geometry = snapshot.Geometry;
        ConstructionAssembly = snapshot.ConstructionAssembly;
        Cost = snapshot.Cost;
        StructuralProperties = snapshot.StructuralProperties;
        ThermalProperties = snapshot.ThermalProperties;
        FireRating = snapshot.FireRating;
        customProperties = CopyCustomProperties(snapshot.CustomProperties);
        UserMetadata = snapshot.UserMetadata;
        BimCompatibility = snapshot.BimCompatibility;
        LevelId = snapshot.LevelId;
        // Links are cleared and rebuilt through the same core adds, so the restored set matches
        // the snapshot exactly instead of merging with the current links.
        dependencies.Clear();
        connections.Clear();
        foreach (var dependency in snapshot.Dependencies)
        {
            AddDependencyCore(dependency);
        }
        foreach (var connection in snapshot.Connections)
        {
            AddConnectionCore(connection);
        }
        // Runs after the base fields are restored, so an override sees the restored geometry and
        // construction.
        RestoreAdditionalSnapshotState(snapshot);
        // Restoring records no modification: the event carries the revision stored in the
        // snapshot's metadata. For example, restoring a revision-3 snapshot on an element at
        // revision 5 reports 3.
        Changed?.Invoke(this, new BuildingElementChangedEventArgs(Id, UserMetadata.Revision));
    }

    protected virtual void RestoreAdditionalSnapshotState(
        BuildingElementSnapshot snapshot)
    {
    }

    /// <summary>
    /// Rejects a blank name or any missing component. LevelId may be null, but Guid.Empty is
    /// rejected, in line with AssignLevel. An override that skips this base call loses these
    /// checks.
    /// </summary>
    protected virtual void ValidateSnapshot(BuildingElementSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshot.Name);
        ArgumentNullException.ThrowIfNull(snapshot.Category);
        ArgumentNullException.ThrowIfNull(snapshot.Geometry);
        ArgumentNullException.ThrowIfNull(snapshot.ConstructionAssembly);
        ArgumentNullException.ThrowIfNull(snapshot.Cost);
        ArgumentNullException.ThrowIfNull(snapshot.StructuralProperties);
        ArgumentNullException.ThrowIfNull(snapshot.ThermalProperties);
        ArgumentNullException.ThrowIfNull(snapshot.FireRating);
        ArgumentNullException.ThrowIfNull(snapshot.UserMetadata);
        ArgumentNullException.ThrowIfNull(snapshot.BimCompatibility);

        if (snapshot.LevelId == Guid.Empty)
        {
            throw new ArgumentException(
                "A snapshot level identifier cannot be empty.",
                nameof(snapshot));
        }
    }

    /// <summary>
    /// The name check runs inside the change, after ApplyChange has already checked modifiedBy, so
    /// a blank name throws before any revision is recorded.
    /// </summary>
    public void Rename(string name, string modifiedBy) => ApplyChange(
        () =>
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            Name = name.Trim();
        },
        modifiedBy);

    /// <summary>
    /// An empty id throws before ApplyChange runs, so no revision is recorded for it.
    /// </summary>
    internal void AssignLevel(Guid levelId, string modifiedBy)
    {
        if (levelId == Guid.Empty)
        {
            throw new ArgumentException("A level identifier is required.", nameof(levelId));
        }

        ApplyChange(() => LevelId = levelId, modifiedBy);
    }

    public void ChangeCategory(ElementCategory category, string modifiedBy) => ApplyChange(
        () => Category = category ?? throw new ArgumentNullException(nameof(category)),
        modifiedBy);

    public virtual void ReplaceGeometry(IGeometry geometry, string modifiedBy) => ApplyChange(
        () => Geometry = geometry ?? throw new ArgumentNullException(nameof(geometry)),
        modifiedBy);

    /// <summary>
    /// The null check runs before ApplyChange, so a null assembly is reported even when modifiedBy
    /// is also invalid.
    /// </summary>
    public virtual void ReplaceConstruction(ConstructionAssembly assembly, string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        ApplyChange(
            () => ConstructionAssembly = assembly,
            modifiedBy);
    }

    /// <summary>
    /// All three values are checked first and set in one change, so the element never holds a
    /// partial update and the revision rises by exactly one.
    /// </summary>
    public void UpdatePerformance(
        StructuralProperties structural,
        ThermalProperties thermal,
        FireRating fireRating,
        string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(structural);
        ArgumentNullException.ThrowIfNull(thermal);
        ArgumentNullException.ThrowIfNull(fireRating);

        ApplyChange(
            () =>
            {
                StructuralProperties = structural;
                ThermalProperties = thermal;
                FireRating = fireRating;
            },
            modifiedBy);
    }

    public void UpdateCost(CostData cost, string modifiedBy) => ApplyChange(
        () => Cost = cost ?? throw new ArgumentNullException(nameof(cost)),
        modifiedBy);

    protected void UpdateGeometryAndCost(
        IGeometry geometry,
        CostData cost,
        string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(cost);

        ApplyChange(
            () =>
            {
                Geometry = geometry;
                Cost = cost;
            },
            modifiedBy);
    }

    /// <summary>
    /// The callback runs after Geometry and Cost are assigned, so it reads the new values. The
    /// whole update yields one revision and one Changed event.
    /// </summary>
    protected void UpdateGeometryAndCost(
        IGeometry geometry,
        CostData cost,
        Action updateDerivedState,
        string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(cost);
        ArgumentNullException.ThrowIfNull(updateDerivedState);

        ApplyChange(
            () =>
            {
                Geometry = geometry;
                Cost = cost;
                updateDerivedState();
            },
            modifiedBy);
    }

    protected void UpdateConstructionGeometryAndCost(
        ConstructionAssembly assembly,
        IGeometry geometry,
        CostData cost,
        string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(cost);

        ApplyChange(
            () =>
            {
                ConstructionAssembly = assembly;
                Geometry = geometry;
                Cost = cost;
            },
            modifiedBy);
    }

    public void SetCustomProperty(CustomProperty property, string modifiedBy) => ApplyChange(
        () =>
        {
            ArgumentNullException.ThrowIfNull(property);
            var updatedProperties = customProperties.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.OrdinalIgnoreCase);
            // A name that differs only in case replaces the existing entry. For example, after
            // "FireZone", setting "firezone" overwrites the value while the dictionary key stays
            // "FireZone".
            updatedProperties[property.Name] = property;
            customProperties = updatedProperties.AsReadOnly();
        },
        modifiedBy);

    public bool RemoveCustomProperty(string name, string modifiedBy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // The lookup ignores case. An absent name returns false without recording a revision or
        // raising Changed.
        if (!customProperties.ContainsKey(name))
        {
            return false;
        }

        ApplyChange(
            () =>
            {
                var updatedProperties = customProperties.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value,
                    StringComparer.OrdinalIgnoreCase);
                updatedProperties.Remove(name);
                customProperties = updatedProperties.AsReadOnly();
            },
            modifiedBy);
        return true;
    }

    /// <summary>
    /// A duplicate or invalid target throws inside the change, before the revision is recorded, so
    /// a failed add leaves the metadata unchanged.
    /// </summary>
    public void AddDependency(ElementDependency dependency, string modifiedBy) => ApplyChange(
        () => AddDependencyCore(dependency),
        modifiedBy);

    /// <summary>
    /// ApplyChange runs only when the dependency exists, so removing an absent target returns false
    /// with no revision bump.
    /// </summary>
    public bool RemoveDependency(Guid targetElementId, string modifiedBy)
    {
        if (!dependencies.ContainsKey(targetElementId))
        {
            return false;
        }

        ApplyChange(() => dependencies.Remove(targetElementId), modifiedBy);
        return true;
    }

    public void Connect(ElementConnection connection, string modifiedBy) => ApplyChange(
        () => AddConnectionCore(connection),
        modifiedBy);

    /// <summary>
    /// Works like RemoveDependency for connections: it returns false and records no revision when
    /// the target is not connected.
    /// </summary>
    public bool Disconnect(Guid targetElementId, string modifiedBy)
    {
        if (!connections.ContainsKey(targetElementId))
        {
            return false;
        }

        ApplyChange(() => connections.Remove(targetElementId), modifiedBy);
        return true;
    }

    public void UpdateBimCompatibility(
        BimCompatibilityData compatibility,
        string modifiedBy) => ApplyChange(
        () => BimCompatibility = compatibility ?? throw new ArgumentNullException(nameof(compatibility)),
        modifiedBy);

    private void AddDependencyCore(ElementDependency dependency)
    {
        ArgumentNullException.ThrowIfNull(dependency);
        EnsureExternalTarget(dependency.TargetElementId);

        if (!dependencies.TryAdd(dependency.TargetElementId, dependency))
        {
            throw new InvalidOperationException(
                $"A dependency on element '{dependency.TargetElementId}' already exists.");
        }
    }

    private void AddConnectionCore(ElementConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        EnsureExternalTarget(connection.TargetElementId);

        if (!connections.TryAdd(connection.TargetElementId, connection))
        {
            throw new InvalidOperationException(
                $"A connection to element '{connection.TargetElementId}' already exists.");
        }
    }

    /// <summary>
    /// Shared guard for dependencies and connections. Guid.Empty throws an argument error, while
    /// pointing at this element's own Id throws InvalidOperationException.
    /// </summary>
    private void EnsureExternalTarget(Guid targetElementId)
    {
        if (targetElementId == Guid.Empty)
        {
            throw new ArgumentException(
                "A target element identifier is required.",
                nameof(targetElementId));
        }

        if (targetElementId == Id)
        {
            throw new InvalidOperationException("An element cannot reference itself.");
        }
    }

    /// <summary>
    /// The single path for recorded edits. modifiedBy is checked before the change runs, so an
    /// invalid name leaves state unchanged. If the change throws, metadata and listeners are not
    /// touched. Handlers run synchronously after the new revision is stored, so they see the
    /// updated state.
    /// </summary>
    protected void ApplyChange(Action change, string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(change);
        ArgumentException.ThrowIfNullOrWhiteSpace(modifiedBy);

        change();
        UserMetadata = UserMetadata.RecordModification(modifiedBy);
        Changed?.Invoke(this, new BuildingElementChangedEventArgs(Id, UserMetadata.Revision));
    }

    /// <summary>
    /// Builds a case-insensitive dictionary keyed by property name. Names that differ only in case
    /// count as duplicates and throw, for example "Zone" and "ZONE".
    /// </summary>
    private static IReadOnlyDictionary<string, CustomProperty> CopyCustomProperties(
        IEnumerable<CustomProperty> source)
    {
        ArgumentNullException.ThrowIfNull(source);

        var copy = new Dictionary<string, CustomProperty>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in source)
        {
            ArgumentNullException.ThrowIfNull(property);
            if (!copy.TryAdd(property.Name, property))
            {
                throw new ArgumentException(
                    $"Custom property '{property.Name}' is duplicated.",
                    nameof(source));
            }
        }

        return copy.AsReadOnly();
    }
}
