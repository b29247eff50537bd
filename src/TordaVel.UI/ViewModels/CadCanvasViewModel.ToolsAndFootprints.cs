/*
 * Switches the canvas between drawing tools and turns footprint clicks or wall selections into
 * floor, roof, foundation, vertical connector and HVAC zone elements. SetTool first checks the
 * tool against a license feature group and falls back to Select when access is refused. On success
 * it resets the pending wall start and the footprint, wire, pipe and duct drafts, seeds placement
 * inputs, and sets the tool prompt. Footprint clicks arrive through AcceptFootprintPoint and
 * completion through CompleteFootprint; both feed CreatePlanarElement, which builds the element
 * for the active tool, runs it through the command history, selects it and reports its area.
 * CreateDerivedFromWalls takes a separate path, deriving roofs or foundations from wall outlines
 * and adding all results in one model command.
 */
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Drawing;
using TordaVel.Geometry;
using TordaVel.Licensing;
using TordaVel.UI.Services;

namespace TordaVel.UI.ViewModels;

public sealed partial class CadCanvasViewModel : ObservableObject
{
    /// <summary>
    /// Changes the active tool. The license check runs before anything is reset, so a refused tool
    /// leaves pending drafts as they were and only forces Select. On success the previous tool is
    /// captured before ActiveTool changes, so the default-seeding helpers can tell a real switch
    /// from picking the same tool again.
    /// </summary>
    private void SetTool(CanvasToolMode tool)
    {
        // TryGetLicensedFeature returns false for tools outside every feature group, such as
        // Select and Pan, so those skip the license check entirely.
        if (TryGetLicensedFeature(tool, out var feature, out var featureName)
            && !EnsureLicensedFeature(feature, featureName))
        {
            // A refused tool never becomes active; Select is set rather than keeping the previous
            // tool.
            ActiveTool = CanvasToolMode.Select;
            ToolPrompt = $"{featureName} requires a different TordaVel license.";
            return;
        }

        var previousTool = ActiveTool;
        ActiveTool = tool;
        // Half-drawn input from the previous tool is discarded, even when the same tool is chosen
        // again.
        pendingWallStart = null;
        ResetPendingFootprint();
        ResetPendingWire();
        ResetPendingPipe();
        ResetPendingDuct();
        // These two helpers compare against previousTool and do nothing when the same tool is
        // picked again, so edited inputs survive. The plumbing defaults below have no such check
        // and are reapplied every time.
        ConfigureOpeningPlacementDefaults(tool, previousTool);
        ConfigureHvacPlacementDefaults(tool, previousTool);
        if (IsPlumbingPipeTool(tool))
        {
            // Cold and hot water get pressure 350 and the smaller diameter; drain/waste and vent
            // get pressure 0 and the larger diameter. The diameter text follows the display unit
            // system.
            var isWaterSupplyPipe = tool is CanvasToolMode.PlumbingColdWater or CanvasToolMode.PlumbingHotWater;
            PlumbingPressureInput = isWaterSupplyPipe ? "350" : "0";
            PlumbingDiameterInput = UnitDisplaySystem == UnitDisplaySystem.Imperial
                ? isWaterSupplyPipe ? "3/4\"" : "2\""
                : isWaterSupplyPipe ? "19 mm" : "50 mm";
        }
        ((RelayCommand)CompleteFootprintCommand).NotifyCanExecuteChanged();
        // Footprint tool prompts come from FootprintPrompt, so they follow the current
        // RectangleFootprintMode. The vertical connector and symbol prompts depend on the target
        // level and selected symbol at the moment of switching.
        ToolPrompt = tool switch
        {
            CanvasToolMode.Select => "Select objects. Shift adds, Ctrl toggles, Alt removes.",
            CanvasToolMode.Pan => "Pan the drawing. Middle or right mouse also pans.",
            CanvasToolMode.Move => "Move tool: select objects, then drag them.",
            CanvasToolMode.Wall => "Wall tool: press at the start point, drag, and release at the endpoint.",
            CanvasToolMode.Door => "Door tool: click a wall to place a 36 in door.",
            CanvasToolMode.Window => "Window tool: click a wall to place a 3 ft x 4 ft window.",
            CanvasToolMode.Archway => "Archway tool: click a wall to place a square or curved framed opening.",
            CanvasToolMode.Floor => FootprintPrompt("floor"),
            CanvasToolMode.Roof => FootprintPrompt("roof"),
            CanvasToolMode.Foundation => FootprintPrompt("foundation"),
            CanvasToolMode.VerticalConnector => VerticalConnectorTargetLevel is null
                ? "Vertical connector requires a target level."
                : FootprintPrompt(VerticalConnectorKind.ToString().ToLowerInvariant()),
            CanvasToolMode.ElectricalOutlet => "Outlet tool: click a wall to place a wall-aligned outlet.",
            CanvasToolMode.ElectricalSwitch => "Light switch tool: click a wall to place a wall-aligned switch.",
            CanvasToolMode.ElectricalLight => "Light tool: click inside the plan to place a ceiling light.",
            CanvasToolMode.ElectricalFan => "Fan tool: click inside the plan to place a ceiling fan.",
            CanvasToolMode.ElectricalPanel => "Panel tool: click a wall to place a wall-aligned breaker panel.",
            CanvasToolMode.ElectricalWire => "Wire tool: drag from a connection. Release to add bends; finish on a device or existing wire.",
            CanvasToolMode.PlumbingColdWater => "Cold-water pipe: drag between points, fixtures, or existing cold-water pipes.",
            CanvasToolMode.PlumbingHotWater => "Hot-water pipe: drag between points, fixtures, or existing hot-water pipes.",
            CanvasToolMode.PlumbingDrainWaste => "Drain/waste pipe: drag in the required flow direction; end elevation cannot rise.",
            CanvasToolMode.PlumbingVent => "Vent pipe: drag between points, vent ports, or existing vent pipes.",
            CanvasToolMode.PlumbingFixture => "Fixture tool: click the plan to place the configured plumbing fixture.",
            CanvasToolMode.HvacSupplyDuct => "Supply duct: drag between HVAC points, registers, equipment, zones, or existing supply ducts.",
            CanvasToolMode.HvacReturnDuct => "Return duct: drag between HVAC points, registers, equipment, zones, or existing return ducts.",
            CanvasToolMode.HvacExhaustDuct => "Exhaust duct: drag between HVAC points, equipment, zones, or existing exhaust ducts.",
            CanvasToolMode.HvacFreshAirDuct => "Fresh-air duct: drag between HVAC points, equipment, zones, or existing fresh-air ducts.",
            CanvasToolMode.HvacSupplyRegister => "Supply register tool: click the plan to place a supply air terminal.",
            CanvasToolMode.HvacReturnRegister => "Return register tool: click the plan to place a return air terminal.",
            CanvasToolMode.HvacAirHandler => "Air handler tool: click the plan to place indoor HVAC equipment.",
            CanvasToolMode.HvacCondenser => "Condenser tool: click the plan to place outdoor HVAC equipment.",
            CanvasToolMode.HvacThermostat => "Thermostat tool: click the plan to place an HVAC control point.",
            CanvasToolMode.HvacZone => FootprintPrompt("HVAC zone"),
            CanvasToolMode.Symbol => SelectedSymbolDefinition is null
                ? "Symbol tool: select a symbol from the toolbox, then click the plan to place it."
                : $"Symbol tool: click to place {SelectedSymbolDefinition.Name}.",
            CanvasToolMode.Cabinet => "Cabinet tool: click the plan to place the configured parametric cabinet.",
            CanvasToolMode.EditFootprint => "Select a floor, roof, or foundation, then drag a vertex or edge handle.",
            CanvasToolMode.PickRoofSupports => "Click supporting walls, then press Enter. Press Escape to cancel.",
            _ => "Ready.",
        };
    }

