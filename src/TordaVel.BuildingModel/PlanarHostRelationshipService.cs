/*
 * Keeps planar elements tied to the walls they are derived from and rebuilds their outlines when
 * one of those walls is modified. Attaching records a propagating DerivedFrom dependency and a
 * connection for each wall. Adding an element also links floors and foundations that overlap. The
 * constructor subscribes to the document's Changed event. Every Modified event on a wall then
 * regenerates its dependents inside one document update, with a flag that blocks reentrant
 * handling, until Dispose unsubscribes.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

public sealed class PlanarHostRelationshipService : IDisposable
{
    private readonly BuildingModelDocument document;
    private readonly WallDerivedFootprintService footprintService;
    /// <summary>
    /// Set only while OnDocumentChanged is regenerating, so change events raised during that pass
    /// are ignored instead of starting another pass.
    /// </summary>
    private bool isRegenerating;
    private bool disposed;

    public PlanarHostRelationshipService(BuildingModelDocument document, WallDerivedFootprintService footprintService)
    {
        this.document = document ?? throw new ArgumentNullException(nameof(document));
        this.footprintService = footprintService ?? throw new ArgumentNullException(nameof(footprintService));
        document.Changed += OnDocumentChanged;
    }

    /// <summary>
    /// The walls are checked before the document is touched, so a rejected wall list never leaves a
    /// half-added element. Adding, attaching and linking vertical support share one update scope.
    /// </summary>
    public void AddDerivedElement(PlanarBuildingElement element, IEnumerable<Wall> hostWalls, string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(hostWalls);
        ArgumentException.ThrowIfNullOrWhiteSpace(modifiedBy);
        var walls = ValidateWalls(hostWalls);
        using (document.BeginUpdate())
        {
            document.Add(element);
            AttachToWalls(element, walls, modifiedBy);
            ConnectVerticalSupport(element, modifiedBy);
        }
    }

    /// <summary>
    /// Repeating the call with the same walls adds nothing: a dependency is added only if none
    /// targets the wall, of any kind, and a connection only if none exists. Roofs connect at the
    /// wall's "Top" and other elements at "Base". Floors are HostedBy, while roofs and foundations
    /// are SupportedBy.
    /// </summary>
    public void AttachToWalls(PlanarBuildingElement element, IEnumerable<Wall> hostWalls, string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(hostWalls);
        ArgumentException.ThrowIfNullOrWhiteSpace(modifiedBy);
        if (!document.Contains(element.Id)) throw new InvalidOperationException("The planar element must belong to the document.");
        var walls = ValidateWalls(hostWalls);
        using (document.BeginUpdate())
        {
            foreach (var wall in walls)
            {
                if (element.Dependencies.All(dependency => dependency.TargetElementId != wall.Id))
                    element.AddDependency(new ElementDependency(wall.Id, DependencyKind.DerivedFrom, true), modifiedBy);
                if (element.ConnectedElements.All(connection => connection.TargetElementId != wall.Id))
                    document.Connect(element.Id, "Boundary", wall.Id,
                        element is RoofElement ? "Top" : "Base",
                        element is FloorElement ? ConnectionKind.HostedBy : ConnectionKind.SupportedBy, modifiedBy);
            }
        }
    }

    /// <summary>
    /// Throws when no live wall dependency remains. Errors from footprint creation propagate to the
    /// caller, and this method opens no update scope of its own.
    /// </summary>
    public void Regenerate(Guid elementId, string modifiedBy)
    {
        var element = document.Get<PlanarBuildingElement>(elementId);
        var walls = ResolveHostWalls(element);
        if (walls.Count == 0) throw new InvalidOperationException("The element is not attached to any host walls.");
        element.ReplaceFootprint(CreateRegeneratedFootprint(element, walls), modifiedBy);
    }

    /// <summary>
    /// Uses the same dependency filter as the change handler, but for a batch of walls. The matches
    /// are fixed with ToArray before any footprint is replaced.
    /// </summary>
    public void RegenerateDependentsForWalls(IEnumerable<Guid> wallIds, string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(wallIds);
        ArgumentException.ThrowIfNullOrWhiteSpace(modifiedBy);
        var hostIds = wallIds.ToHashSet();
        if (hostIds.Count == 0) return;
        var elements = document.Elements.OfType<PlanarBuildingElement>()
            .Where(element => element.Dependencies.Any(dependency =>
                dependency.PropagateChanges && dependency.Kind == DependencyKind.DerivedFrom &&
                hostIds.Contains(dependency.TargetElementId))).ToArray();
        foreach (var element in elements) Regenerate(element.Id, modifiedBy);
    }

    /// <summary>
    /// Removes the dependency and the connections on both sides, only for walls still in the
    /// document. The update scope wraps the whole loop.
    /// </summary>
    public void Detach(Guid elementId, string modifiedBy)
    {
        var element = document.Get<PlanarBuildingElement>(elementId);
        var hostIds = element.Dependencies.Where(IsDerivedWallDependency)
            .Select(dependency => dependency.TargetElementId).ToArray();
        using (document.BeginUpdate())
        foreach (var hostId in hostIds)
        {
            element.RemoveDependency(hostId, modifiedBy);
            element.Disconnect(hostId, modifiedBy);
            if (document.Contains(hostId)) document.Get(hostId).Disconnect(element.Id, modifiedBy);
        }
    }

    /// <summary>
    /// Dependencies whose target was removed or is not a wall are skipped silently, so the result
    /// can be shorter than the list of attachments.
    /// </summary>
    public IReadOnlyList<Wall> ResolveHostWalls(PlanarBuildingElement element)
    {
        return element.Dependencies.Where(IsDerivedWallDependency).Where(dependency => document.Contains(dependency.TargetElementId))
            .Select(dependency => document.Get(dependency.TargetElementId)).OfType<Wall>().ToArray();
    }

    /// <summary>
    /// Replaces every SupportedBy connection to a wall. Connections to targets that are not walls
    /// stay. No dependency is added, so these walls never trigger regeneration.
    /// </summary>
    public void SetSupportingWalls(RoofElement roof, IEnumerable<Wall> supportingWalls, string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(roof);
        ArgumentNullException.ThrowIfNull(supportingWalls);
        ArgumentException.ThrowIfNullOrWhiteSpace(modifiedBy);
        if (!document.Contains(roof.Id)) throw new InvalidOperationException("The roof must belong to the document.");
        var walls = supportingWalls.DistinctBy(wall => wall.Id).ToArray();
        if (walls.Length == 0) throw new ArgumentException("Select at least one supporting wall.", nameof(supportingWalls));
        if (walls.Any(wall => !document.Contains(wall.Id)))
            throw new InvalidOperationException("Every supporting wall must belong to the document.");
        using (document.BeginUpdate())
        {
            // The targets are copied to an array first because Disconnect changes
            // ConnectedElements while it is being read.
            foreach (var targetId in roof.ConnectedElements.Where(connection => connection.Kind == ConnectionKind.SupportedBy &&
                        document.Contains(connection.TargetElementId) &&
                        document.Get(connection.TargetElementId) is Wall)
                .Select(connection => connection.TargetElementId).ToArray())
            {
                roof.Disconnect(targetId, modifiedBy);
                document.Get(targetId).Disconnect(roof.Id, modifiedBy);
            }
            foreach (var wall in walls)
                document.Connect(roof.Id, "Support", wall.Id,
                    "Top", ConnectionKind.SupportedBy, modifiedBy);
        }
    }

    /// <summary>
    /// A floor gets the one foundation that overlaps it most, beyond 1e-09 of area. For example,
    /// with overlaps of 4 and 10, the floor takes the foundation overlapping by 10. A foundation
    /// instead connects every overlapping floor that is not yet connected to it.
    /// </summary>
    private void ConnectVerticalSupport(PlanarBuildingElement element, string modifiedBy)
    {
        if (element is FloorElement floor)
        {
            var foundation = document.Elements.OfType<FoundationElement>()
                .Where(candidate => candidate.Footprint.Intersection(floor.Footprint).Area > 1e-09)
                .OrderByDescending(candidate => candidate.Footprint.Intersection(floor.Footprint).Area).FirstOrDefault();
            if (foundation is not null && floor.ConnectedElements.All(connection => connection.TargetElementId != foundation.Id))
                document.Connect(floor.Id, "Support", foundation.Id,
                    "Top", ConnectionKind.SupportedBy, modifiedBy);
        }
        else if (element is FoundationElement foundation)
        {
            var floors = document.Elements.OfType<FloorElement>().Where(candidate =>
                candidate.Footprint.Intersection(foundation.Footprint).Area > 1e-09 &&
                candidate.ConnectedElements.All(connection => connection.TargetElementId != foundation.Id));
            foreach (var supported in floors)
                document.Connect(supported.Id, "Support", foundation.Id,
                    "Top", ConnectionKind.SupportedBy, modifiedBy);
        }
    }

    /// <summary>
    /// Walls are deduplicated by Id before counting, so passing one wall three times fails the
    /// three-wall minimum.
    /// </summary>
    private Wall[] ValidateWalls(IEnumerable<Wall> hostWalls)
    {
        var walls = hostWalls.DistinctBy(wall => wall.Id).ToArray();
        if (walls.Length < 3) throw new ArgumentException("At least three host walls are required.", nameof(hostWalls));
        if (walls.Any(wall => !document.Contains(wall.Id)))
            throw new InvalidOperationException("Every host wall must belong to the document.");
        return walls;
    }

    /// <summary>
    /// Reacts only to Modified events for an element that is currently a wall. A failure of one
    /// element with InvalidOperationException or ArgumentException is swallowed so the other
    /// elements still regenerate. Any other exception propagates, and finally always clears the
    /// flag.
    /// </summary>
    private void OnDocumentChanged(object? sender, BuildingModelChangedEventArgs change)
    {
        if (disposed || isRegenerating || change.Kind != BuildingModelChangeKind.Modified ||
            !document.Contains(change.ElementId) || document.Get(change.ElementId) is not Wall) return;
        var dependents = document.Elements.OfType<PlanarBuildingElement>().Where(element =>
            element.Dependencies.Any(dependency => dependency.TargetElementId == change.ElementId &&
                dependency.PropagateChanges && dependency.Kind == DependencyKind.DerivedFrom)).ToArray();
        if (dependents.Length == 0) return;
        try
        {
            isRegenerating = true;
            using var _ = document.BeginUpdate();
            foreach (var element in dependents)
            {
                try { Regenerate(element.Id, "automatic regeneration"); }
                catch (Exception exception) when (exception is InvalidOperationException or ArgumentException) { }
            }
        }
        finally { isRegenerating = false; }
    }

    private bool IsDerivedWallDependency(ElementDependency dependency)
    {
        return dependency.Kind == DependencyKind.DerivedFrom && document.Contains(dependency.TargetElementId) &&
            document.Get(dependency.TargetElementId) is Wall;
    }

    /// <summary>
    /// Roofs and foundations take the exterior footprint of all the walls. For floors, zero
    /// walkable footprints throws and a single one is used. With several, the floor keeps the one
    /// overlapping its current footprint most, with ties going to the larger area. For example,
    /// overlaps 12 and 12 with areas 20 and 30 pick the footprint of area 30.
    /// </summary>
    private Polygon CreateRegeneratedFootprint(PlanarBuildingElement element, IReadOnlyList<Wall> walls)
    {
        if (element is not FloorElement)
            return footprintService.CreateExteriorFootprint(walls, 1e-07);
        var footprints = footprintService.CreateConnectedWalkableFootprints(walls, 1e-07);
        if (footprints.Count == 0)
            throw new InvalidOperationException("The selected walls do not enclose a walkable floor footprint.");
        if (footprints.Count == 1)
            return footprints[0];
        return footprints.Select(footprint => (footprint, area: footprint.Intersection(element.Footprint).Area))
            .OrderByDescending(candidate => candidate.area)
            .ThenByDescending(candidate => candidate.footprint.Area)
            .First().footprint;
    }

    /// <summary>
    /// Safe to call twice. The disposed flag is set before unsubscribing, so the handler returns at
    /// once if it is still invoked.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        document.Changed -= OnDocumentChanged;
    }
}
