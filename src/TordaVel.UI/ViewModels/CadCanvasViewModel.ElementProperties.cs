/*
 * Applies edits from the property panels to building elements in the document, and runs the
 * interactive pick for a roof's supporting walls. Each Apply method first returns silently if the
 * id is missing or names the wrong element kind. It then runs the edit as a named
 * DelegateModelCommand through commandHistory, refreshes the scene and panels, and sets
 * ToolPrompt. ArgumentException or InvalidOperationException thrown during the edit becomes a
 * "rejected" prompt instead. The roof-support pick stores its target in roofSupportTargetId
 * between BeginRoofSupportSelection and CompleteRoofSupportSelection. The wall and opening size
 * fields are copied from the model into text inputs, and opening sizes are parsed back from them.
 */
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Drawing;
using TordaVel.Geometry;

namespace TordaVel.UI.ViewModels;

public sealed partial class CadCanvasViewModel : ObservableObject
{
    /// <summary>
    /// The system assignment runs for every HVAC element, then the switch picks the concrete kind.
    /// Each case needs both its data part and its geometry part, or it breaks out to the throw
    /// below. For example, a DuctRun update with Duct set but DuctGeometry null breaks, throws, and
    /// the catch shows "HVAC property update rejected: HVAC property data is incomplete." An HVAC
    /// element of a kind no case lists also reaches the throw.
    /// </summary>
    private void ApplyHvacProperties(HvacPropertyUpdate update)
    {
        // A missing or non-HVAC element returns without touching ToolPrompt or the command
        // history.
        if (!document.Contains(update.ElementId)
            || document.Get(update.ElementId) is not HvacElement element)
        {
            return;
        }

        try
        {
            commandHistory.Execute(new DelegateModelCommand(
                document,
                "Edit HVAC properties",
                _ =>
                {
                    element.AssignSystem(update.System, "user");
                    switch (element)
                    {
                        case DuctRun duct:
                            if (update.Duct is null || update.DuctGeometry is null)
                            {
                                break;
                            }
                            duct.UpdateDuct(update.Duct, "user");
                            duct.ReplaceGeometry(update.DuctGeometry, "user");
                            return;
                        // Both register kinds are updated through the adapter from
                        // DocumentGetHvacRegister, so one call covers either type. The cast to
                        // HvacDevice for the geometry relies on both kinds being HvacDevice.
                        case SupplyRegister or ReturnRegister:
                            if (update.Register is null || update.DeviceGeometry is null)
                            {
                                break;
                            }
                            DocumentGetHvacRegister(update.ElementId)
                                .UpdateRegister(update.Register, "user");
                            ((HvacDevice)element).ReplaceGeometry(update.DeviceGeometry, "user");
                            return;
                        // Equipment follows the same pattern as registers, with the adapter from
                        // DocumentGetHvacEquipment.
                        case AirHandler or Condenser:
                            if (update.Equipment is null || update.DeviceGeometry is null)
                            {
                                break;
                            }
                            DocumentGetHvacEquipment(update.ElementId)
                                .UpdateEquipment(update.Equipment, "user");
                            ((HvacDevice)element).ReplaceGeometry(update.DeviceGeometry, "user");
                            return;
                        case Thermostat thermostat:
                            if (update.Thermostat is null || update.DeviceGeometry is null)
                            {
                                break;
                            }
                            thermostat.UpdateThermostat(update.Thermostat, "user");
                            thermostat.ReplaceGeometry(update.DeviceGeometry, "user");
                            return;
                        case HvacZone zone:
                            if (update.Zone is null || update.ZoneGeometry is null)
                            {
                                break;
                            }
                            zone.UpdateZone(update.Zone, "user");
                            zone.ReplaceGeometry(update.ZoneGeometry, "user");
                            return;
                    }
                    // Reached only when a case found its data incomplete or no case matched the
                    // element's kind.
                    throw new InvalidOperationException("HVAC property data is incomplete.");
                }));
            // Runs only after the command completed without an exception, so a rejected edit
            // leaves the scene and panels as they were.
            RefreshScene();
            SynchronizePlanarProperties();
            ToolPrompt = $"Updated {element.Name.ToLowerInvariant()} HVAC properties.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "HVAC property update rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Looks the element up again by id and wraps the matching type's UpdateRegister method in an
    /// HvacRegisterUpdateAdapter, so the caller need not know which register type it holds. Any
    /// other element kind throws InvalidOperationException, which ApplyHvacProperties reports as a
    /// rejection.
    /// </summary>
    private HvacRegisterUpdateAdapter DocumentGetHvacRegister(Guid id)
        => document.Get(id) switch
        {
            SupplyRegister register => new HvacRegisterUpdateAdapter(register.UpdateRegister),
            ReturnRegister register => new HvacRegisterUpdateAdapter(register.UpdateRegister),
            _ => throw new InvalidOperationException("The selected element is not an HVAC register.")
        };

    /// <summary>
    /// Mirrors DocumentGetHvacRegister for air handlers and condensers, wrapping their
    /// UpdateEquipment method and throwing for any other kind.
    /// </summary>
    private HvacEquipmentUpdateAdapter DocumentGetHvacEquipment(Guid id)
        => document.Get(id) switch
        {
            AirHandler equipment => new HvacEquipmentUpdateAdapter(equipment.UpdateEquipment),
            Condenser equipment => new HvacEquipmentUpdateAdapter(equipment.UpdateEquipment),
            _ => throw new InvalidOperationException("The selected element is not HVAC equipment.")
        };

    /// <summary>
    /// Circuit and color are applied to every electrical element, and non-device elements stop
    /// there. A device must also supply all four dimensions. It is checked against its host wall
    /// and host room with a 1e-9 tolerance, then its placement and geometry are rebuilt with the
    /// new sizes. An optional breaker slot count is applied to panels.
    /// </summary>
    private void ApplyElectricalProperties(ElectricalPropertyUpdate update)
    {
        if (!document.Contains(update.ElementId)
            || document.Get(update.ElementId) is not ElectricalElement element)
        {
            return;
        }

        try
        {
            commandHistory.Execute(new DelegateModelCommand(
                document,
                "Edit electrical properties",
                _ =>
                {
                    element.UpdateElectricalProperties(update.Circuit, update.Color, "user");
                    if (element is not ElectricalDevice device)
                    {
                        return;
                    }
                    // If any of width, depth, height or mounting height is null, the whole edit is
                    // rejected.
                    if (update.WidthMeters is not { } width
                        || update.DepthMeters is not { } depth
                        || update.HeightMeters is not { } height
                        || update.MountingHeightMeters is not { } mountingHeight)
                    {
                        throw new InvalidOperationException("Electrical device dimensions are incomplete.");
                    }
                    // The device's span along the wall is its projected distance from the wall
                    // start, plus or minus half the width, and it must fit within [0,
                    // wall.Length]. Example: on a 4 m wall, a center projecting at 3.8 m with
                    // width 0.6 reaches 4.1 m and is rejected.
                    if (device.Placement.HostWallId is { } hostId)
                    {
                        var wall = document.Get<Wall>(hostId);
                        var projection =
                            wall.Geometry.CenterLine.Project(device.Geometry.Center);
                        var distance =
                            wall.Geometry.CenterLine.Start.DistanceTo(projection);
                        if (distance - width / 2d < -1e-9
                            || distance + width / 2d > wall.Length + 1e-9)
                        {
                            throw new InvalidOperationException(
                                "The resized device does not fit within its host wall.");
                        }
                        // Top of device = mounting height + height. Example: a 2.4 m wall with
                        // mounting 2.0 and height 0.5 gives 2.5, which is rejected.
                        if (mountingHeight + height > wall.Height + 1e-9)
                        {
                            throw new InvalidOperationException(
                                "The resized device exceeds its host wall height.");
                        }
                    }
                    // The host room is looked up in roomModel.Rooms rather than the document. A
                    // room id that no longer matches any room rejects the edit.
                    if (device.Placement.RoomId is { } roomId)
                    {
                        var room = roomModel.Rooms.FirstOrDefault(
                                candidate => candidate.Id == roomId)
                            ?? throw new InvalidOperationException(
                                "The fixture's host room is no longer available.");
                        // Only the center is tested against the footprint, so a wide fixture may
                        // still overhang the room edge.
                        if (!room.Geometry.Footprint.Contains(device.Geometry.Center, 1e-9))
                        {
                            throw new InvalidOperationException(
                                "The fixture center is outside its host room.");
                        }
                        // The room height check is the same as the wall height check: mounting
                        // height plus height must not exceed the room's HeightMeters.
                        if (mountingHeight + height > room.Geometry.HeightMeters + 1e-9)
                        {
                            throw new InvalidOperationException(
                                "The resized fixture exceeds its host room height.");
                        }
                    }
                    // The placement keeps rotation, host ids and distance from the host start, so
                    // only the sizes change. Note the argument order here (width, height,
                    // mountingHeight, …, depth) differs from the geometry constructor below.
                    var placement = new ElectricalPlacementData(
                        width,
                        height,
                        mountingHeight,
                        device.Placement.RotationDegrees,
                        device.Placement.HostWallId,
                        device.Placement.RoomId,
                        depth,
                        device.Placement.DistanceFromHostStartMeters);
                    // The geometry keeps the existing center and rotation; its order is width,
                    // depth, mountingHeight, height.
                    var geometry = new ElectricalDeviceGeometry(
                        device.Geometry.Center,
                        width,
                        depth,
                        mountingHeight,
                        height,
                        device.Geometry.RotationDegrees);
                    device.ReplaceDeviceGeometry(geometry, placement, "user");
                    // The slot count applies only to a BreakerPanel and only when one was
                    // supplied; otherwise the current count is kept.
                    if (device is BreakerPanel panel && update.BreakerSlotCount is { } slots)
                    {
                        panel.SetBreakerSlotCount(slots, "user");
                    }
                }));
            RefreshScene();
            SynchronizePlanarProperties();
            ToolPrompt = $"Updated {element.Name.ToLowerInvariant()} electrical properties.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "Electrical property update rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// The element is renamed only when the name differs ordinally, so a case-only change still
    /// counts as a rename. Structural properties are applied with the current UnitDisplaySystem,
    /// and the vertical extent is resized. The type-specific switch then needs the update subtype
    /// to match the element subtype.
    /// </summary>
    private void ApplyPlanarProperties(PlanarElementPropertyUpdate update)
    {
        if (!document.Contains(update.ElementId)
            || document.Get(update.ElementId) is not PlanarBuildingElement element)
        {
            return;
        }

        try
        {
            commandHistory.Execute(new DelegateModelCommand(
                document,
                $"Edit {element.Name}",
                _ =>
                {
                    if (!string.Equals(element.Name, update.Name, StringComparison.Ordinal))
                    {
                        element.Rename(update.Name, "user");
                    }
                    StructuralPropertyUpdateApplier.Apply(
                        element,
                        update.Structural,
                        UnitDisplaySystem,
                        "user");
                    element.ResizeVerticalExtent(
                        update.BaseElevationMeters,
                        update.HeightMeters,
                        "user");
                    switch (update)
                    {
                        // Each case tests both the update type and the element type. A
                        // FloorPropertyUpdate sent for a RoofElement falls through to default and
                        // is rejected.
                        case FloorPropertyUpdate floorUpdate when element is FloorElement floor:
                            floor.ReplaceConstruction(
                                DefaultToolFactory.CreateFloorAssembly(
                                    floorUpdate.SystemType,
                                    floorUpdate.JoistSpacingMeters),
                                "user");
                            break;
                        // For a roof, the assembly is rebuilt from pitch, system type and rafter
                        // spacing, and then the overhang is resized.
                        case RoofPropertyUpdate roofUpdate when element is RoofElement roof:
                            roof.ReplaceConstruction(
                                DefaultToolFactory.CreateRoofAssembly(
                                    roofUpdate.PitchRisePerRun,
                                    roofUpdate.SystemType,
                                    roofUpdate.RafterSpacingMeters),
                                "user");
                            roof.ResizeOverhang(
                                roofUpdate.OverhangMeters,
                                "user");
                            break;
                        case FoundationPropertyUpdate foundationUpdate
                            when element is FoundationElement foundation:
                            foundation.ReplaceConstruction(
                                DefaultToolFactory.CreateFoundationAssembly(
                                    foundationUpdate.SystemType,
                                    foundationUpdate.PrimarySpacingMeters,
                                    foundationUpdate.PierHorizontalSpacingMeters,
                                    foundationUpdate.PierVerticalSpacingMeters,
                                    foundationUpdate.PierDiameterMeters),
                                "user");
                            // These two values are optional: a number stores the custom property,
                            // and null removes it (see SetOptionalNumberProperty).
                            SetOptionalNumberProperty(
                                foundation,
                                "BearingCapacityKpa",
                                foundationUpdate.BearingCapacityKpa,
                                "kPa",
                                "Pset_FoundationCommon");
                            SetOptionalNumberProperty(
                                foundation,
                                "FrostDepthMeters",
                                foundationUpdate.FrostDepthMeters,
                                "m",
                                "Pset_SiteCommon");
                            break;
                        default:
                            throw new InvalidOperationException(
                                "Property editor does not match the selected element.");
                    }
                }));
            RefreshScene();
            SynchronizePlanarProperties();
            ToolPrompt = $"Updated {element.Name} properties and assembly.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "Property update rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Both levels are resolved before the command, so the span is computed once. The base is the
    /// lower elevation and the height is the absolute difference, so source and target may be given
    /// in either order. Example: a source at 3.0 m and a target at 0.0 m gives base 0.0 and height
    /// 3.0.
    /// </summary>
    private void ApplyVerticalConnectorProperties(VerticalConnectorPropertyUpdate update)
    {
        if (!document.Contains(update.ElementId)
            || document.Get(update.ElementId) is not VerticalConnectorElement connector)
        {
            return;
        }

        BuildingLevel source;
        BuildingLevel target;
        double baseElevation;
        double height;
        try
        {
            source = document.GetLevel(update.SourceLevelId);
            target = document.GetLevel(update.TargetLevelId);
            baseElevation = Math.Min(source.ElevationMeters, target.ElevationMeters);
            height = Math.Abs(target.ElevationMeters - source.ElevationMeters);
            commandHistory.Execute(new DelegateModelCommand(
                document,
                "Edit vertical connector properties",
                _ =>
                {
                    if (!string.Equals(connector.Name, update.Name, StringComparison.Ordinal))
                    {
                        connector.Rename(update.Name, "user");
                    }
                    // The assembly is rebuilt only when the connector kind changes; otherwise the
                    // current construction is kept.
                    if (connector.ConnectorKind != update.ConnectorKind)
                    {
                        connector.ReplaceConstruction(
                            DefaultToolFactory.CreateVerticalConnectorAssembly(update.ConnectorKind),
                            "user");
                    }
                    connector.UpdateLevelSpan(
                        update.ConnectorKind,
                        source.Id,
                        target.Id,
                        baseElevation,
                        height,
                        "user");
                    // The connector is assigned to the source level even when the source is the
                    // upper level.
                    document.AssignElementToLevel(
                        connector.Id,
                        source.Id,
                        "user");
                }));
            RefreshScene();
            SynchronizePlanarProperties();
            ToolPrompt = $"Updated {connector.Name} from {source.Name} to {target.Name}.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "Vertical connector update rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// The egress flag is stored as a Boolean custom property in "Pset_WindowCommon" with no unit.
    /// Its text is bool.ToString(), so "True" or "False". Structural properties are then applied
    /// with the current unit system.
    /// </summary>
    private void ApplyWindowProperties(WindowPropertyUpdate update)
    {
        if (!document.Contains(update.ElementId)
            || document.Get(update.ElementId) is not Window window)
        {
            return;
        }

        try
        {
            commandHistory.Execute(new DelegateModelCommand(
                document,
                "Edit window properties",
                _ =>
                {
                    window.SetCustomProperty(
                        new CustomProperty(
                            "IsEgressWindow",
                            update.IsEgressWindow.ToString(),
                            PropertyDataType.Boolean,
                            null,
                            "Pset_WindowCommon"),
                        "user");
                    StructuralPropertyUpdateApplier.Apply(
                        window,
                        update.Structural,
                        UnitDisplaySystem,
                        "user");
                }));
            // Only the property panels are resynchronized here; unlike the door edit, the scene is
            // not refreshed.
            SynchronizePlanarProperties();
            ToolPrompt = update.IsEgressWindow
                ? "Window classified as an egress window and structural properties updated."
                : "Window classified as non-egress and structural properties updated.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "Window property update rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// The swing direction property comes from Door.CreateSwingDirectionProperty, and structural
    /// properties follow. The scene is refreshed afterwards.
    /// </summary>
    private void ApplyDoorProperties(DoorPropertyUpdate update)
    {
        if (!document.Contains(update.ElementId)
            || document.Get(update.ElementId) is not Door door)
        {
            return;
        }

        try
        {
            commandHistory.Execute(new DelegateModelCommand(
                document,
                "Edit door properties",
                _ =>
                {
                    door.SetCustomProperty(
                        Door.CreateSwingDirectionProperty(update.SwingDirection),
                        "user");
                    StructuralPropertyUpdateApplier.Apply(
                        door,
                        update.Structural,
                        UnitDisplaySystem,
                        "user");
                }));
            RefreshScene();
            SynchronizePlanarProperties();
            ToolPrompt = $"Door swing changed to {update.SwingDirection} and structural properties updated.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "Door property update rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Records the roof as the pick target and switches to PickRoofSupports. It preselects the
    /// walls the roof is already SupportedBy; connections whose target no longer exists or is not a
    /// Wall are skipped. The footprint command's can-execute state is re-evaluated because the tool
    /// and selection changed.
    /// </summary>
    private void BeginRoofSupportSelection(Guid roofId)
    {
        if (!document.Contains(roofId)
            || document.Get(roofId) is not RoofElement roof)
        {
            return;
        }
        roofSupportTargetId = roofId;
        ActiveTool = CanvasToolMode.PickRoofSupports;
        SelectedElementIds = roof.ConnectedElements
            .Where(connection => connection.Kind == ConnectionKind.SupportedBy
                && document.Contains(connection.TargetElementId)
                && document.Get(connection.TargetElementId) is Wall)
            .Select(connection => connection.TargetElementId)
            .ToHashSet();
        ((RelayCommand)CompleteFootprintCommand).NotifyCanExecuteChanged();
        ToolPrompt = "Click each supporting wall, then press Enter. Press Escape to cancel.";
    }

    /// <summary>
    /// If the target was cleared or the roof no longer exists, the whole operation is cancelled.
    /// Otherwise the current selection becomes the roof's supporting walls.
    /// </summary>
    private void CompleteRoofSupportSelection()
    {
        if (roofSupportTargetId is not { } roofId
            || !document.Contains(roofId)
            || document.Get(roofId) is not RoofElement roof)
        {
            CancelActiveOperation();
            return;
        }

        // Non-wall and deleted ids in the selection are silently dropped. Example: a selection of
        // two walls and one door assigns two walls, and the prompt reports 2.
        var walls = SelectedElementIds
            .Where(document.Contains)
            .Select(document.Get)
            .OfType<Wall>()
            .ToArray();
        // With no walls, the pick mode and target stay active, so the user can keep selecting.
        if (walls.Length == 0)
        {
            ToolPrompt = "Select at least one supporting wall before pressing Enter.";
            return;
        }

        commandHistory.Execute(new DelegateModelCommand(
            document,
            "Assign roof supporting walls",
            _ => planarHostRelationshipService.SetSupportingWalls(
                roof,
                walls,
                "user")));
        // The target is cleared only after the command ran. The tool then returns to Select with
        // just the roof selected.
        roofSupportTargetId = null;
        ActiveTool = CanvasToolMode.Select;
        SelectedElementIds = new HashSet<Guid> { roofId };
        ((RelayCommand)CompleteFootprintCommand).NotifyCanExecuteChanged();
        RefreshScene();
        SynchronizePlanarProperties();
        ToolPrompt = $"Assigned {walls.Length} supporting wall(s) to the roof.";
    }

    /// <summary>
    /// A present value is written in round-trip "R" format with the invariant culture, so the text
    /// uses '.' as the separator in any locale and parses back to the same double. Example: 1.25 is
    /// stored as "1.25" with the given unit and property set. A null value removes any property
    /// with that name.
    /// </summary>
    private static void SetOptionalNumberProperty(
        BuildingElement element,
        string name,
        double? value,
        string unit,
        string propertySet)
    {
        if (value is { } number)
        {
            element.SetCustomProperty(
                new CustomProperty(
                    name,
                    number.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    PropertyDataType.Number,
                    unit,
                    propertySet),
                "user");
            return;
        }
        element.RemoveCustomProperty(name, "user");
    }

    /// <summary>
    /// True only when exactly one id is selected, it still exists, and it is a Wall.
    /// </summary>
    private bool HasSingleSelectedWall()
        => SelectedElementIds.Count == 1
           && document.Contains(SelectedElementIds.Single())
           && document.Get(SelectedElementIds.Single()) is Wall;

    /// <summary>
    /// Copies the selected wall's length and thickness into the input fields, formatted by
    /// CoordinateFormat. wallLengthOverrideArmed is reset to false whenever the fields are reloaded
    /// from the model. Nothing changes unless exactly one wall is selected.
    /// </summary>
    private void SynchronizeWallSizeFields()
    {
        if (!HasSingleSelectedWall())
        {
            return;
        }

        var wall = document.Get<Wall>(SelectedElementIds.Single());
        WallLengthInput = CoordinateFormat.Format(wall.Length);
        wallLengthOverrideArmed = false;
        WallThicknessInput = CoordinateFormat.Format(wall.Thickness);
    }

    /// <summary>
    /// Like HasSingleSelectedWall, but for any WallOpening.
    /// </summary>
    private bool HasSingleSelectedOpening()
        => SelectedElementIds.Count == 1
            && document.Contains(SelectedElementIds.Single())
            && document.Get(SelectedElementIds.Single()) is WallOpening;

    /// <summary>
    /// Width and height come from the opening's framing specification, not from its placed
    /// geometry. Only doors, windows and archways have framing read here; any other opening kind
    /// leaves the inputs unchanged. The sill input is updated only for windows.
    /// </summary>
    private void SynchronizeOpeningSizeFields()
    {
        if (!HasSingleSelectedOpening())
        {
            return;
        }
        var opening = document.Get<WallOpening>(SelectedElementIds.Single());
        var framing = opening switch
        {
            Door door => door.ConstructionAssembly.Specification.Framing,
            Window window => window.ConstructionAssembly.Specification.Framing,
            Archway archway => archway.ConstructionAssembly.Specification.Framing,
            _ => null
        };
        if (framing is null)
        {
            return;
        }
        OpeningWidthInput = CoordinateFormat.Format(framing.NominalWidthMeters);
        OpeningHeightInput = CoordinateFormat.Format(framing.NominalHeightMeters);
        if (opening is Window)
        {
            WindowSillHeightInput = CoordinateFormat.Format(opening.SillHeight);
        }
    }

    /// <summary>
    /// Input is parsed as metric when the display is metric; any other display system is parsed as
    /// architectural. A parse failure leaves the model untouched and shows a hint. The sill is
    /// required and parsed only for windows.
    /// </summary>
    private void ApplySelectedOpeningSize()
    {
        if (!HasSingleSelectedOpening())
        {
            return;
        }
        var inputSystem = UnitDisplaySystem == UnitDisplaySystem.Metric
            ? DimensionUnitSystem.Metric
            : DimensionUnitSystem.Architectural;
        if (!MeasurementInputParser.TryParse(OpeningWidthInput, inputSystem, out var width)
            || !MeasurementInputParser.TryParse(OpeningHeightInput, inputSystem, out var height))
        {
            ToolPrompt = "Invalid opening width or height. " + WallInputHint;
            return;
        }
        var openingId = SelectedElementIds.Single();
        var opening = document.Get<WallOpening>(openingId);
        // The sill stays null for non-window openings and is passed to the resize as null.
        double? sill = null;
        if (opening is Window)
        {
            if (!MeasurementInputParser.TryParse(WindowSillHeightInput, inputSystem, out var parsedSill))
            {
                ToolPrompt = "Invalid window sill height. " + WallInputHint;
                return;
            }
            sill = parsedSill;
        }
        try
        {
            // The resize is delegated to openingPlacementService inside a named command; its
            // exceptions are caught below.
            commandHistory.Execute(new DelegateModelCommand(
                document,
                $"Resize {opening.Name}",
                _ => openingPlacementService.Resize(
                    openingId,
                    width,
                    height,
                    sill,
                    "user")));
            RefreshScene();
            // After a successful resize, the inputs are reloaded from the model so they show the
            // values the service actually stored.
            SynchronizeOpeningSizeFields();
            ToolPrompt = $"{opening.Name} resized to {CoordinateFormat.Format(width)} × {CoordinateFormat.Format(height)}.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = $"{opening.Name} resize rejected: {exception.Message}";
        }
    }
}