    /// <summary>
    /// Returns true when no license gate service is configured, so every tool is allowed in that
    /// case.
    /// </summary>
    private bool EnsureLicensedFeature(LicensedFeature feature, string featureName)
    {
        if (licenseGateService is null)
        {
            return true;
        }

        // Waits synchronously on the asynchronous access check through GetAwaiter().GetResult(); a
        // refusal also reports a tool issue before false is returned.
        var hasAccess = licenseGateService.EnsureAccessAsync(feature, featureName).GetAwaiter().GetResult();
        if (!hasAccess)
        {
            NotifyToolIssueIfNeeded($"{featureName} rejected: requires a different TordaVel license.");
        }

        return hasAccess;
    }

    /// <summary>
    /// Maps each gated tool to the license feature and display name of its group. Several tools
    /// share one feature; for example, Move, Wall, Door, Window and Archway all map to Wall under
    /// the name "Basic drawing tools".
    /// </summary>
    private static bool TryGetLicensedFeature(CanvasToolMode tool, out LicensedFeature feature, out string featureName)
    {
        switch (tool)
        {
            case CanvasToolMode.Move:
            case CanvasToolMode.Wall:
            case CanvasToolMode.Door:
            case CanvasToolMode.Window:
            case CanvasToolMode.Archway:
                feature = LicensedFeature.Wall;
                featureName = "Basic drawing tools";
                return true;
            case CanvasToolMode.Floor:
            case CanvasToolMode.Roof:
            case CanvasToolMode.Foundation:
            case CanvasToolMode.EditFootprint:
            case CanvasToolMode.PickRoofSupports:
                feature = LicensedFeature.Floor;
                featureName = "Floor, roof, and foundation tools";
                return true;
            case CanvasToolMode.VerticalConnector:
                feature = LicensedFeature.Stair;
                featureName = "Vertical connector tools";
                return true;
            case CanvasToolMode.ElectricalWire:
            case CanvasToolMode.ElectricalOutlet:
            case CanvasToolMode.ElectricalSwitch:
            case CanvasToolMode.ElectricalLight:
            case CanvasToolMode.ElectricalFan:
            case CanvasToolMode.ElectricalPanel:
                feature = LicensedFeature.ElectricalDesign;
                featureName = "Electrical tools";
                return true;
            case CanvasToolMode.PlumbingColdWater:
            case CanvasToolMode.PlumbingHotWater:
            case CanvasToolMode.PlumbingDrainWaste:
            case CanvasToolMode.PlumbingVent:
            case CanvasToolMode.PlumbingFixture:
                feature = LicensedFeature.PlumbingDesign;
                featureName = "Plumbing tools";
                return true;
            case CanvasToolMode.HvacSupplyDuct:
            case CanvasToolMode.HvacReturnDuct:
            case CanvasToolMode.HvacExhaustDuct:
            case CanvasToolMode.HvacFreshAirDuct:
            case CanvasToolMode.HvacSupplyRegister:
            case CanvasToolMode.HvacReturnRegister:
            case CanvasToolMode.HvacAirHandler:
            case CanvasToolMode.HvacCondenser:
            case CanvasToolMode.HvacThermostat:
            case CanvasToolMode.HvacZone:
                feature = LicensedFeature.HvacDesign;
                featureName = "HVAC tools";
                return true;
            case CanvasToolMode.Symbol:
            case CanvasToolMode.Cabinet:
                feature = LicensedFeature.SymbolLibrary;
                featureName = "Symbols and cabinets";
                return true;
            default:
                // Out parameters must be assigned on every path; SetTool reads them only after a
                // true result.
                feature = LicensedFeature.Wall;
                featureName = string.Empty;
                return false;
        }
    }

