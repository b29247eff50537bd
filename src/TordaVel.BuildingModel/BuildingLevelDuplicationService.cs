/*
 * Clones building elements into the same document, either a chosen selection shifted sideways or
 * every element of one level copied onto a newly added level raised by the height difference
 * between levels. Both public entry points pre-allocate a new identifier for every source element,
 * then clone in a fixed order: walls, planar elements, openings, electrical, plumbing, symbols,
 * cabinets. Walls come first so openings can find their cloned hosts. Once every clone exists,
 * dependencies and port connections between copied elements are rebuilt, and the source-to-clone
 * identifier map is returned. All edits for one call happen inside a single document update batch.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

/// <summary>
/// Duplicates a selected semantic element set or copies one level into an empty target
/// level inside one mutation batch. The caller receives source-to-clone identifiers.
/// </summary>
public sealed class BuildingLevelDuplicationService
{
    /// <summary>
    /// Copies the given elements onto their own levels, shifted by displacement in plan, and
    /// returns source id to clone id for every element that was actually cloned.
    /// </summary>
    public IReadOnlyDictionary<Guid, Guid> DuplicateElements(
        BuildingModelDocument document,
        IEnumerable<BuildingElement> elements,
        Vector2D displacement,
        string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentException.ThrowIfNullOrWhiteSpace(modifiedBy);

        // DistinctBy keeps the first occurrence of each id so a repeated selection clones once,
        // and elements not present in the document are dropped before anything is changed.
        var source = elements.DistinctBy(element => element.Id)
            .Where(element => document.Contains(element.Id))
            .ToArray();
        // Thrown before the update batch opens, so an empty or foreign selection leaves the
        // document untouched.
        if (source.Length == 0)
            throw new InvalidOperationException("No copyable elements are selected.");

        // Every add, move, level assignment and connection below belongs to this one batch, and
        // disposing it ends the batch on every exit path, including exceptions.
        using (document.BeginUpdate())
        {
            // Identifiers are allocated up front so CloneElectrical can point breaker panel and
            // host wall references at clones that have not been built yet. Selected types that no
            // loop handles get an entry here but never reach created, so the final map leaves them
            // out.
            var idMap = source.ToDictionary(element => element.Id, _ => Guid.NewGuid());
            var created = new Dictionary<Guid, BuildingElement>();

            // Walls are cloned first so the opening loop can find cloned hosts in created.
            foreach (var wall in source.OfType<Wall>())
            {
                var clone = MoveClone(CloneWall(wall, idMap[wall.Id], modifiedBy), displacement, modifiedBy);
                AddClone(document, created, wall, clone, wall.LevelId, modifiedBy);
            }

            // Vertical connectors are skipped here, and no other loop clones them, so they are
            // never copied. Elevation delta is zero because only a sideways shift applies.
            foreach (var element in source.OfType<PlanarBuildingElement>()
                         .Where(element => element is not VerticalConnectorElement))
            {
                var clone = MoveClone(ClonePlanar(element, idMap[element.Id], 0.0, modifiedBy), displacement, modifiedBy);
                AddClone(document, created, element, clone, element.LevelId, modifiedBy);
            }

            // Openings are attached through the placement service instead of AddClone, because an
            // opening is positioned by its distance along a host wall, not by free coordinates.
            var openingPlacement = new WallOpeningPlacementService(document);
            foreach (var opening in source.OfType<WallOpening>())
            {
                // Host choice: the cloned wall if the host was in the selection, otherwise the
                // original wall if it is still in the document. With neither, the opening is
                // skipped and is absent from the result.
                var hostWall = created.TryGetValue(opening.HostWallId, out var clonedHost) && clonedHost is Wall clonedWall
                    ? clonedWall
                    : document.Contains(opening.HostWallId) ? document.Get<Wall>(opening.HostWallId) : null;
                if (hostWall is null) continue;

                // A cloned host has already moved with the displacement, so the opening keeps its
                // distance. On the original host the opening slides by the part of the
                // displacement along the wall: a shift of (1, 2) on a wall running along x adds 1
                // metre.
                var clone = CloneOpening(opening, idMap[opening.Id], hostWall, openingPlacement, modifiedBy,
                    created.ContainsKey(opening.HostWallId) ? 0.0 : ProjectDisplacementAlongWall(hostWall, displacement));
                // Level assignment only happens when the opening has a level and that level
                // exists.
                AssignCloneLevel(document, clone, opening.LevelId, modifiedBy);
                created[opening.Id] = clone;
            }

            // Electrical clones are built with the full identifier map so circuit panel and host
            // wall ids point at clones when those were selected.
            foreach (var electrical in source.OfType<ElectricalElement>())
            {
                var clone = MoveClone(CloneElectrical(electrical, idMap[electrical.Id], idMap, 0.0, modifiedBy), displacement, modifiedBy);
                AddClone(document, created, electrical, clone, electrical.LevelId, modifiedBy);
            }

            foreach (var plumbing in source.OfType<PlumbingElement>())
            {
                var clone = MoveClone(ClonePlumbing(plumbing, idMap[plumbing.Id], 0.0, modifiedBy), displacement, modifiedBy);
                AddClone(document, created, plumbing, clone, plumbing.LevelId, modifiedBy);
            }

            foreach (var symbol in source.OfType<SymbolElement>())
            {
                var clone = MoveClone(CloneSymbol(symbol, idMap[symbol.Id], modifiedBy), displacement, modifiedBy);
                AddClone(document, created, symbol, clone, symbol.LevelId, modifiedBy);
            }

            foreach (var cabinet in source.OfType<CabinetElement>())
            {
                var clone = MoveClone(CloneCabinet(cabinet, idMap[cabinet.Id], modifiedBy), displacement, modifiedBy);
                AddClone(document, created, cabinet, clone, cabinet.LevelId, modifiedBy);
            }

            // Runs only after every clone exists, so links between two copied elements can be
            // resolved in either direction.
            RebuildRelationships(document, source, created, modifiedBy);
            // The result values come from the clone objects themselves, and only sources that
            // produced a clone are included.
            return idMap.Where(pair => created.ContainsKey(pair.Key))
                .ToDictionary(pair => pair.Key, pair => created[pair.Key].Id);
        }
    }

    /// <summary>
    /// Adds targetLevel to the document and, when includeElements is set, copies every element of
    /// the source level onto it at the elevation difference between the two levels. Returns source
    /// id to new id. The result is empty when elements are not included.
    /// </summary>
    public IReadOnlyDictionary<Guid, Guid> Duplicate(
        BuildingModelDocument document,
        Guid sourceLevelId,
        BuildingLevel targetLevel,
        bool includeElements,
        string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(targetLevel);
        ArgumentException.ThrowIfNullOrWhiteSpace(modifiedBy);
        var sourceLevel = document.GetLevel(sourceLevelId);
        // Reusing the source level's id is rejected before the batch opens, so nothing is added.
        if (targetLevel.Id == sourceLevel.Id)
            throw new InvalidOperationException("A duplicated level must use a new identifier.");

        using (document.BeginUpdate())
        {
            // The level is added before any clone, because the level assignments below target its
            // id.
            document.AddLevel(targetLevel);
            // The new level stays in the document even when no elements are copied.
            if (!includeElements)
                return new Dictionary<Guid, Guid>();

            // Only elements whose level id equals the source level are copied. Elements without a
            // level are never included.
            var source = document.Elements.Where(element => element.LevelId == sourceLevel.Id).ToArray();
            var idMap = source.ToDictionary(element => element.Id, _ => Guid.NewGuid());
            var created = new Dictionary<Guid, BuildingElement>();
            // Example: source at 0.0 m and target at 3.0 m gives 3.0, so a floor based at 0.2 m is
            // cloned at 3.2 m. Walls, openings, symbols and cabinets get no elevation change here
            // and rely on the level assignment alone.
            var elevationDelta = targetLevel.ElevationMeters - sourceLevel.ElevationMeters;

            // targetLevel.Id is a non-nullable Guid, so these calls bind to the AddClone overload
            // that always assigns the level.
            foreach (var wall in source.OfType<Wall>())
                AddClone(document, created, wall, CloneWall(wall, idMap[wall.Id], modifiedBy), targetLevel.Id, modifiedBy);

            foreach (var element in source.OfType<PlanarBuildingElement>().Where(element => element is not VerticalConnectorElement))
                AddClone(document, created, element, ClonePlanar(element, idMap[element.Id], elevationDelta, modifiedBy), targetLevel.Id, modifiedBy);

            var openingPlacement = new WallOpeningPlacementService(document);
            foreach (var opening in source.OfType<WallOpening>())
            {
                // Unlike DuplicateElements, an opening is copied only when its host wall was
                // cloned. Openings on uncloned hosts are skipped and omitted from the result.
                if (!created.TryGetValue(opening.HostWallId, out var clonedHost) || clonedHost is not Wall hostWall)
                    continue;
                // No distance offset is passed because the cloned host sits at the same plan
                // position as the original.
                var clone = CloneOpening(opening, idMap[opening.Id], hostWall, openingPlacement, modifiedBy);
                document.AssignElementToLevel(clone.Id, targetLevel.Id, modifiedBy);
                created[opening.Id] = clone;
            }

            // Electrical and plumbing geometry carries its own elevations, so those clones receive
            // elevationDelta.
            foreach (var electrical in source.OfType<ElectricalElement>())
                AddClone(document, created, electrical, CloneElectrical(electrical, idMap[electrical.Id], idMap, elevationDelta, modifiedBy), targetLevel.Id, modifiedBy);
            foreach (var plumbing in source.OfType<PlumbingElement>())
                AddClone(document, created, plumbing, ClonePlumbing(plumbing, idMap[plumbing.Id], elevationDelta, modifiedBy), targetLevel.Id, modifiedBy);
            // Symbols and cabinets are copied without any elevation change.
            foreach (var symbol in source.OfType<SymbolElement>())
                AddClone(document, created, symbol, CloneSymbol(symbol, idMap[symbol.Id], modifiedBy), targetLevel.Id, modifiedBy);
            foreach (var cabinet in source.OfType<CabinetElement>())
                AddClone(document, created, cabinet, CloneCabinet(cabinet, idMap[cabinet.Id], modifiedBy), targetLevel.Id, modifiedBy);

            // Dependencies and connections are rebuilt only between elements that were both on the
            // source level.
            RebuildRelationships(document, source, created, modifiedBy);
            // Values are taken from the pre-allocated map; only sources that produced a clone
            // appear.
            return idMap.Where(pair => created.ContainsKey(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value);
        }
    }

    /// <summary>
    /// Adds the clone and always assigns it to the given level, then records it under the source id
    /// so later loops and RebuildRelationships can find it.
    /// </summary>
    private static void AddClone(
        BuildingModelDocument document,
        IDictionary<Guid, BuildingElement> created,
        BuildingElement source,
        BuildingElement clone,
        Guid targetLevelId,
        string modifiedBy)
    {
        document.Add(clone);
        document.AssignElementToLevel(clone.Id, targetLevelId, modifiedBy);
        created[source.Id] = clone;
    }

    /// <summary>
    /// Overload chosen for nullable level ids. The clone is added in every case but gets a level
    /// only if one is given and exists.
    /// </summary>
    private static void AddClone(
        BuildingModelDocument document,
        IDictionary<Guid, BuildingElement> created,
        BuildingElement source,
        BuildingElement clone,
        Guid? targetLevelId,
        string modifiedBy)
    {
        document.Add(clone);
        AssignCloneLevel(document, clone, targetLevelId, modifiedBy);
        created[source.Id] = clone;
    }

    private static void AssignCloneLevel(
        BuildingModelDocument document,
        BuildingElement clone,
        Guid? targetLevelId,
        string modifiedBy)
    {
        // A null level id, or an id for a level absent from the document, leaves the clone
        // unassigned instead of failing.
        if (targetLevelId is { } levelId && document.Levels.Any(level => level.Id == levelId))
            document.AssignElementToLevel(clone.Id, levelId, modifiedBy);
    }

    /// <summary>
    /// Rebuilds a wall from its centre line, height and properties under a new id. Level,
    /// dependencies and connections are not carried over here; callers set them afterwards.
    /// </summary>
    private static Wall CloneWall(Wall wall, Guid id, string createdBy)
    {
        return Wall.Create(new WallDefinition
        {
            Id = id,
            Name = CopyName(wall.Name),
            Start = wall.Geometry.CenterLine.Start,
            End = wall.Geometry.CenterLine.End,
            HeightMeters = wall.Height,
            Assembly = wall.ConstructionAssembly,
            IsLoadBearing = wall.IsLoadBearing,
            ThermalProperties = wall.ThermalProperties,
            FireRating = wall.FireRating,
            CustomProperties = wall.CustomProperties.Values.ToArray(),
            UserMetadata = Metadata(createdBy),
            BimCompatibility = wall.BimCompatibility
        });
    }

    /// <summary>
    /// Copies a floor, roof or foundation with the same footprint and its base elevation raised by
    /// elevationDelta. Any other planar subtype throws, which aborts the calling operation partway
    /// through its batch.
    /// </summary>
    private static PlanarBuildingElement ClonePlanar(
        PlanarBuildingElement element,
        Guid id,
        double elevationDelta,
        string createdBy)
    {
        return element switch
        {
            FloorElement source => FloorElement.Create(new FloorElementDefinition
            {
                Id = id,
                Name = CopyName(source.Name),
                Footprint = source.Footprint,
                BaseElevationMeters = source.BaseElevationMeters + elevationDelta,
                HeightMeters = source.HeightMeters,
                Assembly = source.ConstructionAssembly,
                StructuralProperties = source.StructuralProperties,
                ThermalProperties = source.ThermalProperties,
                FireRating = source.FireRating,
                CustomProperties = source.CustomProperties.Values.ToArray(),
                UserMetadata = Metadata(createdBy),
                BimCompatibility = source.BimCompatibility
            }),
            RoofElement source => RoofElement.Create(new RoofElementDefinition
            {
                Id = id,
                Name = CopyName(source.Name),
                Footprint = source.Footprint,
                BaseElevationMeters = source.BaseElevationMeters + elevationDelta,
                HeightMeters = source.HeightMeters,
                OverhangMeters = source.OverhangMeters,
                Assembly = source.ConstructionAssembly,
                StructuralProperties = source.StructuralProperties,
                ThermalProperties = source.ThermalProperties,
                FireRating = source.FireRating,
                CustomProperties = source.CustomProperties.Values.ToArray(),
                UserMetadata = Metadata(createdBy),
                BimCompatibility = source.BimCompatibility
            }),
            FoundationElement source => FoundationElement.Create(new FoundationElementDefinition
            {
                Id = id,
                Name = CopyName(source.Name),
                Footprint = source.Footprint,
                BaseElevationMeters = source.BaseElevationMeters + elevationDelta,
                HeightMeters = source.HeightMeters,
                Assembly = source.ConstructionAssembly,
                StructuralProperties = source.StructuralProperties,
                ThermalProperties = source.ThermalProperties,
                FireRating = source.FireRating,
                CustomProperties = source.CustomProperties.Values.ToArray(),
                UserMetadata = Metadata(createdBy),
                BimCompatibility = source.BimCompatibility
            }),
            _ => throw new InvalidOperationException($"Unsupported planar element '{element.GetType().Name}'.")
        };
    }

    /// <summary>
    /// Attaches a copy of a door, window or archway to hostWall at the source distance plus
    /// distanceOffsetMeters, clamped so the cut stays inside the wall.
    /// </summary>
    private static WallOpening CloneOpening(
        WallOpening opening,
        Guid id,
        Wall hostWall,
        WallOpeningPlacementService openingService,
        string modifiedBy,
        double distanceOffsetMeters = 0.0)
    {
        var cut = opening.Geometry.Cut;
        // The allowed range is half the width up to wall length minus half the width. Example:
        // width 0.9 on a 3.0 m wall allows 0.45 to 2.55, so 2.8 becomes 2.55. On a wall shorter
        // than the cut, such as 0.6 m, Math.Max lifts the upper bound to 0.45 so Math.Clamp never
        // gets a minimum above its maximum, and the opening is pinned at 0.45.
        var distance = Math.Clamp(
            cut.DistanceFromStartMeters + distanceOffsetMeters,
            cut.WidthMeters / 2.0,
            Math.Max(cut.WidthMeters / 2.0, hostWall.Length - cut.WidthMeters / 2.0));
        // Each opening kind keeps its own extra data: swing direction for doors, sill height for
        // windows, kind for archways.
        return opening switch
        {
            Door source => openingService.AttachDoor(hostWall.Id, new DoorDefinition
            {
                Id = id,
                Name = CopyName(source.Name),
                DistanceFromWallStartMeters = distance,
                MinimumClearanceMeters = cut.RequiredClearanceMeters,
                Assembly = source.ConstructionAssembly,
                ThermalProperties = source.ThermalProperties,
                FireRating = source.FireRating,
                SwingDirection = source.SwingDirection,
                CustomProperties = source.CustomProperties.Values.ToArray(),
                UserMetadata = Metadata(modifiedBy),
                BimCompatibility = source.BimCompatibility
            }, modifiedBy),
            Window source => openingService.AttachWindow(hostWall.Id, new WindowDefinition
            {
                Id = id,
                Name = CopyName(source.Name),
                DistanceFromWallStartMeters = distance,
                SillHeightMeters = cut.SillHeightMeters,
                MinimumClearanceMeters = cut.RequiredClearanceMeters,
                Assembly = source.ConstructionAssembly,
                ThermalProperties = source.ThermalProperties,
                FireRating = source.FireRating,
                CustomProperties = source.CustomProperties.Values.ToArray(),
                UserMetadata = Metadata(modifiedBy),
                BimCompatibility = source.BimCompatibility
            }, modifiedBy),
            Archway source => openingService.AttachArchway(hostWall.Id, new ArchwayDefinition
            {
                Id = id,
                Name = CopyName(source.Name),
                DistanceFromWallStartMeters = distance,
                MinimumClearanceMeters = cut.RequiredClearanceMeters,
                Assembly = source.ConstructionAssembly,
                ThermalProperties = source.ThermalProperties,
                FireRating = source.FireRating,
                Kind = source.Kind,
                CustomProperties = source.CustomProperties.Values.ToArray(),
                UserMetadata = Metadata(modifiedBy),
                BimCompatibility = source.BimCompatibility
            }, modifiedBy),
            _ => throw new InvalidOperationException($"Unsupported opening '{opening.GetType().Name}'.")
        };
    }

    /// <summary>
    /// Copies a wire or device with its geometry raised by elevationDelta, and points circuit and
    /// placement references at clones through idMap.
    /// </summary>
    private static ElectricalElement CloneElectrical(
        ElectricalElement element,
        Guid id,
        IReadOnlyDictionary<Guid, Guid> idMap,
        double elevationDelta,
        string createdBy)
    {
        // Plan coordinates, sizes and rotation are kept; only elevations change. Other geometry
        // types throw.
        IGeometry geometry = element.Geometry switch
        {
            ElectricalWireGeometry source => new ElectricalWireGeometry(source.Points, source.ElevationMeters + elevationDelta),
            ElectricalDeviceGeometry source => new ElectricalDeviceGeometry(source.Center, source.WidthMeters, source.DepthMeters,
                source.BaseElevationMeters + elevationDelta, source.HeightMeters, source.RotationDegrees),
            _ => throw new InvalidOperationException($"Unsupported electrical geometry '{element.Geometry.GetType().Name}'.")
        };
        var definition = DefinitionFrom(element, id, geometry, createdBy);
        // If the breaker panel is not among the copied elements, the clone's panel reference is
        // cleared, not kept pointing at the original.
        var circuit = RemapCircuit(element.Circuit, idMap);
        // The first matching case wins, and any electrical type not listed throws.
        return element switch
        {
            ElectricalWire source => new ElectricalWire(definition, circuit, source.DisplayColor),
            ElectricalOutlet source => new ElectricalOutlet(definition, circuit, RemapPlacement(source.Placement, idMap), source.DisplayColor),
            LightSwitch source => new LightSwitch(definition, circuit, RemapPlacement(source.Placement, idMap), source.DisplayColor),
            LightFixture source => new LightFixture(definition, circuit, RemapPlacement(source.Placement, idMap), source.DisplayColor),
            CeilingFanFixture source => new CeilingFanFixture(definition, circuit, RemapPlacement(source.Placement, idMap), source.DisplayColor),
            BreakerPanel source => new BreakerPanel(definition, circuit, RemapPlacement(source.Placement, idMap), source.DisplayColor, source.BreakerSlotCount),
            _ => throw new InvalidOperationException($"Unsupported electrical element '{element.GetType().Name}'.")
        };
    }

    /// <summary>
    /// Copies a pipe or fixture with its elevations raised by elevationDelta.
    /// </summary>
    private static PlumbingElement ClonePlumbing(
        PlumbingElement element,
        Guid id,
        double elevationDelta,
        string createdBy)
    {
        // Both pipe ends get the same delta, so slope is kept: ends at 2.0 and 1.9 with delta 3.0
        // become 5.0 and 4.9.
        IGeometry geometry = element.Geometry switch
        {
            PlumbingPipeGeometry source => new PlumbingPipeGeometry(source.Points, source.StartElevationMeters + elevationDelta,
                source.EndElevationMeters + elevationDelta, source.NominalDiameterMeters),
            PlumbingFixtureGeometry source => new PlumbingFixtureGeometry(source.Center, source.WidthMeters, source.DepthMeters,
                source.BaseElevationMeters + elevationDelta, source.HeightMeters, source.RotationDegrees),
            _ => throw new InvalidOperationException($"Unsupported plumbing geometry '{element.Geometry.GetType().Name}'.")
        };
        // Electrical and plumbing clones share DefinitionFrom, which unlike the other clone
        // helpers also copies category and cost.
        var definition = DefinitionFrom(element, id, geometry, createdBy);
        return element switch
        {
            PlumbingPipe source => new PlumbingPipe(definition, source.System),
            PlumbingFixture source => new PlumbingFixture(definition, source.Fixture),
            _ => throw new InvalidOperationException($"Unsupported plumbing element '{element.GetType().Name}'.")
        };
    }

    /// <summary>
    /// Copies a symbol with the same definition and placement. Any sideways shift is applied later
    /// by MoveClone.
    /// </summary>
    private static SymbolElement CloneSymbol(SymbolElement symbol, Guid id, string createdBy)
    {
        return SymbolElement.Create(new SymbolElementDefinition
        {
            Id = id,
            Name = CopyName(symbol.Name),
            SymbolDefinition = symbol.Definition,
            Placement = symbol.Placement,
            Assembly = symbol.ConstructionAssembly,
            StructuralProperties = symbol.StructuralProperties,
            ThermalProperties = symbol.ThermalProperties,
            FireRating = symbol.FireRating,
            CustomProperties = symbol.CustomProperties.Values.ToArray(),
            UserMetadata = Metadata(createdBy),
            BimCompatibility = symbol.BimCompatibility
        });
    }

    /// <summary>
    /// Copies a cabinet with the same parameters, insertion point and rotation.
    /// </summary>
    private static CabinetElement CloneCabinet(CabinetElement cabinet, Guid id, string createdBy)
    {
        return CabinetElement.Create(new CabinetElementDefinition
        {
            Id = id,
            Name = CopyName(cabinet.Name),
            Parameters = cabinet.Parameters,
            InsertionPoint = cabinet.Geometry.InsertionPoint,
            RotationRadians = cabinet.Geometry.RotationRadians,
            Assembly = cabinet.ConstructionAssembly,
            StructuralProperties = cabinet.StructuralProperties,
            ThermalProperties = cabinet.ThermalProperties,
            FireRating = cabinet.FireRating,
            CustomProperties = cabinet.CustomProperties.Values.ToArray(),
            UserMetadata = Metadata(createdBy),
            BimCompatibility = cabinet.BimCompatibility
        });
    }

    /// <summary>
    /// Shifts a freshly built clone in plan and returns the same instance so calls can be nested
    /// around the clone helpers.
    /// </summary>
    private static T MoveClone<T>(T clone, Vector2D displacement, string modifiedBy) where T : BuildingElement
    {
        // Displacements of 1e-9 or shorter count as no move, so a plain in-place copy never calls
        // Move.
        if (displacement.Length <= 1e-9)
            return clone;
        // The first matching case wins, and a type not listed is returned unmoved.
        switch (clone)
        {
            case Wall wall:
                wall.Move(displacement, modifiedBy);
                break;
            case PlanarBuildingElement planar:
                planar.Move(displacement, modifiedBy);
                break;
            case ElectricalWire wire:
                wire.Move(displacement, modifiedBy);
                break;
            case ElectricalDevice electrical:
                electrical.Move(displacement, modifiedBy);
                break;
            case PlumbingPipe pipe:
                pipe.Move(displacement, modifiedBy);
                break;
            case PlumbingFixture fixture:
                fixture.Move(displacement, modifiedBy);
                break;
            case SymbolElement symbol:
                symbol.Move(displacement, modifiedBy);
                break;
            case CabinetElement cabinet:
                cabinet.Move(displacement, modifiedBy);
                break;
        }

        return clone;
    }

    /// <summary>
    /// Gives the signed distance the displacement travels along the wall's centre-line direction.
    /// </summary>
    private static double ProjectDisplacementAlongWall(Wall wall, Vector2D displacement)
    {
        // Normalizing makes the result independent of wall length: direction (4, 0) becomes (1,
        // 0), so a displacement of (1, 2) gives 1 and (−1, 2) gives −1.
        return displacement.Dot(wall.Geometry.CenterLine.Direction.Normalize());
    }

    /// <summary>
    /// Builds the shared constructor input for electrical and plumbing clones from the source's
    /// common properties plus the new id, geometry and metadata.
    /// </summary>
    private static BuildingElementDefinition DefinitionFrom(
        BuildingElement source,
        Guid id,
        IGeometry geometry,
        string createdBy)
    {
        return new BuildingElementDefinition
        {
            Id = id,
            Name = CopyName(source.Name),
            Category = source.Category,
            Geometry = geometry,
            ConstructionAssembly = source.ConstructionAssembly,
            Cost = source.Cost,
            StructuralProperties = source.StructuralProperties,
            ThermalProperties = source.ThermalProperties,
            FireRating = source.FireRating,
            CustomProperties = source.CustomProperties.Values.ToArray(),
            UserMetadata = Metadata(createdBy),
            BimCompatibility = source.BimCompatibility
        };
    }

    /// <summary>
    /// Copies dependencies and port connections between pairs of copied elements onto the matching
    /// clones. Links to elements that were not copied are dropped.
    /// </summary>
    private static void RebuildRelationships(
        BuildingModelDocument document,
        IReadOnlyCollection<BuildingElement> sourceElements,
        IReadOnlyDictionary<Guid, BuildingElement> created,
        string modifiedBy)
    {
        // First pass: each dependency is redirected to the clone of its target, keeping kind and
        // propagation flag.
        foreach (var source in sourceElements)
        {
            if (!created.TryGetValue(source.Id, out var clone))
                continue;
            foreach (var dependency in source.Dependencies)
            {
                if (!created.TryGetValue(dependency.TargetElementId, out var target))
                    continue;
                // Skips a target the clone already depends on, so a repeated dependency in the
                // source is added once.
                if (!clone.Dependencies.Any(existing => existing.TargetElementId == target.Id))
                    clone.AddDependency(new ElementDependency(target.Id, dependency.Kind, dependency.PropagateChanges), modifiedBy);
            }
        }

        // Second pass: a connection can be listed on both ends. This set of order-independent pair
        // keys lets each clone pair be connected at most once during the call.
        var processed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var source in sourceElements)
        {
            if (!created.TryGetValue(source.Id, out var clone))
                continue;
            foreach (var connection in source.ConnectedElements)
            {
                if (!created.TryGetValue(connection.TargetElementId, out var target))
                    continue;
                if (clone.ConnectedElements.Any(existing => existing.TargetElementId == target.Id))
                    continue;
                // Connections missing either port cannot be passed to Connect, so they are not
                // copied.
                if (connection.LocalPort is null || connection.RemotePort is null)
                    continue;
                // PairKey yields the same key for (A, B) and (B, A), so visiting the connection
                // from its other end is caught here.
                var key = PairKey(clone.Id, target.Id);
                if (!processed.Add(key))
                    continue;
                // Connections go through the document, unlike dependencies, which are added on the
                // clone directly.
                document.Connect(clone.Id, connection.LocalPort, target.Id, connection.RemotePort, connection.Kind, modifiedBy);
            }
        }
    }

    /// <summary>
    /// Keeps circuit identifier, voltage, current and load. Only the breaker panel id is remapped,
    /// becoming null when the panel has no entry in idMap.
    /// </summary>
    private static ElectricalCircuitData RemapCircuit(
        ElectricalCircuitData source,
        IReadOnlyDictionary<Guid, Guid> idMap)
    {
        return new(
            source.CircuitIdentifier,
            source.Voltage,
            source.DesignCurrentAmperes,
            source.ConnectedLoadVoltAmperes,
            source.BreakerPanelId is { } id && idMap.TryGetValue(id, out var mapped) ? mapped : null);
    }

    /// <summary>
    /// Keeps size, mounting height, rotation, depth and distance from host start, but refers to the
    /// cloned host wall only. An uncopied host becomes null.
    /// </summary>
    private static ElectricalPlacementData RemapPlacement(
        ElectricalPlacementData source,
        IReadOnlyDictionary<Guid, Guid> idMap)
    {
        Guid? hostWallId = source.HostWallId is { } id && idMap.TryGetValue(id, out var mapped) ? mapped : null;
        return new ElectricalPlacementData(
            source.WidthMeters,
            source.HeightMeters,
            source.MountingHeightMeters,
            source.RotationDegrees,
            hostWallId,
            null,
            source.DepthMeters,
            source.DistanceFromHostStartMeters);
    }

    /// <summary>
    /// Orders the two ids by their 32-digit hex text so the key does not depend on argument order.
    /// </summary>
    private static string PairKey(Guid first, Guid second)
    {
        return string.CompareOrdinal(first.ToString("N"), second.ToString("N")) <= 0
            ? $"{first:N}:{second:N}"
            : $"{second:N}:{first:N}";
    }

    /// <summary>
    /// Appends " Copy" to the name, so "Wall A" becomes "Wall A Copy" and copying that again gives
    /// "Wall A Copy Copy".
    /// </summary>
    private static string CopyName(string? name) => $"{name} Copy";

    /// <summary>
    /// Fills both the created and modified fields with the same user.
    /// </summary>
    private static UserMetadata Metadata(string user)
    {
        // The clock is read once so the created and modified timestamps are identical.
        var now = DateTimeOffset.UtcNow;
        return new UserMetadata(user, now, user, now, 0);
    }
}
