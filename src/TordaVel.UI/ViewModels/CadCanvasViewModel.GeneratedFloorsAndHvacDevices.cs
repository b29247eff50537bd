/*
 * Turns canvas actions into undoable document changes for floors derived from walls, host links of
 * planar footprints, cancelling in-progress operations, HVAC devices and zones, and electrical
 * devices mounted on walls. Each action reads input text or geometry and builds elements through
 * factory and placement services. It then runs one command through commandHistory, refreshes the
 * scene, updates the selection and sets ToolPrompt. ArgumentException and
 * InvalidOperationException from parsing, validation or services are caught and shown in
 * ToolPrompt as a rejection message. Floor creation, replacement and removal all find generated
 * elements the same way: by a DerivedFrom dependency on a wall that still exists in the document.
 */
using System.Linq;
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Drawing;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.UI.ViewModels;

public sealed partial class CadCanvasViewModel : ObservableObject
{
    /// <summary>
    /// Builds floors from the connected regions enclosed by the non-underlay walls on one level,
    /// and replaces that level's earlier wall-derived floors in a single undoable command.
    /// Everything is computed before Execute, so a rejection leaves the document unchanged.
    /// </summary>
    private void CreateFloorsFromEnclosedRooms()
    {
        try
        {
            // Underlay elements are excluded, so reference drawings never contribute walls to
            // floor detection.
            var activeWalls = VisibleLevelElements()
                .OfType<Wall>()
                .Where(wall => !IsUnderlayElement(wall.Id))
                .ToArray();
            // Throws when the walls span more than one level; the catch below turns that into a
            // prompt.
            var levelId = ResolveCommonElementLevel(activeWalls, "Floor generation requires walls on one active level.");
            // Captured before the command runs, so the command deletes only the old generated
            // floors and never the ones it is about to add.
            var existingGeneratedFloorIds = ActiveLevelGeneratedFloorIds(levelId);
            var footprints = wallDerivedFootprintService.CreateConnectedWalkableFootprints(activeWalls, 1e-7);
            // An empty result is raised as an exception, so the existing generated floors are kept
            // and the user sees the rejection prompt.
            if (footprints.Count == 0)
            {
                throw new InvalidOperationException("No connected walkable floor regions were detected.");
            }
            var generated = footprints
                .Select(footprint =>
                {
                    // A floor is hosted by the walls that touch its footprint. If no wall passes
                    // WallTouchesFootprint, every active wall is used, so the host list is never
                    // narrowed to nothing.
                    var supportingWalls = activeWalls
                        .Where(wall => WallTouchesFootprint(wall, footprint))
                        .ToArray();
                    return (DefaultToolFactory.CreateFloor(footprint, "user", LevelElevation(levelId)), supportingWalls.Length == 0 ? activeWalls : supportingWalls);
                })
                .ToArray();
            // Deletion and addition share one delegate, so a single undo brings back the old
            // floors and removes the new ones together.
            commandHistory.Execute(new DelegateModelCommand(document, "Regenerate floors from connected regions", _ =>
            {
                foreach (var floorId in existingGeneratedFloorIds)
                {
                    document.Delete(floorId, "user");
                }
                foreach (var (floor, supportingWalls) in generated)
                {
                    planarHostRelationshipService.AddDerivedElement(
                        floor,
                        supportingWalls,
                        "user");
                    AssignElementLevelIfKnown(document, floor, levelId, "user");
                }
            }));
            RefreshScene();
            SelectedElementIds = generated.Select(item => item.Item1.Id).ToHashSet();
            NotifySelectionCommands();
            // The wording depends on whether anything was replaced; for example, 2 old floors and
            // 3 new regions give "Replaced 2 generated floor(s) with 3 updated region(s)."
            ToolPrompt = existingGeneratedFloorIds.Length == 0
                ? $"Created {generated.Length} connected walkable floor region(s)."
                : $"Replaced {existingGeneratedFloorIds.Length} generated floor(s) with {generated.Length} updated region(s).";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "Connected floor generation rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Deletes every wall-derived floor on the active level in one undoable command. With no active
    /// level, the null id matches floors that have no level.
    /// </summary>
    private void RemoveGeneratedFloors()
    {
        try
        {
            var levelId = ActiveLevel?.Id;
            var floorIds = ActiveLevelGeneratedFloorIds(levelId);
            if (floorIds.Length == 0)
            {
                ToolPrompt = "No generated floors were found on the active level.";
                return;
            }
            commandHistory.Execute(new DelegateModelCommand(document, "Remove generated floors", _ =>
            {
                foreach (var floorId in floorIds)
                {
                    document.Delete(floorId, "user");
                }
            }));
            RefreshScene();
            // Drops deleted ids from the selection so that selection commands do not refer to
            // elements that no longer exist.
            SelectedElementIds = SelectedElementIds.Where(id => document.Contains(id)).ToHashSet();
            NotifySelectionCommands();
            ToolPrompt = $"Removed {floorIds.Length} generated floor(s).";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "Generated floor removal rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Shared by regeneration and removal, so both treat the same set of floors as generated.
    /// </summary>
    private Guid[] ActiveLevelGeneratedFloorIds(Guid? levelId)
    {
        return document.Elements
            .OfType<FloorElement>()
            .Where(floor => IsElementOnLevel(floor, levelId) && IsWallDerivedFloor(floor))
            .Select(floor => floor.Id)
            .ToArray();
    }

    private bool IsElementOnLevel(BuildingElement element, Guid? levelId)
    {
        // A null level matches only elements whose LevelId is null; a value matches only that
        // exact level.
        return levelId.HasValue ? element.LevelId == levelId : element.LevelId is null;
    }

    private bool IsWallDerivedFloor(FloorElement floor)
    {
        return IsWallDerivedElement(floor);
    }

    /// <summary>
    /// An element counts as generated only while one of its DerivedFrom targets still exists and is
    /// a Wall. Contains is checked before Get, so a dependency on a deleted element is skipped.
    /// Once all of its host walls are gone, the element is no longer found by the removal paths.
    /// </summary>
    private bool IsWallDerivedElement(BuildingElement element)
    {
        return element.Dependencies.Any(dependency =>
            dependency.Kind == DependencyKind.DerivedFrom
            && document.Contains(dependency.TargetElementId)
            && document.Get(dependency.TargetElementId) is Wall);
    }

    /// <summary>
    /// Generic form of the floor removal for any planar element type. elementName is used in the
    /// command label and prompts with "s" or "(s)" appended; for example, "roof" gives the label
    /// "Remove generated roofs".
    /// </summary>
    private void RemoveGeneratedPlanarElements<TElement>(string elementName) where TElement : PlanarBuildingElement
    {
        try
        {
            var levelId = ActiveLevel?.Id;
            var elementIds = document.Elements
                .OfType<TElement>()
                .Where(element => IsElementOnLevel(element, levelId) && IsWallDerivedElement(element))
                .Select(element => element.Id)
                .ToArray();
            if (elementIds.Length == 0)
            {
                ToolPrompt = $"No generated {elementName}s were found on the active level.";
                return;
            }
            commandHistory.Execute(new DelegateModelCommand(document, "Remove generated " + elementName + "s", _ =>
            {
                foreach (var elementId in elementIds)
                {
                    document.Delete(elementId, "user");
                }
            }));
            RefreshScene();
            SelectedElementIds = SelectedElementIds.Where(id => document.Contains(id)).ToHashSet();
            NotifySelectionCommands();
            ToolPrompt = $"Removed {elementIds.Length} generated {elementName}(s).";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = $"Generated {elementName} removal rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// A wall touches a footprint when the start of its centre line, its end, or the point half of
    /// Direction from the start lies inside the polygon. Failing that, it touches when the centre
    /// line meets any polygon edge.
    /// </summary>
    private static bool WallTouchesFootprint(Wall wall, Polygon footprint)
    {
        var segment = wall.Geometry.CenterLine;
        if (footprint.Contains(segment.Start, 1e-9)
            || footprint.Contains(segment.End, 1e-9)
            || footprint.Contains(segment.Start + segment.Direction * 0.5, 1e-9))
        {
            return true;
        }
        // The modulo closes the polygon: with 4 vertices, index 3 pairs with vertex 0.
        for (var index = 0; index < footprint.Vertices.Count; index += 1)
        {
            var edge = new LineSegment(
                footprint.Vertices[index],
                footprint.Vertices[(index + 1) % footprint.Vertices.Count]);
            // Any kind of intersection other than None counts, including a wall that only touches
            // an edge.
            if (segment.Intersect(edge, 1e-9).Kind != SegmentIntersectionKind.None)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Runs only when exactly one planar element is selected, which is why Single below cannot
    /// throw.
    /// </summary>
    private void RegenerateSelectedFootprint()
    {
        if (!HasSingleSelectedPlanarElement())
        {
            return;
        }
        var elementId = SelectedElementIds.Single();
        try
        {
            commandHistory.Execute(new RegeneratePlanarFootprintCommand(
                document,
                planarHostRelationshipService,
                elementId,
                "user"));
            RefreshScene();
            // Resynchronises the property fields after the command has replaced the element's
            // footprint.
            SynchronizePlanarProperties();
            ToolPrompt = "Regenerated the selected footprint from its host walls.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "Regeneration rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Same guard and flow as regeneration, but the command detaches the element from its host
    /// walls.
    /// </summary>
    private void DetachSelectedFootprint()
    {
        if (!HasSingleSelectedPlanarElement())
        {
            return;
        }
        var elementId = SelectedElementIds.Single();
        try
        {
            commandHistory.Execute(new DetachPlanarFootprintCommand(
                document,
                planarHostRelationshipService,
                elementId,
                "user"));
            RefreshScene();
            SynchronizePlanarProperties();
            ToolPrompt = "Detached the selected element from its host walls.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "Detach rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Cancels one pending operation per call, in a fixed order: roof-support picking, then wire,
    /// pipe, duct, and finally wall or footprint drawing. Only when nothing is pending does it
    /// clear the selection, so a second call clears the selection.
    /// </summary>
    private void CancelActiveOperation()
    {
        if (ActiveTool == CanvasToolMode.PickRoofSupports)
        {
            // The roof id is read before it is cleared, so the roof can be selected again if it is
            // still in the document.
            var supportedRoofId = roofSupportTargetId;
            roofSupportTargetId = null;
            ActiveTool = CanvasToolMode.Select;
            SelectedElementIds = supportedRoofId.HasValue && document.Contains(supportedRoofId.Value)
                ? new HashSet<Guid> { supportedRoofId.Value }
                : new HashSet<Guid>();
            ((RelayCommand)CompleteFootprintCommand).NotifyCanExecuteChanged();
            ToolPrompt = "Supporting-wall selection cancelled.";
            return;
        }

        if (pendingWireStartElementId.HasValue || pendingWirePoints.Count > 0)
        {
            ResetPendingWire();
            ToolPrompt = "Electrical wire routing cancelled.";
            return;
        }
        if (pendingPipeStartPoint.HasValue)
        {
            ResetPendingPipe();
            ToolPrompt = "Plumbing pipe routing cancelled.";
            return;
        }
        if (pendingDuctStartPoint.HasValue)
        {
            ResetPendingDuct();
            ToolPrompt = "HVAC duct routing cancelled.";
            return;
        }
        if (pendingWallStart.HasValue || polygonCreationSession is not null || pendingRectangleCorner.HasValue)
        {
            pendingWallStart = null;
            // Both preview endpoints are raised, so the wall preview line is redrawn after the
            // start point is cleared.
            OnPropertyChanged(nameof(WallPreviewStart));
            OnPropertyChanged(nameof(WallPreviewEnd));
            ResetPendingFootprint();
            ToolPrompt = "Current drawing operation cancelled.";
            return;
        }
        ClearSelection();
    }

    /// <summary>
    /// Clears the polygon session and the rectangle corner together, then announces the change so
    /// the pending outline redraws.
    /// </summary>
    private void ResetPendingFootprint()
    {
        polygonCreationSession = null;
        pendingRectangleCorner = null;
        NotifyPendingFootprintChanged();
    }

    private void NotifyPendingFootprintChanged()
    {
        OnPropertyChanged(nameof(PendingFootprintPoints));
    }

    /// <summary>
    /// Metric shows square metres; otherwise the value is converted to square feet, so 10 m²
    /// displays as "107.639 ft²".
    /// </summary>
    private string FormatArea(double squareMeters)
    {
        return UnitDisplaySystem == UnitDisplaySystem.Metric
            ? $"{squareMeters:0.###} m²"
            : $"{squareMeters * 10.763910417:0.###} ft²";
    }

    /// <summary>
    /// Tools whose input is a polygon footprint rather than a single point.
    /// </summary>
    private static bool IsPolygonCreationTool(CanvasToolMode tool)
    {
        return tool is CanvasToolMode.Floor or CanvasToolMode.Roof or CanvasToolMode.Foundation
            or CanvasToolMode.VerticalConnector or CanvasToolMode.HvacZone;
    }

    /// <summary>
    /// Geometry, system reference and assembly are read before the switch, so bad dimensions or a
    /// missing system name reject every tool before any service call. Registers read airflow data;
    /// equipment reads capacity, airflow capacity, voltage, amperage and the SKU text; a thermostat
    /// is tied to the system id with no zone.
    /// </summary>
    private void PlaceHvacDevice(Point2D worldPoint, CanvasToolMode tool)
    {
        try
        {
            var geometry = ReadHvacDeviceGeometry(SnapPoint(worldPoint));
            var system = ReadHvacSystemReference();
            var assembly = DefaultToolFactory.CreateHvacAssembly();
            HvacElement element = tool switch
            {
                CanvasToolMode.HvacSupplyRegister => hvacPlacementService.PlaceRegister(
                    "Supply Register",
                    geometry,
                    new HvacRegisterData(HvacRegisterKind.Supply, ReadHvacAirflow()),
                    assembly,
                    "user",
                    system),
                CanvasToolMode.HvacReturnRegister => hvacPlacementService.PlaceRegister(
                    "Return Register",
                    geometry,
                    new HvacRegisterData(HvacRegisterKind.Return, ReadHvacAirflow()),
                    assembly,
                    "user",
                    system),
                CanvasToolMode.HvacAirHandler => hvacPlacementService.PlaceEquipment(
                    "Air Handler",
                    geometry,
                    new HvacEquipmentData(HvacEquipmentKind.AirHandler, ReadHvacEquipmentCapacity(), ReadHvacEquipmentAirflowCapacity(), ReadHvacEquipmentVoltage(), ReadHvacEquipmentAmperage(), HvacEquipmentSupplierSkuInput),
                    assembly,
                    "user",
                    system),
                CanvasToolMode.HvacCondenser => hvacPlacementService.PlaceEquipment(
                    "Condenser",
                    geometry,
                    new HvacEquipmentData(HvacEquipmentKind.Condenser, ReadHvacEquipmentCapacity(), ReadHvacEquipmentAirflowCapacity(), ReadHvacEquipmentVoltage(), ReadHvacEquipmentAmperage(), HvacEquipmentSupplierSkuInput),
                    assembly,
                    "user",
                    system),
                CanvasToolMode.HvacThermostat => hvacPlacementService.PlaceThermostat(
                    "Thermostat",
                    geometry,
                    new HvacThermostatData(controlledZoneId: null, controlledSystemId: system.SystemId),
                    assembly,
                    "user",
                    system),
                _ => throw new InvalidOperationException("The selected HVAC tool does not place a device.")
            };
            // The device is added to the active level, or with a null level when none is active.
            commandHistory.Execute(new AddHvacElementCommand(document, element, "user", ActiveLevel?.Id));
            RefreshScene();
            SelectedElementIds = new HashSet<Guid> { element.Id };
            NotifySelectionCommands();
            // The prompt uses the element's Name in lower case, for example "Placed thermostat."
            ToolPrompt = "Placed " + element.Name.ToLowerInvariant() + ".";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "HVAC placement rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Creates a zone from a completed polygon. Validation runs in order: base elevation (signed,
    /// so it may be negative), a strictly positive height, then a non-blank name. The first
    /// failure's message is shown.
    /// </summary>
    private void CreateHvacZone(Polygon footprint)
    {
        try
        {
            // When the display is not metric, lengths are parsed as architectural units.
            var unitSystem = UnitDisplaySystem == UnitDisplaySystem.Metric
                ? DimensionUnitSystem.Metric
                : DimensionUnitSystem.Architectural;
            if (!MeasurementInputParser.TryParseSigned(HvacZoneBaseElevationInput, unitSystem, out var baseElevation))
            {
                throw new InvalidOperationException("Zone base elevation must be a valid length.");
            }
            if (!MeasurementInputParser.TryParse(HvacZoneHeightInput, unitSystem, out var height) || height <= 1e-9)
            {
                throw new InvalidOperationException("Zone height must be a positive length.");
            }
            if (string.IsNullOrWhiteSpace(HvacZoneNameInput))
            {
                throw new InvalidOperationException("Zone name is required.");
            }
            var zone = hvacPlacementService.CreateZone(
                HvacZoneNameInput,
                new HvacZoneGeometry(footprint, baseElevation, height),
                new HvacZoneData(HvacZoneNameInput, ReadHvacTemperatureSetpoint(HvacZoneCoolingSetpointInput), ReadHvacTemperatureSetpoint(HvacZoneHeatingSetpointInput)),
                DefaultToolFactory.CreateHvacAssembly(),
                "user",
                ReadHvacSystemReference());
            commandHistory.Execute(new AddHvacElementCommand(document, zone, "user", ActiveLevel?.Id));
            // The pending footprint is cleared only after the command succeeds. On rejection the
            // drawn polygon stays, so the user can correct the inputs and try again.
            ResetPendingFootprint();
            RefreshScene();
            SelectedElementIds = new HashSet<Guid> { zone.Id };
            NotifySelectionCommands();
            ToolPrompt = $"Created HVAC zone '{zone.Zone.Name}' with area {FormatArea(zone.Geometry.AreaSquareMeters)}.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "HVAC zone rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Width, depth and height must each parse and exceed 1e-9. The chain short-circuits at the
    /// first failure, and all three share one message.
    /// </summary>
    private HvacDeviceGeometry ReadHvacDeviceGeometry(Point2D center)
    {
        var unitSystem = UnitDisplaySystem == UnitDisplaySystem.Metric
            ? DimensionUnitSystem.Metric
            : DimensionUnitSystem.Architectural;
        if (!MeasurementInputParser.TryParse(HvacDeviceWidthInput, unitSystem, out var width)
            || width <= 1e-9
            || !MeasurementInputParser.TryParse(HvacDeviceDepthInput, unitSystem, out var depth)
            || depth <= 1e-9
            || !MeasurementInputParser.TryParse(HvacDeviceHeightInput, unitSystem, out var height)
            || height <= 1e-9)
        {
            throw new InvalidOperationException("Device width, depth, and height must be positive lengths.");
        }
        if (!MeasurementInputParser.TryParseSigned(HvacDeviceBaseElevationInput, unitSystem, out var baseElevation))
        {
            throw new InvalidOperationException("Device base elevation must be a valid length.");
        }
        // Rotation is a plain invariant number of degrees, not a length, so it bypasses the
        // measurement parser.
        if (!TryInvariantNumber(HvacDeviceRotationInput, out var rotation))
        {
            throw new InvalidOperationException("Device rotation must be a finite number of degrees.");
        }
        return new HvacDeviceGeometry(center, width, depth, baseElevation, height, rotation);
    }

    /// <summary>
    /// The system id is computed by StableHvacSystemId from the name and kind; it is not created
    /// here.
    /// </summary>
    private HvacSystemReference ReadHvacSystemReference()
    {
        if (string.IsNullOrWhiteSpace(HvacSystemNameInput))
        {
            throw new InvalidOperationException("HVAC system name is required.");
        }
        return new HvacSystemReference(StableHvacSystemId(HvacSystemNameInput, HvacSystemKind), HvacSystemNameInput, HvacSystemKind);
    }

    /// <summary>
    /// Register airflow comes from the duct airflow and static pressure fields, and both must be
    /// non-negative.
    /// </summary>
    private HvacAirflowData ReadHvacAirflow()
    {
        if (!TryInvariantNonNegative(HvacDuctAirflowInput, out var cfm)
            || !TryInvariantNonNegative(HvacDuctStaticPressureInput, out var pressure))
        {
            throw new InvalidOperationException("Airflow and static pressure must be non-negative numbers.");
        }
        return new HvacAirflowData(cfm, pressure);
    }

    /// <summary>
    /// This reader and the three after it follow one pattern: parse a non-negative invariant number
    /// or throw a message naming the field.
    /// </summary>
    private double ReadHvacEquipmentCapacity()
    {
        if (!TryInvariantNonNegative(HvacEquipmentCapacityInput, out var value))
        {
            throw new InvalidOperationException("Equipment capacity must be a non-negative number.");
        }
        return value;
    }

    private double ReadHvacEquipmentAirflowCapacity()
    {
        if (!TryInvariantNonNegative(HvacEquipmentAirflowCapacityInput, out var value))
        {
            throw new InvalidOperationException("Equipment airflow capacity must be a non-negative number.");
        }
        return value;
    }

    private double ReadHvacEquipmentVoltage()
    {
        if (!TryInvariantNonNegative(HvacEquipmentVoltageInput, out var value))
        {
            throw new InvalidOperationException("Equipment voltage must be a non-negative number.");
        }
        return value;
    }

    private double ReadHvacEquipmentAmperage()
    {
        if (!TryInvariantNonNegative(HvacEquipmentAmperageInput, out var value))
        {
            throw new InvalidOperationException("Equipment amperage must be a non-negative number.");
        }
        return value;
    }

    /// <summary>
    /// Setpoints are entered in Celsius when metric and in Fahrenheit otherwise, and are returned
    /// in Celsius; for example, 72 gives (72 − 32) × 5 / 9 ≈ 22.22.
    /// </summary>
    private double ReadHvacTemperatureSetpoint(string input)
    {
        if (!TryInvariantNumber(input, out var value))
        {
            throw new InvalidOperationException("HVAC zone temperature setpoints must be finite numbers.");
        }
        return UnitDisplaySystem == UnitDisplaySystem.Metric
            ? value
            : (value - 32.0) * 5.0 / 9.0;
    }

    /// <summary>
    /// Places an outlet, switch or panel on the selectable wall under the cursor. The pixel
    /// tolerance is divided by the zoom to get world units, so 8 px at zoom 4 gives 2.
    /// </summary>
    private void PlaceWallElectricalDevice(Point2D worldPoint, CanvasToolMode tool)
    {
        var tolerance = SnapSettings.PixelTolerance / Viewport.Zoom;
        var wallId = selectionService.HitTest(
            Scene,
            worldPoint,
            tolerance,
            id => document.Contains(id) && document.Get(id) is Wall candidate && IsElementSelectable(candidate));
        if (wallId is not { } nonNullableWallId)
        {
            ToolPrompt = "Electrical wall devices must be placed directly on a wall.";
            return;
        }
        // The offset along the wall is the distance from the start of the centre line to the click
        // point projected onto it.
        var wall = document.Get<Wall>(nonNullableWallId);
        var projection = wall.Geometry.CenterLine.Project(worldPoint);
        var wallOffset = wall.Geometry.CenterLine.Start.DistanceTo(projection);
        // Any tool other than outlet or switch falls through to a breaker panel.
        var kind = tool switch
        {
            CanvasToolMode.ElectricalOutlet => ElectricalElementKind.Outlet,
            CanvasToolMode.ElectricalSwitch => ElectricalElementKind.LightSwitch,
            _ => ElectricalElementKind.BreakerPanel
        };
        // All values are in meters and equal whole inch amounts: 0.1016 is 4 in, 0.1143 is 4.5 in,
        // 0.0508 is 2 in, 0.3556 is 14 in, 0.762 is 30 in, and 1.2192 is 4 ft. Outlets use
        // OneFootMeters where switches and panels use 1.2192.
        var data = kind switch
        {
            ElectricalElementKind.Outlet => new ElectricalPlacementData(
                0.1016,
                0.1143,
                OneFootMeters,
                0.0,
                null,
                null,
                0.0508,
                null),
            ElectricalElementKind.LightSwitch => new ElectricalPlacementData(
                0.1016,
                0.1143,
                1.2192,
                0.0,
                null,
                null,
                0.0508,
                null),
            _ => new ElectricalPlacementData(
                0.3556,
                0.762,
                1.2192,
                0.0,
                null,
                null,
                0.1016,
                null)
        };
        // Only the service call and the command are guarded; a miss on the hit test has already
        // returned with its own prompt.
        try
        {
            var device = electricalPlacementService.PlaceOnWall(wall, kind, wallOffset, DefaultToolFactory.CreateElectricalAssembly(kind), DefaultCircuit(), data, "user", null);
            // The device takes its level from the host wall, not from the active level.
            commandHistory.Execute(new AddElectricalElementCommand(document, device, "user", LevelForHostedElement(wall)));
            CompleteElectricalPlacement(device);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "Electrical placement rejected: " + exception.Message;
        }
    }
}