    /// <summary>
    /// Seeds opening size inputs when switching to Door, Window or Archway, as metre values
    /// formatted through CoordinateFormat. 0.9144 m is 36 in and 2.032 m is 80 in, so doors and
    /// archways start at 36 x 80 in. A window starts at 36 x 48 in (1.2192 m) with a 36 in sill.
    /// Other tools leave the opening inputs unchanged.
    /// </summary>
    private void ConfigureOpeningPlacementDefaults(
        CanvasToolMode tool,
        CanvasToolMode previousTool)
    {
        if (tool == previousTool)
        {
            return;
        }

        switch (tool)
        {
            case CanvasToolMode.Door:
                OpeningWidthInput = CoordinateFormat.Format(0.9144);
                OpeningHeightInput = CoordinateFormat.Format(2.032);
                break;
            case CanvasToolMode.Window:
                OpeningWidthInput = CoordinateFormat.Format(0.9144);
                OpeningHeightInput = CoordinateFormat.Format(1.2192);
                WindowSillHeightInput = CoordinateFormat.Format(0.9144);
                break;
            case CanvasToolMode.Archway:
                OpeningWidthInput = CoordinateFormat.Format(0.9144);
                OpeningHeightInput = CoordinateFormat.Format(2.032);
                break;
        }
    }

