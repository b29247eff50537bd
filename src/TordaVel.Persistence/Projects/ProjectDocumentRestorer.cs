/*
 * Rebuilds a live building model from a persisted project graph, validating and constructing
 * everything before it touches the target. Restore checks the level collection and each element's
 * level reference, then cross-checks every element's type tag against its category code, geometry
 * kind and assembly type. It builds one construction assembly per element id and creates elements
 * in a fixed order, collecting them in a dictionary keyed by id so that openings can find their
 * host walls. Only after all elements exist does it clear the target, add levels and elements, and
 * push a full snapshot into each element. The private helpers map persisted records to domain
 * values and read optional settings from custom properties, with fallbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.Persistence.Projects;

/// <summary>Converts a persisted snapshot graph back into a live building model.</summary>
public sealed class ProjectDocumentRestorer
{
    /// <summary>Replaces the target document with the supplied persisted snapshot graph.</summary>
    public void Restore(ProjectPersistenceDocument source, BuildingModelDocument target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        // A null level collection and an empty one are rejected separately, so the message says
        // which case occurred.
        var levels = source.Levels ?? throw new InvalidDataException(
            "Project contains no level collection.");
        if (levels.Count == 0)
        {
            throw new InvalidDataException("Project must contain at least one level.");
        }

        // Level ids go into a set so each element's reference is a constant-time lookup; two
        // levels with the same id collapse into one entry and both count as present.
        HashSet<Guid> levelIds = levels.Select(level => level.Id).ToHashSet();
        // Only the first element with an unknown level is reported. For example, if levels hold
        // ids A and B and the elements point at A, C and D, the error names the element pointing
        // at C.
        PersistedBuildingElement? missing = source.Elements.FirstOrDefault(
            element => !levelIds.Contains(element.LevelId));
        if (missing is not null)
        {
            throw new InvalidDataException(
                $"Element '{missing.Id}' references missing level '{missing.LevelId}'.");
        }

        // Every element is checked before any assembly or element is built. An unknown type tag
        // therefore fails here with NotSupportedException, and the later casts such as
        // (WallAssembly) can rely on the assembly type matching the element type.
        foreach (PersistedBuildingElement element in source.Elements)
        {
            ValidateDiscriminator(element);
        }

        // Builds exactly one assembly per element id, and every loop below looks up its assembly
        // here. Two elements that share an id make ToDictionary throw ArgumentException, so
        // duplicate ids stop the load before anything is created.
        Dictionary<Guid, ConstructionAssembly> assemblies = source.Elements.ToDictionary(
            element => element.Id,
            element => CreateAssembly(element.Assembly));
        // Collects every built element by id. Openings look up host walls here, the Geometry
        // helper looks up wall-opening hosts here, and the final check compares it against the
        // source to find elements that no loop produced.
        var created = new Dictionary<Guid, BuildingElement>();

        // Walls must be built before the opening loop, because openings resolve their host through
        // created and fail if the wall is not there yet.
        foreach (PersistedBuildingElement item in source.Elements.Where(
            element => element.ElementType == "Wall"))
        {
            // ValidateDiscriminator already required the geometry kind "Wall", but the Wall
            // snapshot itself can still be null, so its absence is reported here.
            WallGeometrySnapshot wall = item.Geometry.Wall
                ?? throw new InvalidDataException($"Wall '{item.Id}' has no wall geometry.");
            // The cast holds because ValidateDiscriminator required ConstructionAssemblyType.Wall
            // and CreateAssembly maps that type to WallAssembly.
            var assembly = (WallAssembly)assemblies[item.Id];
            // The wall definition carries no thickness, openings, cost, level, dependencies or
            // connections. The snapshot pass at the end of Restore supplies those values.
            created[item.Id] = Wall.Create(new WallDefinition
            {
                Id = item.Id,
                Name = item.Name,
                Start = wall.Start,
                End = wall.End,
                HeightMeters = wall.HeightMeters,
                Assembly = assembly,
                IsLoadBearing = item.StructuralProperties.IsLoadBearing,
                ThermalProperties = item.ThermalProperties,
                FireRating = item.FireRating,
                CustomProperties = item.CustomProperties,
                UserMetadata = UserMetadata(item.UserMetadata),
                BimCompatibility = Bim(item.BimCompatibility),
            });
        }

        // Floors, roofs, foundations and vertical connectors all use the PlanarElement geometry
        // snapshot, so they share one loop and one footprint conversion.
        foreach (PersistedBuildingElement item in source.Elements.Where(
            element => element.ElementType == "Floor"
                || element.ElementType == "Roof"
                || element.ElementType == "Foundation"
                || element.ElementType == "VerticalConnector"))
        {
            PlanarElementGeometrySnapshot geometry = item.Geometry.PlanarElement
                ?? throw new InvalidDataException($"Planar element '{item.Id}' has no footprint geometry.");
            // The footprint polygon is built once per element and passed to whichever constructor
            // the switch below selects.
            var footprint = new Polygon(geometry.FootprintVertices);
            // The switch keys on the same type tag that the loop filter used, so its throwing
            // default arm is reached only if the filter and the arms fall out of step. Roofs map
            // the snapshot's EdgeOffsetMeters onto OverhangMeters, and the other planar types
            // ignore that value.
            created[item.Id] = item.ElementType switch
            {
                "Floor" => FloorElement.Create(new FloorElementDefinition
                {
                    Id = item.Id,
                    Name = item.Name,
                    Footprint = footprint,
                    BaseElevationMeters = geometry.BaseElevationMeters,
                    HeightMeters = geometry.HeightMeters,
                    Assembly = (FloorAssembly)assemblies[item.Id],
                    StructuralProperties = item.StructuralProperties,
                    ThermalProperties = item.ThermalProperties,
                    FireRating = item.FireRating,
                    CustomProperties = item.CustomProperties,
                    UserMetadata = UserMetadata(item.UserMetadata),
                    BimCompatibility = Bim(item.BimCompatibility),
                }),
                "Roof" => RoofElement.Create(new RoofElementDefinition
                {
                    Id = item.Id,
                    Name = item.Name,
                    Footprint = footprint,
                    BaseElevationMeters = geometry.BaseElevationMeters,
                    HeightMeters = geometry.HeightMeters,
                    OverhangMeters = geometry.EdgeOffsetMeters,
                    Assembly = (RoofAssembly)assemblies[item.Id],
                    StructuralProperties = item.StructuralProperties,
                    ThermalProperties = item.ThermalProperties,
                    FireRating = item.FireRating,
                    CustomProperties = item.CustomProperties,
                    UserMetadata = UserMetadata(item.UserMetadata),
                    BimCompatibility = Bim(item.BimCompatibility),
                }),
                "Foundation" => FoundationElement.Create(new FoundationElementDefinition
                {
                    Id = item.Id,
                    Name = item.Name,
                    Footprint = footprint,
                    BaseElevationMeters = geometry.BaseElevationMeters,
                    HeightMeters = geometry.HeightMeters,
                    Assembly = (FoundationAssembly)assemblies[item.Id],
                    StructuralProperties = item.StructuralProperties,
                    ThermalProperties = item.ThermalProperties,
                    FireRating = item.FireRating,
                    CustomProperties = item.CustomProperties,
                    UserMetadata = UserMetadata(item.UserMetadata),
                    BimCompatibility = Bim(item.BimCompatibility),
                }),
                "VerticalConnector" => VerticalConnectorElement.Create(new VerticalConnectorDefinition
                {
                    Id = item.Id,
                    Name = item.Name,
                    Footprint = footprint,
                    BaseElevationMeters = geometry.BaseElevationMeters,
                    HeightMeters = geometry.HeightMeters,
                    ConnectorKind = VerticalConnectorKind(item),
                    SourceLevelId = VerticalConnectorLevel(item, "SourceLevelId", item.LevelId),
                    TargetLevelId = VerticalConnectorLevel(item, "TargetLevelId", item.LevelId),
                    Assembly = (VerticalConnectorAssembly)assemblies[item.Id],
                    StructuralProperties = item.StructuralProperties,
                    ThermalProperties = item.ThermalProperties,
                    FireRating = item.FireRating,
                    CustomProperties = item.CustomProperties,
                    UserMetadata = UserMetadata(item.UserMetadata),
                    BimCompatibility = Bim(item.BimCompatibility),
                }),
                _ => throw new InvalidDataException(
                    $"Planar element '{item.Id}' has unsupported type '{item.ElementType}'."),
            };
        }

        // Runs after the wall loop, so every persisted wall is already in created when an opening
        // resolves its host.
        foreach (PersistedBuildingElement item in source.Elements.Where(
            element => element.ElementType == "Door"
                || element.ElementType == "Window"
                || element.ElementType == "Archway"))
        {
            // Doors, windows and archways all carry the WallOpening snapshot, which holds the host
            // wall id and the cut along that wall.
            WallOpeningGeometrySnapshot opening = item.Geometry.WallOpening
                ?? throw new InvalidDataException($"Opening '{item.Id}' has no hosted-opening geometry.");
            // The host id must resolve to an element that is a Wall. An id that belongs to a
            // floor, for example, is rejected with the same "missing wall" message as an id that
            // is not present at all.
            if (!created.TryGetValue(opening.HostWallId, out BuildingElement? hostElement)
                || hostElement is not Wall host)
            {
                throw new InvalidDataException(
                    $"Opening '{item.Id}' references missing wall '{opening.HostWallId}'.");
            }

            // The cut supplies the distance from the wall start and the required clearance for
            // every opening kind, and only windows also take a sill height. Archways use
            // DoorAssembly, which matches the Door assembly type that ValidateDiscriminator
            // demands for them.
            created[item.Id] = item.ElementType switch
            {
                "Door" => Door.Create(new DoorDefinition
                {
                    Id = item.Id,
                    Name = item.Name,
                    DistanceFromWallStartMeters = opening.Cut.DistanceFromStartMeters,
                    MinimumClearanceMeters = opening.Cut.RequiredClearanceMeters,
                    Assembly = (DoorAssembly)assemblies[item.Id],
                    ThermalProperties = item.ThermalProperties,
                    FireRating = item.FireRating,
                    CustomProperties = item.CustomProperties,
                    UserMetadata = UserMetadata(item.UserMetadata),
                    BimCompatibility = Bim(item.BimCompatibility),
                }, host),
                "Window" => Window.Create(new WindowDefinition
                {
                    Id = item.Id,
                    Name = item.Name,
                    DistanceFromWallStartMeters = opening.Cut.DistanceFromStartMeters,
                    SillHeightMeters = opening.Cut.SillHeightMeters,
                    MinimumClearanceMeters = opening.Cut.RequiredClearanceMeters,
                    Assembly = (WindowAssembly)assemblies[item.Id],
                    ThermalProperties = item.ThermalProperties,
                    FireRating = item.FireRating,
                    CustomProperties = item.CustomProperties,
                    UserMetadata = UserMetadata(item.UserMetadata),
                    BimCompatibility = Bim(item.BimCompatibility),
                }, host),
                "Archway" => Archway.Create(new ArchwayDefinition
                {
                    Id = item.Id,
                    Name = item.Name,
                    DistanceFromWallStartMeters = opening.Cut.DistanceFromStartMeters,
                    MinimumClearanceMeters = opening.Cut.RequiredClearanceMeters,
                    Assembly = (DoorAssembly)assemblies[item.Id],
                    ThermalProperties = item.ThermalProperties,
                    FireRating = item.FireRating,
                    CustomProperties = item.CustomProperties,
                    Kind = ArchwayKindFromProperties(item.CustomProperties),
                    UserMetadata = UserMetadata(item.UserMetadata),
                    BimCompatibility = Bim(item.BimCompatibility),
                }, host),
                _ => throw new NotSupportedException(
                    $"Loading persisted category '{item.Category.Name}' is not supported."),
            };
        }

        // Electrical types are built from a generic BuildingElementDefinition and are not created
        // through a typed factory. The definition's geometry comes from the shared Geometry
        // helper, which handles both the ElectricalWire and ElectricalDevice kinds.
        foreach (PersistedBuildingElement item in source.Elements.Where(static element =>
            element.ElementType == "ElectricalWire"
            || element.ElementType == "ElectricalOutlet"
            || element.ElementType == "LightSwitch"
            || element.ElementType == "LightFixture"
            || element.ElementType == "CeilingFanFixture"
            || element.ElementType == "BreakerPanel"))
        {
            // Every electrical type needs the electrical state record, including wires, which use
            // only its circuit and display colour.
            ElectricalElementState state = item.ElectricalState
                ?? throw new InvalidDataException($"Electrical element '{item.Id}' has no electrical state.");
            var definition = new BuildingElementDefinition
            {
                Id = item.Id,
                LevelId = item.LevelId,
                Name = item.Name,
                Category = item.Category,
                Geometry = Geometry(item, created),
                ConstructionAssembly = assemblies[item.Id],
                Cost = item.Cost,
                StructuralProperties = item.StructuralProperties,
                ThermalProperties = item.ThermalProperties,
                FireRating = item.FireRating,
                CustomProperties = item.CustomProperties,
                UserMetadata = UserMetadata(item.UserMetadata),
                Dependencies = item.Dependencies,
                Connections = item.Connections,
                BimCompatibility = Bim(item.BimCompatibility),
            };
            // Wires have no placement. Every other electrical device requires one through
            // RequirePlacement, which throws if it is absent. A breaker panel whose slot count was
            // not saved gets 12 slots.
            created[item.Id] = item.ElementType switch
            {
                "ElectricalWire" => new ElectricalWire(
                    definition,
                    state.Circuit,
                    state.DisplayColor),
                "ElectricalOutlet" => new ElectricalOutlet(
                    definition,
                    state.Circuit,
                    RequirePlacement(state, item.Id),
                    state.DisplayColor),
                "LightSwitch" => new LightSwitch(
                    definition,
                    state.Circuit,
                    RequirePlacement(state, item.Id),
                    state.DisplayColor),
                "LightFixture" => new LightFixture(
                    definition,
                    state.Circuit,
                    RequirePlacement(state, item.Id),
                    state.DisplayColor),
                "CeilingFanFixture" => new CeilingFanFixture(
                    definition,
                    state.Circuit,
                    RequirePlacement(state, item.Id),
                    state.DisplayColor),
                "BreakerPanel" => new BreakerPanel(
                    definition,
                    state.Circuit,
                    RequirePlacement(state, item.Id),
                    state.DisplayColor,
                    state.BreakerSlotCount ?? BreakerPanelConnectionLayout.DefaultNodeCount),
                _ => throw new InvalidDataException($"Unknown electrical type '{item.ElementType}'."),
            };
        }

        // Plumbing follows the same generic-definition pattern as electrical. The type-specific
        // part of the state is required and depends on which of the two plumbing types is being
        // built.
        foreach (PersistedBuildingElement item in source.Elements.Where(static element =>
            element.ElementType is "PlumbingPipe" or "PlumbingFixture"))
        {
            PlumbingElementState state = item.PlumbingState
                ?? throw new InvalidDataException($"Plumbing element '{item.Id}' has no plumbing state.");
            var definition = new BuildingElementDefinition
            {
                Id = item.Id,
                LevelId = item.LevelId,
                Name = item.Name,
                Category = item.Category,
                Geometry = Geometry(item, created),
                ConstructionAssembly = assemblies[item.Id],
                Cost = item.Cost,
                StructuralProperties = item.StructuralProperties,
                ThermalProperties = item.ThermalProperties,
                FireRating = item.FireRating,
                CustomProperties = item.CustomProperties,
                UserMetadata = UserMetadata(item.UserMetadata),
                Dependencies = item.Dependencies,
                Connections = item.Connections,
                BimCompatibility = Bim(item.BimCompatibility),
            };
            // A pipe needs the System part of the plumbing state and a fixture needs the Fixture
            // part; if the needed part is missing, the load stops with a message naming the
            // element.
            created[item.Id] = item.ElementType switch
            {
                "PlumbingPipe" => new PlumbingPipe(
                    definition,
                    state.System ?? throw new InvalidDataException(
                        $"Plumbing pipe '{item.Id}' has no system state.")),
                "PlumbingFixture" => new PlumbingFixture(
                    definition,
                    state.Fixture ?? throw new InvalidDataException(
                        $"Plumbing fixture '{item.Id}' has no fixture state.")),
                _ => throw new InvalidDataException($"Unknown plumbing type '{item.ElementType}'."),
            };
        }

        // All seven HVAC types share one state record. Each constructor requires a different part
        // of that record and also receives the record's System value as stored.
        foreach (PersistedBuildingElement item in source.Elements.Where(static element =>
            element.ElementType == "HvacDuct"
            || element.ElementType == "HvacZone"
            || element.ElementType == "HvacSupplyRegister"
            || element.ElementType == "HvacReturnRegister"
            || element.ElementType == "HvacAirHandler"
            || element.ElementType == "HvacThermostat"
            || element.ElementType == "HvacCondenser"))
        {
            HvacElementState state = item.HvacState
                ?? throw new InvalidDataException($"HVAC element '{item.Id}' has no HVAC state.");
            var definition = new BuildingElementDefinition
            {
                Id = item.Id,
                LevelId = item.LevelId,
                Name = item.Name,
                Category = item.Category,
                Geometry = Geometry(item, created),
                ConstructionAssembly = assemblies[item.Id],
                Cost = item.Cost,
                StructuralProperties = item.StructuralProperties,
                ThermalProperties = item.ThermalProperties,
                FireRating = item.FireRating,
                CustomProperties = item.CustomProperties,
                UserMetadata = UserMetadata(item.UserMetadata),
                Dependencies = item.Dependencies,
                Connections = item.Connections,
                BimCompatibility = Bim(item.BimCompatibility),
            };
            // Supply and return registers both need the Register part, air handlers and condensers
            // both need the Equipment part, and ducts, thermostats and zones need their own parts.
            // Whichever part the type needs must be present or the load fails.
            created[item.Id] = item.ElementType switch
            {
                "HvacDuct" => new DuctRun(
                    definition,
                    state.Duct ?? throw new InvalidDataException(
                        $"HVAC duct '{item.Id}' has no duct state."),
                    state.System),
                "HvacSupplyRegister" => new SupplyRegister(
                    definition,
                    state.Register ?? throw new InvalidDataException(
                        $"HVAC supply register '{item.Id}' has no register state."),
                    state.System),
                "HvacReturnRegister" => new ReturnRegister(
                    definition,
                    state.Register ?? throw new InvalidDataException(
                        $"HVAC return register '{item.Id}' has no register state."),
                    state.System),
                "HvacAirHandler" => new AirHandler(
                    definition,
                    state.Equipment ?? throw new InvalidDataException(
                        $"HVAC air handler '{item.Id}' has no equipment state."),
                    state.System),
                "HvacCondenser" => new Condenser(
                    definition,
                    state.Equipment ?? throw new InvalidDataException(
                        $"HVAC condenser '{item.Id}' has no equipment state."),
                    state.System),
                "HvacThermostat" => new Thermostat(
                    definition,
                    state.Thermostat ?? throw new InvalidDataException(
                        $"HVAC thermostat '{item.Id}' has no thermostat state."),
                    state.System),
                "HvacZone" => new HvacZone(
                    definition,
                    state.Zone ?? throw new InvalidDataException(
                        $"HVAC zone '{item.Id}' has no zone state."),
                    state.System),
                _ => throw new InvalidDataException($"Unknown HVAC type '{item.ElementType}'."),
            };
        }

        // Cabinets are placed by parameters, an insertion point and a rotation in radians rather
        // than by a footprint.
        foreach (PersistedBuildingElement item in source.Elements.Where(
            element => element.ElementType == "Cabinet"))
        {
            CabinetGeometrySnapshot geometry = item.Geometry.Cabinet
                ?? throw new InvalidDataException($"Cabinet '{item.Id}' has no cabinet geometry.");
            created[item.Id] = CabinetElement.Create(new CabinetElementDefinition
            {
                Id = item.Id,
                Name = item.Name,
                Parameters = geometry.Parameters,
                InsertionPoint = geometry.InsertionPoint,
                RotationRadians = geometry.RotationRadians,
                Assembly = (CabinetAssembly)assemblies[item.Id],
                StructuralProperties = item.StructuralProperties,
                ThermalProperties = item.ThermalProperties,
                FireRating = item.FireRating,
                CustomProperties = item.CustomProperties,
                UserMetadata = UserMetadata(item.UserMetadata),
                BimCompatibility = Bim(item.BimCompatibility),
            });
        }

        // Imported symbols convert their stored symbol definition to the domain form both here and
        // again in the Geometry helper during the snapshot pass.
        foreach (PersistedBuildingElement item in source.Elements.Where(
            element => element.ElementType == "ImportedSymbol"))
        {
            SymbolInstanceGeometrySnapshot geometry = item.Geometry.SymbolInstance
                ?? throw new InvalidDataException(
                    $"Imported symbol '{item.Id}' has no symbol geometry.");
            created[item.Id] = SymbolElement.Create(new SymbolElementDefinition
            {
                Id = item.Id,
                Name = item.Name,
                SymbolDefinition = geometry.Definition.ToDomain(),
                Placement = geometry.Placement,
                Assembly = (ImportedSymbolAssembly)assemblies[item.Id],
                StructuralProperties = item.StructuralProperties,
                ThermalProperties = item.ThermalProperties,
                FireRating = item.FireRating,
                CustomProperties = item.CustomProperties,
                UserMetadata = UserMetadata(item.UserMetadata),
                BimCompatibility = Bim(item.BimCompatibility),
            });
        }

        // Lists the distinct type tags of any source elements that none of the loops above
        // produced. Tags that differ only in case are reported once, because the comparer ignores
        // case.
        string[] unsupported = source.Elements.Where(
            element => !created.ContainsKey(element.Id))
            .Select(element => element.ElementType)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (unsupported.Length > 0)
        {
            throw new NotSupportedException(
                $"Loading persisted element type(s) '{string.Join(", ", unsupported)}' "
                + "is not supported.");
        }

        // Everything above only reads the source and fills local collections. Any exception thrown
        // before this point leaves the target's existing content in place, and from here on the
        // target is being replaced.
        target.Clear();
        // All levels go in before any element, so every element's level id refers to a level the
        // target already holds.
        foreach (BuildingLevel level in levels)
        {
            target.AddLevel(level);
        }

        foreach (BuildingElement element in created.Values)
        {
            target.Add(element);
        }

        // Pushes a complete snapshot into every element after the target holds all levels and
        // elements. This supplies values the typed definitions did not carry: cost, dependencies,
        // connections and level for walls, floors, roofs, foundations, connectors, cabinets,
        // symbols and openings; wall thickness and openings; and the electrical, plumbing and HVAC
        // state records.
        foreach (PersistedBuildingElement item in source.Elements)
        {
            // The snapshot reuses the assembly instance the element was built with, and it
            // rebuilds geometry through the same helper. For wall openings, that means the host is
            // the same Wall instance that is now in the target.
            created[item.Id].RestoreSnapshot(new BuildingElementSnapshot(
                item.Id,
                item.Name,
                item.Category,
                Geometry(item, created),
                assemblies[item.Id],
                item.Cost,
                item.StructuralProperties,
                item.ThermalProperties,
                item.FireRating,
                item.CustomProperties,
                UserMetadata(item.UserMetadata),
                Bim(item.BimCompatibility),
                item.Dependencies,
                item.Connections,
                item.ElectricalState,
                item.PlumbingState,
                item.LevelId,
                item.HvacState));
        }
    }

    /// <summary>
    /// Builds the domain geometry from whichever geometry snapshot the element's Kind names. The
    /// when guards also require that snapshot to be non-null; a kind whose snapshot is missing
    /// falls through to the NotSupportedException arm. Wall geometry includes thickness and
    /// openings, which the wall definition in Restore does not.
    /// </summary>
    private static IGeometry Geometry(
        PersistedBuildingElement item,
        IReadOnlyDictionary<Guid, BuildingElement> created)
    {
        return item.Geometry.Kind switch
        {
            "Wall" when item.Geometry.Wall is { } wall => new WallGeometry(
                wall.Start,
                wall.End,
                wall.HeightMeters,
                wall.ThicknessMeters,
                wall.Openings),
            "WallOpening" when item.Geometry.WallOpening is { } opening =>
                new WallOpeningGeometry((Wall)created[opening.HostWallId], opening.Cut),
            "PlanarElement" when item.Geometry.PlanarElement is { } planar =>
                new PlanarElementGeometry(
                    new Polygon(planar.FootprintVertices),
                    planar.BaseElevationMeters,
                    planar.HeightMeters,
                    planar.EdgeOffsetMeters),
            "ElectricalWire" when item.Geometry.ElectricalWire is { } wire =>
                new ElectricalWireGeometry(wire.Points, wire.ElevationMeters),
            "ElectricalDevice" when item.Geometry.ElectricalDevice is { } device =>
                new ElectricalDeviceGeometry(
                    device.Center,
                    device.WidthMeters,
                    device.DepthMeters,
                    device.BaseElevationMeters,
                    device.HeightMeters,
                    device.RotationDegrees),
            "PlumbingPipe" when item.Geometry.PlumbingPipe is { } pipe =>
                new PlumbingPipeGeometry(
                    pipe.Points,
                    pipe.StartElevationMeters,
                    pipe.EndElevationMeters,
                    pipe.NominalDiameterMeters),
            "PlumbingFixture" when item.Geometry.PlumbingFixture is { } fixture =>
                new PlumbingFixtureGeometry(
                    fixture.Center,
                    fixture.WidthMeters,
                    fixture.DepthMeters,
                    fixture.BaseElevationMeters,
                    fixture.HeightMeters,
                    fixture.RotationDegrees),
            "HvacDuct" when item.Geometry.HvacDuct is { } duct =>
                new HvacDuctGeometry(
                    duct.Points,
                    duct.StartElevationMeters,
                    duct.EndElevationMeters,
                    duct.Shape,
                    duct.WidthMeters,
                    duct.HeightMeters,
                    duct.DiameterMeters),
            "HvacDevice" when item.Geometry.HvacDevice is { } device =>
                new HvacDeviceGeometry(
                    device.Center,
                    device.WidthMeters,
                    device.DepthMeters,
                    device.BaseElevationMeters,
                    device.HeightMeters,
                    device.RotationDegrees),
            "HvacZone" when item.Geometry.HvacZone is { } zone =>
                new HvacZoneGeometry(
                    new Polygon(zone.FootprintVertices),
                    zone.BaseElevationMeters,
                    zone.HeightMeters),
            "SymbolInstance" when item.Geometry.SymbolInstance is { } symbol =>
                new SymbolInstanceGeometry(
                    symbol.Definition.ToDomain(),
                    symbol.Placement),
            "Cabinet" when item.Geometry.Cabinet is { } cabinet =>
                new CabinetGeometry(
                    cabinet.Parameters,
                    cabinet.InsertionPoint,
                    cabinet.RotationRadians),
            _ => throw new NotSupportedException(
                $"Geometry kind '{item.Geometry.Kind}' cannot be loaded."),
        };
    }

    /// <summary>
    /// Maps each assembly type to its concrete assembly class and hands it the same definition. An
    /// enum value without an arm throws ArgumentOutOfRangeException, which surfaces from the
    /// ToDictionary call in Restore.
    /// </summary>
    private static ConstructionAssembly CreateAssembly(ConstructionAssemblyDefinition definition)
    {
        return definition.Type switch
        {
            ConstructionAssemblyType.Wall => new WallAssembly(definition),
            ConstructionAssemblyType.Door => new DoorAssembly(definition),
            ConstructionAssemblyType.Window => new WindowAssembly(definition),
            ConstructionAssemblyType.Floor => new FloorAssembly(definition),
            ConstructionAssemblyType.Roof => new RoofAssembly(definition),
            ConstructionAssemblyType.Foundation => new FoundationAssembly(definition),
            ConstructionAssemblyType.Ceiling => new CeilingAssembly(definition),
            ConstructionAssemblyType.Electrical => new ElectricalAssembly(definition),
            ConstructionAssemblyType.Plumbing => new PlumbingAssembly(definition),
            ConstructionAssemblyType.Hvac => new HvacAssembly(definition),
            ConstructionAssemblyType.VerticalConnector => new VerticalConnectorAssembly(definition),
            ConstructionAssemblyType.ImportedSymbol => new ImportedSymbolAssembly(definition),
            ConstructionAssemblyType.Cabinet => new CabinetAssembly(definition),
            _ => throw new ArgumentOutOfRangeException(nameof(definition)),
        };
    }

    /// <summary>
    /// Holds the table of allowed combinations: each element type tag fixes one category code, one
    /// geometry kind and one assembly type. Some types share entries. Door, window and archway all
    /// use WallOpening geometry, and archways use the Door assembly type. Supply and return
    /// registers share a category, as do air handlers and condensers. An unknown tag throws
    /// NotSupportedException.
    /// </summary>
    private static void ValidateDiscriminator(PersistedBuildingElement element)
    {
        (string Category, string Geometry, ConstructionAssemblyType Assembly) expected =
            element.ElementType switch
            {
                "Wall" => (
                    ElementCategory.Wall.Code,
                    "Wall",
                    ConstructionAssemblyType.Wall),
                "Door" => (
                    ElementCategory.Door.Code,
                    "WallOpening",
                    ConstructionAssemblyType.Door),
                "Window" => (
                    ElementCategory.Window.Code,
                    "WallOpening",
                    ConstructionAssemblyType.Window),
                "Archway" => (
                    ElementCategory.Archway.Code,
                    "WallOpening",
                    ConstructionAssemblyType.Door),
                "Floor" => (
                    ElementCategory.Floor.Code,
                    "PlanarElement",
                    ConstructionAssemblyType.Floor),
                "Roof" => (
                    ElementCategory.Roof.Code,
                    "PlanarElement",
                    ConstructionAssemblyType.Roof),
                "Foundation" => (
                    ElementCategory.Foundation.Code,
                    "PlanarElement",
                    ConstructionAssemblyType.Foundation),
                "ElectricalWire" => (
                    ElementCategory.ElectricalWire.Code,
                    "ElectricalWire",
                    ConstructionAssemblyType.Electrical),
                "ElectricalOutlet" => (
                    ElementCategory.ElectricalOutlet.Code,
                    "ElectricalDevice",
                    ConstructionAssemblyType.Electrical),
                "LightSwitch" => (
                    ElementCategory.LightSwitch.Code,
                    "ElectricalDevice",
                    ConstructionAssemblyType.Electrical),
                "LightFixture" => (
                    ElementCategory.LightFixture.Code,
                    "ElectricalDevice",
                    ConstructionAssemblyType.Electrical),
                "CeilingFanFixture" => (
                    ElementCategory.FanFixture.Code,
                    "ElectricalDevice",
                    ConstructionAssemblyType.Electrical),
                "BreakerPanel" => (
                    ElementCategory.BreakerPanel.Code,
                    "ElectricalDevice",
                    ConstructionAssemblyType.Electrical),
                "PlumbingPipe" => (
                    ElementCategory.PlumbingPipe.Code,
                    "PlumbingPipe",
                    ConstructionAssemblyType.Plumbing),
                "PlumbingFixture" => (
                    ElementCategory.PlumbingFixture.Code,
                    "PlumbingFixture",
                    ConstructionAssemblyType.Plumbing),
                "HvacDuct" => (
                    ElementCategory.HvacDuct.Code,
                    "HvacDuct",
                    ConstructionAssemblyType.Hvac),
                "HvacSupplyRegister" => (
                    ElementCategory.HvacRegister.Code,
                    "HvacDevice",
                    ConstructionAssemblyType.Hvac),
                "HvacReturnRegister" => (
                    ElementCategory.HvacRegister.Code,
                    "HvacDevice",
                    ConstructionAssemblyType.Hvac),
                "HvacAirHandler" => (
                    ElementCategory.HvacEquipment.Code,
                    "HvacDevice",
                    ConstructionAssemblyType.Hvac),
                "HvacCondenser" => (
                    ElementCategory.HvacEquipment.Code,
                    "HvacDevice",
                    ConstructionAssemblyType.Hvac),
                "HvacThermostat" => (
                    ElementCategory.HvacThermostat.Code,
                    "HvacDevice",
                    ConstructionAssemblyType.Hvac),
                "HvacZone" => (
                    ElementCategory.HvacZone.Code,
                    "HvacZone",
                    ConstructionAssemblyType.Hvac),
                "VerticalConnector" => (
                    ElementCategory.VerticalConnector.Code,
                    "PlanarElement",
                    ConstructionAssemblyType.VerticalConnector),
                "ImportedSymbol" => (
                    ElementCategory.ImportedSymbol.Code,
                    "SymbolInstance",
                    ConstructionAssemblyType.ImportedSymbol),
                "Cabinet" => (
                    ElementCategory.Cabinet.Code,
                    "Cabinet",
                    ConstructionAssemblyType.Cabinet),
                _ => throw new NotSupportedException(
                    $"Loading persisted element type '{element.ElementType}' is not supported."),
            };

        // Category codes are compared ignoring case. Geometry kinds are compared ordinally, so
        // case counts. For example, a Window whose geometry kind is "wallopening" fails the second
        // check even though a category code in a different case would pass the first.
        if (!string.Equals(element.Category.Code, expected.Category, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"Element '{element.Id}' type '{element.ElementType}' conflicts with category "
                + $"'{element.Category.Code}'.");
        }

        if (!string.Equals(element.Geometry.Kind, expected.Geometry, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Element '{element.Id}' type '{element.ElementType}' conflicts with geometry "
                + $"'{element.Geometry.Kind}'.");
        }

        // The assembly check is what makes the concrete-class casts in Restore hold.
        // CreateAssembly turns each checked type into one specific class, and the cast for each
        // element type matches that class.
        if (element.Assembly.Type != expected.Assembly)
        {
            throw new InvalidDataException(
                $"Element '{element.Id}' type '{element.ElementType}' conflicts with assembly "
                + $"'{element.Assembly.Type}'.");
        }
    }

    /// <summary>
    /// Takes the first custom property named ArchwayKind, matching the name in any case, and parses
    /// its value ignoring case. A missing property, or a value that names no member, yields
    /// Square.
    /// </summary>
    private static ArchwayKind ArchwayKindFromProperties(
        IEnumerable<CustomProperty> properties)
    {
        CustomProperty? property = properties.FirstOrDefault(
            candidate => string.Equals(
                candidate.Name,
                "ArchwayKind",
                StringComparison.OrdinalIgnoreCase));
        // Enum.TryParse also accepts a numeric string, so a stored number is converted to
        // ArchwayKind and the parse succeeds.
        return property is not null
            && Enum.TryParse(property.Value, ignoreCase: true, out ArchwayKind kind)
                ? kind
                : ArchwayKind.Square;
    }

    /// <summary>
    /// Copies each persisted metadata field into the domain record one for one. It is called on
    /// every create and again in the snapshot pass, so each call yields a fresh record.
    /// </summary>
    private static UserMetadata UserMetadata(PersistedUserMetadata data)
    {
        return new UserMetadata(
            data.CreatedBy,
            data.CreatedAt,
            data.ModifiedBy,
            data.ModifiedAt,
            data.Revision,
            data.Tags,
            data.Attributes);
    }

    /// <summary>
    /// Maps the persisted BIM fields (schema version, IFC id and entity, classifications, external
    /// identifiers) onto the domain record, field for field.
    /// </summary>
    private static BimCompatibilityData Bim(PersistedBimCompatibilityData data)
    {
        return new BimCompatibilityData(
            data.TordaVelSchemaVersion,
            data.IfcGlobalId,
            data.IfcEntity,
            data.Classifications,
            data.ExternalIdentifiers);
    }

    /// <summary>
    /// Used for every electrical device except wires. It turns a missing placement into an error
    /// that names the element.
    /// </summary>
    private static ElectricalPlacementData RequirePlacement(
        ElectricalElementState state,
        Guid elementId)
    {
        return state.Placement
            ?? throw new InvalidDataException(
                $"Electrical device '{elementId}' has no placement state.");
    }

    /// <summary>
    /// Unlike the archway lookup, this matches the property name exactly and parses the value
    /// case-sensitively. A missing property gives a null value, so TryParse fails and the result is
    /// Stair. The fallback is fully qualified because inside this class the simple name
    /// VerticalConnectorKind in an expression refers to this method.
    /// </summary>
    private static VerticalConnectorKind VerticalConnectorKind(PersistedBuildingElement item)
    {
        string? value = item.CustomProperties.FirstOrDefault(
            property => property.Name == "VerticalConnectorKind")?.Value;
        return Enum.TryParse(value, out VerticalConnectorKind kind)
            ? kind
            : TordaVel.BuildingModel.VerticalConnectorKind.Stair;
    }

    /// <summary>
    /// Reads a level id from the named custom property and falls back to the element's own level.
    /// For example, a value of "abc", a missing property or an all-zero Guid all yield the
    /// fallback, while a well-formed non-empty Guid is returned as stored.
    /// </summary>
    private static Guid VerticalConnectorLevel(
        PersistedBuildingElement item,
        string propertyName,
        Guid fallback)
    {
        string? value = item.CustomProperties.FirstOrDefault(
            property => property.Name == propertyName)?.Value;
        return Guid.TryParse(value, out Guid level) && level != Guid.Empty ? level : fallback;
    }
}