    /// <summary>
    /// Seeds HVAC device, equipment and zone inputs as display strings. It picks imperial or metric
    /// text from UnitDisplaySystem at the time of the switch, and keeps typed values when the same
    /// tool is chosen again.
    /// </summary>
    private void ConfigureHvacPlacementDefaults(
        CanvasToolMode tool,
        CanvasToolMode previousTool)
    {
        if (tool == previousTool)
        {
            return;
        }

        bool imperial = UnitDisplaySystem == UnitDisplaySystem.Imperial;
        switch (tool)
        {
            case CanvasToolMode.HvacSupplyRegister:
            case CanvasToolMode.HvacReturnRegister:
                HvacDeviceWidthInput = imperial ? "12\"" : "305 mm";
                HvacDeviceDepthInput = imperial ? "12\"" : "305 mm";
                HvacDeviceHeightInput = imperial ? "6\"" : "150 mm";
                HvacDeviceBaseElevationInput = imperial ? "8'" : "2.44 m";
                // Registers share sizes but differ in airflow: a supply register starts at 150 and
                // a return register at 300, both with static pressure 25.
                HvacDuctAirflowInput = tool == CanvasToolMode.HvacSupplyRegister ? "150" : "300";
                HvacDuctStaticPressureInput = "25";
                break;
            case CanvasToolMode.HvacAirHandler:
                HvacDeviceWidthInput = imperial ? "30\"" : "760 mm";
                HvacDeviceDepthInput = imperial ? "30\"" : "760 mm";
                HvacDeviceHeightInput = imperial ? "60\"" : "1.52 m";
                // Air handler and condenser both start at base elevation 0, written without a unit
                // in either system.
                HvacDeviceBaseElevationInput = "0";
                HvacEquipmentCapacityInput = "36000";
                HvacEquipmentAirflowCapacityInput = "1200";
                HvacEquipmentVoltageInput = "240";
                HvacEquipmentAmperageInput = "30";
                break;
            case CanvasToolMode.HvacCondenser:
                HvacDeviceWidthInput = imperial ? "36\"" : "915 mm";
                HvacDeviceDepthInput = imperial ? "36\"" : "915 mm";
                HvacDeviceHeightInput = imperial ? "42\"" : "1.07 m";
                HvacDeviceBaseElevationInput = "0";
                HvacEquipmentCapacityInput = "36000";
                HvacEquipmentAirflowCapacityInput = "0";
                HvacEquipmentVoltageInput = "240";
                HvacEquipmentAmperageInput = "30";
                break;
            // The thermostat sets only dimensions and elevation; airflow and equipment inputs keep
            // whatever an earlier tool left.
            case CanvasToolMode.HvacThermostat:
                HvacDeviceWidthInput = imperial ? "5\"" : "125 mm";
                HvacDeviceDepthInput = imperial ? "1\"" : "25 mm";
                HvacDeviceHeightInput = imperial ? "4\"" : "100 mm";
                HvacDeviceBaseElevationInput = imperial ? "48\"" : "1.22 m";
                break;
            // The zone case seeds only zone inputs and leaves the device inputs unchanged.
            case CanvasToolMode.HvacZone:
                HvacZoneBaseElevationInput = "0";
                HvacZoneHeightInput = imperial ? "8'" : "2.44 m";
                HvacZoneCoolingSetpointInput = imperial ? "75" : "23.9";
                HvacZoneHeatingSetpointInput = imperial ? "68" : "20";
                break;
        }
    }

    /// <summary>
    /// Chooses between the two-corner and the vertex-by-vertex instruction from
    /// RectangleFootprintMode, inserting elementName as given, e.g. "floor rectangle: click two
    /// opposite corners."
    /// </summary>
    private string FootprintPrompt(string elementName)
    {
        return RectangleFootprintMode
            ? $"{elementName} rectangle: click two opposite corners."
            : $"{elementName} footprint: click each vertex, then click the first point or press Enter.";
    }

    /// <summary>
    /// Handles one click for a footprint tool. The point is snapped first, so stored corners,
    /// vertices and the created element all use the snapped position.
    /// </summary>
    private void AcceptFootprintPoint(Point2D worldPoint)
    {
        var point = SnapPoint(worldPoint);
        try
        {
            if (RectangleFootprintMode)
            {
                // In rectangle mode the first click only stores the corner. The second click
                // builds the rectangle from both corners and creates the element right away.
                if (pendingRectangleCorner is null)
                {
                    pendingRectangleCorner = point;
                    NotifyPendingFootprintChanged();
                    ToolPrompt = "First corner set. Click the opposite corner.";
                    return;
                }

                var rectangle = polygonEditingService.CreateRectangle(pendingRectangleCorner.Value, point);
                CreatePlanarElement(rectangle);
                return;
            }

            // The polygon session is created here only when none exists, and is then kept across
            // clicks so vertices accumulate.
            polygonCreationSession ??= new PolygonCreationSession();
            var acceptance = polygonCreationSession.Accept(point);
            NotifyPendingFootprintChanged();
            // A Closed acceptance carries the finished outline, so the element is created on this
            // click without needing Enter.
            if (acceptance.Acceptance == PolygonPointAcceptance.Closed)
            {
                // CompletedPolygon is set whenever the acceptance is Closed.
                CreatePlanarElement(acceptance.CompletedPolygon!);
                return;
            }

            ToolPrompt = $"Footprint vertex {polygonCreationSession.Vertices.Count} set. Continue or press Enter to finish.";
        }
        catch (Exception exception) when (IsRecoverableGeometryInputException(exception))
        {
            // A rejected click or a failed element creation only changes the prompt. The stored
            // corner and session vertices are not cleared here, so the user can keep clicking.
            ToolPrompt = $"Footprint rejected: {exception.Message}";
        }
    }

    /// <summary>
    /// Finishes the current multi-click operation. Roof-support picking and wire drawing are
    /// checked first because they share this completion path; any other tool that is not a
    /// polygon-creation tool does nothing.
    /// </summary>
    private void CompleteFootprint()
    {
        if (ActiveTool == CanvasToolMode.PickRoofSupports)
        {
            CompleteRoofSupportSelection();
            return;
        }

        if (ActiveTool == CanvasToolMode.ElectricalWire)
        {
            ToolPrompt = "Press on an electrical connection, drag, and release on another connection.";
            return;
        }

        if (!IsPolygonCreationTool(ActiveTool))
        {
            return;
        }

        // Rectangles finish only on the second corner click, so this path just tells the user
        // which corner is still needed.
        if (RectangleFootprintMode)
        {
            ToolPrompt = pendingRectangleCorner is null
                ? "Click the first rectangle corner."
                : "Click the opposite rectangle corner.";
            return;
        }

        // No session exists until the first vertex click creates one.
        if (polygonCreationSession is null)
        {
            ToolPrompt = "Add at least three footprint vertices.";
            return;
        }

        try
        {
            // Validation failures from Complete, or from creating the element, surface as a
            // footprint-rejected prompt through the filter below.
            CreatePlanarElement(polygonCreationSession.Complete());
        }
        catch (Exception exception) when (IsRecoverableGeometryInputException(exception))
        {
            ToolPrompt = $"Footprint rejected: {exception.Message}";
        }
    }

    /// <summary>
    /// Only these exception types count as bad user geometry and become prompts; any other
    /// exception propagates. They include the InvalidOperationException that CreatePlanarElement
    /// throws for a tool that makes no planar element.
    /// </summary>
    private static bool IsRecoverableGeometryInputException(Exception exception) => exception is PolygonValidationException
        or ArgumentException
        or InvalidOperationException;

    /// <summary>
    /// Builds the element for the active tool and commits it. HVAC zones take their own path. A
    /// vertical connector missing either level stops with a prompt before anything is added.
    /// </summary>
    private void CreatePlanarElement(Polygon footprint)
    {
        if (ActiveTool == CanvasToolMode.HvacZone)
        {
            CreateHvacZone(footprint);
            return;
        }

        if (ActiveTool == CanvasToolMode.VerticalConnector
            && (ActiveLevel is null || VerticalConnectorTargetLevel is null))
        {
            ToolPrompt = "Vertical connector creation requires an active source level and a different target level.";
            return;
        }

        // Floor, roof and foundation use the active level's elevation, or 0 when there is no
        // active level. The when clause repeats the level checks so both levels are non-null
        // inside the connector arm.
        PlanarBuildingElement element = ActiveTool switch
        {
            CanvasToolMode.Floor => DefaultToolFactory.CreateFloor(footprint, "user", ActiveLevel?.ElevationMeters ?? 0),
            CanvasToolMode.Roof => DefaultToolFactory.CreateRoof(footprint, "user", ActiveLevel?.ElevationMeters ?? 0),
            CanvasToolMode.Foundation => DefaultToolFactory.CreateFoundation(footprint, "user", ActiveLevel?.ElevationMeters ?? 0),
            CanvasToolMode.VerticalConnector when ActiveLevel is not null && VerticalConnectorTargetLevel is not null =>
                DefaultToolFactory.CreateVerticalConnector(
                    footprint,
                    ActiveLevel,
                    VerticalConnectorTargetLevel,
                    VerticalConnectorKind,
                    "user"),
            _ => throw new InvalidOperationException("The active tool does not create planar elements."),
        };
        // The element is added through the command history rather than straight into the document,
        // along with the active level id, which may be null.
        commandHistory.Execute(new AddElementCommand(document, element, ActiveLevel?.Id, "user"));
        // After the add, pending footprint state is reset, the scene redrawn, and the selection
        // replaced by only the new element before the prompt reports its area.
        ResetPendingFootprint();
        RefreshScene();
        SelectedElementIds = new HashSet<Guid> { element.Id };
        NotifySelectionCommands();
        ToolPrompt = $"Created {element.Name.ToLowerInvariant()} with area {FormatArea(element.AreaSquareMeters)}.";
    }

    /// <summary>
    /// Derives roofs or foundations from walls. Three or more selected walls take priority;
    /// otherwise three or more visible non-underlay exterior walls are used; otherwise every
    /// visible non-underlay wall. For example, with two walls selected and four exterior walls
    /// visible, the four exterior walls are used.
    /// </summary>
    private void CreateDerivedFromWalls(CanvasToolMode elementType)
    {
        // Selected ids no longer in the document are skipped and non-wall selections are dropped.
        // Selected walls are not filtered for visibility or underlay.
        var selectedWalls = SelectedElementIds
            .Where(document.Contains)
            .Select(document.Get)
            .OfType<Wall>()
            .ToArray();
        var allWalls = VisibleLevelElements()
            .OfType<Wall>()
            .Where(wall => !IsUnderlayElement(wall.Id))
            .ToArray();
        bool useSelectedWalls = selectedWalls.Length >= 3;
        var exteriorWalls = allWalls.Where(wall => wall.IsExteriorWall).ToArray();
        bool useExteriorFootprint = !useSelectedWalls && exteriorWalls.Length >= 3;
        var candidateWalls = useSelectedWalls ? selectedWalls : useExteriorFootprint ? exteriorWalls : allWalls;

        try
        {
            var levelId = ResolveCommonElementLevel(
                candidateWalls,
                "Wall-derived elements must be generated from walls on one level.");
            // Selected walls yield a single exterior footprint. The other two candidate sets are
            // split into one footprint per enclosed region, so one call can create several
            // elements.
            var generated = CreateWallDerivedElements(elementType, candidateWalls, !useSelectedWalls, LevelElevation(levelId));

            // Every generated element, its host links and its level assignment are applied inside
            // one model command, so the whole batch is executed as a single command.
            commandHistory.Execute(new DelegateModelCommand(
                document,
                $"Create {WallDerivedElementName(elementType)} from walls",
                model =>
                {
                    foreach (var item in generated)
                    {
                        planarHostRelationshipService.AddDerivedElement(item.Element, item.HostWalls, "user");
                        AssignElementLevelIfKnown(model, item.Element, levelId, "user");
                    }
                }));
            RefreshScene();
            SelectedElementIds = generated.Select(item => item.Element.Id).ToHashSet();
            NotifySelectionCommands();
            // With one result the prompt names the element and its host wall count, adding
            // "exterior" when the exterior-wall set was used; with several it reports the region
            // count.
            ToolPrompt = generated.Length == 1
                ? $"Created wall-derived {generated[0].Element.Name.ToLowerInvariant()} from {generated[0].HostWalls.Length} {(useExteriorFootprint ? "exterior " : string.Empty)}host walls."
                : $"Created {generated.Length} wall-derived {WallDerivedElementName(elementType).ToLowerInvariant()} regions.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // ArgumentException and InvalidOperationException from level resolution, footprint
            // generation or the command end here. The scene refresh and selection change after
            // Execute are skipped in that case.
            ToolPrompt = $"Wall-derived element rejected: {exception.Message}";
        }
    }

    /// <summary>
    /// Returns one entry per footprint, pairing the new element with its host walls. Host walls are
    /// the candidates that WallTouchesFootprint accepts for that footprint; when none do, all
    /// candidate walls are used as hosts.
    /// </summary>
    private (PlanarBuildingElement Element, Wall[] HostWalls)[] CreateWallDerivedElements(
        CanvasToolMode elementType,
        Wall[] walls,
        bool splitDisconnectedRegions,
        double levelElevationMeters)
    {
        IReadOnlyList<Polygon> footprints = splitDisconnectedRegions
            ? wallDerivedFootprintService.CreateEnclosedFootprints(walls)
            : [wallDerivedFootprintService.CreateExteriorFootprint(walls)];
        // An empty result means no enclosure was found. Throwing InvalidOperationException lets
        // CreateDerivedFromWalls turn it into a rejection prompt.
        if (footprints.Count == 0)
        {
            throw new InvalidOperationException("The selected walls do not enclose a footprint.");
        }

        return footprints.Select(footprint =>
        {
            var hostWalls = walls.Where(wall => WallTouchesFootprint(wall, footprint)).ToArray();
            return (CreateWallDerivedElement(elementType, footprint, levelElevationMeters), hostWalls.Length == 0 ? walls : hostWalls);
        }).ToArray();
    }

    /// <summary>
    /// Only Roof and Foundation are supported. Any other tool throws ArgumentOutOfRangeException,
    /// which derives from ArgumentException and so is caught in CreateDerivedFromWalls.
    /// </summary>
    private static PlanarBuildingElement CreateWallDerivedElement(CanvasToolMode elementType, Polygon footprint, double levelElevationMeters) => elementType switch
    {
        CanvasToolMode.Roof => DefaultToolFactory.CreateRoof(footprint, "user", levelElevationMeters),
        CanvasToolMode.Foundation => DefaultToolFactory.CreateFoundation(footprint, "user", levelElevationMeters),
        _ => throw new ArgumentOutOfRangeException(nameof(elementType)),
    };

    /// <summary>
    /// Supplies the name used in the command description and the multi-region prompt, accepting the
    /// same two tools.
    /// </summary>
    private static string WallDerivedElementName(CanvasToolMode elementType) => elementType switch
    {
        CanvasToolMode.Roof => "Roof",
        CanvasToolMode.Foundation => "Foundation",
        _ => throw new ArgumentOutOfRangeException(nameof(elementType)),
    };
}
