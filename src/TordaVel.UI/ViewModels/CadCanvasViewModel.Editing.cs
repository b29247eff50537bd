/*
 * Editing actions for the plan canvas: reading opening and cabinet inputs, placing symbols and
 * cabinets, moving the selection, stretching walls, editing footprint vertices and deleting. Most
 * model changes are wrapped in a command run through commandHistory so they can be undone,
 * followed by RefreshScene, a new SelectedElementIds set, NotifySelectionCommands and a ToolPrompt
 * message. Points are snapped first to nearby wall endpoints, then to ActiveSnap, then to the
 * grid, with pixel tolerances divided by Viewport.Zoom to get world distances. ArgumentException
 * and InvalidOperationException from the model are usually caught and shown in ToolPrompt instead
 * of escaping to the UI.
 */
using System.IO;
using TordaVel.BuildingModel;
using TordaVel.Drawing;
using TordaVel.Geometry;
using TordaVel.Core.Configuration;
using System.ComponentModel;

namespace TordaVel.UI.ViewModels;

/// <summary>Coordinates and tools for the native CAD-style plan editor.</summary>
public sealed partial class CadCanvasViewModel : ObservableObject
{
    /// <summary>
    /// Converts the opening text fields to meters and stops at the first bad value, writing the
    /// reason to ToolPrompt and returning false. Width and height must exceed 1e-9. The sill may be
    /// zero and is checked only for windows.
    /// </summary>
    private bool TryReadOpeningPlacementInputs(
        OpeningToolKind toolKind,
        out double widthMeters,
        out double heightMeters,
        out double sillHeightMeters)
    {
        // Imperial display parses input as architectural units (feet and inches); anything else
        // parses as metric.
        var units = UnitDisplaySystem == UnitDisplaySystem.Imperial
            ? DimensionUnitSystem.Architectural
            : DimensionUnitSystem.Metric;
        // These zeros matter for sillHeightMeters: with a door the && below short-circuits, so
        // TryParse never assigns it and a door reports a sill of 0.
        widthMeters = 0;
        heightMeters = 0;
        sillHeightMeters = 0;

        if (!MeasurementInputParser.TryParse(OpeningWidthInput, units, out widthMeters) || widthMeters <= 1e-9)
        {
            ToolPrompt = $"{toolKind} placement rejected: enter a valid opening width.";
            return false;
        }
        if (!MeasurementInputParser.TryParse(OpeningHeightInput, units, out heightMeters) || heightMeters <= 1e-9)
        {
            ToolPrompt = $"{toolKind} placement rejected: enter a valid opening height.";
            return false;
        }
        // For non-window tools the sill field is never parsed, so a blank or invalid sill does not
        // block door placement.
        if (toolKind == OpeningToolKind.Window &&
            (!MeasurementInputParser.TryParse(WindowSillHeightInput, units, out sillHeightMeters) || sillHeightMeters < 0))
        {
            ToolPrompt = "Window placement rejected: enter a valid sill height.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Writes the width back as formatted text so that later reads of OpeningWidthInput by
    /// TryReadOpeningPlacementInputs use this value.
    /// </summary>
    private void SetDoorPlacementWidth(double widthMeters)
    {
        OpeningWidthInput = CoordinateFormat.Format(widthMeters);
        ToolPrompt = $"Door placement width set to {OpeningWidthInput}.";
    }

    /// <summary>Loads the built-in and user symbol library and refreshes the toolbox.</summary>
    public async Task RefreshSymbolsAsync()
    {
        // With no repository the toolbox is emptied and the selection cleared, and no error is
        // shown.
        if (symbolLibraryRepository is null)
        {
            AvailableSymbols.Clear();
            SelectedSymbolDefinition = null;
            return;
        }

        try
        {
            // The selected Id is captured before AvailableSymbols is cleared so the same symbol
            // can be found again in the reloaded list.
            var selectedId = SelectedSymbolDefinition?.Id;
            var symbols = await symbolLibraryRepository.ListAsync();
            AvailableSymbols.Clear();
            // Symbols are listed by Category, then by Name within each category.
            foreach (var symbol in symbols.OrderBy(symbol => symbol.Category).ThenBy(symbol => symbol.Name))
            {
                AvailableSymbols.Add(symbol);
            }
            // With no prior selection this picks the first symbol. If the old Id has disappeared,
            // the next line falls back to the first symbol. An empty list leaves the selection
            // null.
            SelectedSymbolDefinition = selectedId is { } id
                ? AvailableSymbols.FirstOrDefault(symbol => symbol.Id == id)
                : AvailableSymbols.FirstOrDefault();
            SelectedSymbolDefinition ??= AvailableSymbols.FirstOrDefault();
        }
        catch (Exception exception) when (
            exception is System.Text.Json.JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only JSON, I/O, access and invalid-operation failures are reported here; any other
            // exception propagates. If ListAsync throws, the old list is still in place because
            // Clear has not run yet.
            ToolPrompt = $"Symbol library refresh failed: {exception.Message}";
        }
    }

    /// <summary>
    /// Places the toolbox's selected symbol at worldPoint exactly as given, without SnapPoint, and
    /// selects the new element.
    /// </summary>
    private void PlaceSymbol(Point2D worldPoint)
    {
        if (SelectedSymbolDefinition is not { } symbol)
        {
            ToolPrompt = "Symbol placement rejected: select a symbol from the toolbox first.";
            return;
        }

        var now = DateTimeOffset.UtcNow;
        var placement = new SymbolPlacement(worldPoint, 0, 1, 1, false, false);
        // Created and modified fields get the same UTC instant and the author "user".
        var metadata = new UserMetadata("user", now, "user", now, 0, null, null);
        var element = SymbolElement.Create(new SymbolElementDefinition
        {
            Id = Guid.NewGuid(),
            Name = symbol.Name,
            SymbolDefinition = symbol,
            Placement = placement,
            Assembly = DefaultToolFactory.CreateImportedSymbolAssembly(),
            UserMetadata = metadata
        });
        // ActiveLevel may be null, in which case a null level id goes to AddElementCommand and the
        // prompt names "the unassigned level".
        commandHistory.Execute(new AddElementCommand(document, element, ActiveLevel?.Id, "user"));
        RefreshScene();
        // Replaces the whole selection so only the newly placed element is selected.
        SelectedElementIds = new HashSet<Guid> { element.Id };
        NotifySelectionCommands();
        ToolPrompt = $"Placed symbol '{element.Name}' on {ActiveLevel?.Name ?? "the unassigned level"}.";
    }

    /// <summary>
    /// Width, depth and height must be greater than zero; overhang may be zero but not negative.
    /// Any single failure rejects the placement with one shared message.
    /// </summary>
    private void PlaceCabinet(Point2D worldPoint)
    {
        var units = UnitDisplaySystem == UnitDisplaySystem.Imperial
            ? DimensionUnitSystem.Architectural
            : DimensionUnitSystem.Metric;
        if (!MeasurementInputParser.TryParse(CabinetWidthInput, units, out var width) || width <= 0 ||
            !MeasurementInputParser.TryParse(CabinetDepthInput, units, out var depth) || depth <= 0 ||
            !MeasurementInputParser.TryParse(CabinetHeightInput, units, out var height) || height <= 0 ||
            !MeasurementInputParser.TryParse(CabinetCountertopOverhangInput, units, out var overhang) || overhang < 0)
        {
            ToolPrompt = "Cabinet placement rejected: enter valid cabinet dimensions.";
            return;
        }
        // Rotation is a plain number of degrees parsed with the current culture, not through
        // MeasurementInputParser.
        if (!double.TryParse(CabinetRotationInput, out var rotationDegrees))
        {
            ToolPrompt = "Cabinet placement rejected: rotation must be a number of degrees.";
            return;
        }

        try
        {
            // Degrees to radians, for example 90 × π / 180 ≈ 1.5708.
            var rotationRadians = rotationDegrees * Math.PI / 180;
            var cabinet = DefaultToolFactory.CreateCabinet(
                SnapPoint(worldPoint),
                new CabinetParameters(
                    CabinetType,
                    width,
                    depth,
                    height,
                    CabinetDoorCount,
                    CabinetDrawerCount,
                    overhang,
                    0.1016,
                    0.0762),
                rotationRadians,
                "user");
            // The cabinet is created before the command runs, so an ArgumentException from
            // CreateCabinet rejects the placement before anything is added to the document.
            commandHistory.Execute(new AddElementCommand(document, cabinet, ActiveLevel?.Id, "user"));
            RefreshScene();
            SelectedElementIds = new HashSet<Guid> { cabinet.Id };
            NotifySelectionCommands();
            ToolPrompt = $"Placed {cabinet.Parameters.Type} cabinet {CoordinateFormat.Format(cabinet.WidthMeters)} × {CoordinateFormat.Format(cabinet.DepthMeters)}.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = $"Cabinet placement rejected: {exception.Message}";
        }
    }

    /// <summary>
    /// The move is the vector from drag start to drag end. A move of 1e-9 or less, or an empty
    /// selection, returns without a message.
    /// </summary>
    private void MoveSelection(CanvasMoveRequest request)
    {
        var displacement = request.EndWorldPoint - request.StartWorldPoint;
        if (displacement.Length <= 1e-9 || SelectedElementIds.Count == 0)
        {
            return;
        }

        // Ids not in the document, such as room label ids, are dropped. If nothing is left, the
        // user is told so instead.
        var selectedIds = SelectedElementIds.Where(document.Contains).ToArray();
        if (selectedIds.Length == 0)
        {
            ToolPrompt = "No movable objects are selected.";
            return;
        }

        try
        {
            // Every element's move runs inside a single DelegateModelCommand, so one undo reverses
            // the whole drag.
            commandHistory.Execute(new DelegateModelCommand(document, "Move selection", _ =>
            {
                // Wall ids are gathered first because the switch below handles a single selected
                // wall differently and skips openings hosted by selected walls.
                var selectedWallIds = selectedIds
                    .Where(id => document.Get(id) is Wall)
                    .ToHashSet();
                // The update scope covers all the element moves in the loop and is disposed when
                // the lambda exits, after the dependent regeneration.
                using var updateScope = document.BeginUpdate();
                foreach (var id in selectedIds)
                {
                    switch (document.Get(id))
                    {
                        // Exactly one selected wall moves through wallEditingService. With two or
                        // more, each wall moves itself with wall.Move.
                        case Wall wall when selectedWallIds.Count == 1:
                            wallEditingService.Move(wall.Id, displacement, "user");
                            break;
                        case Wall wall:
                            wall.Move(displacement, "user");
                            break;
                        // Openings whose host wall is also selected are not moved on their own.
                        // Their hosts are in selectedWallIds, which is passed to
                        // RegenerateDependentsForWalls after the loop.
                        case WallOpening opening when selectedWallIds.Contains(opening.HostWallId):
                            break;
                        // Openings whose host is not selected slide along that host instead of
                        // taking the full displacement.
                        case WallOpening opening:
                            MoveOpeningAlongHost(opening, displacement);
                            break;
                        // Switch cases are tested in order, so any PlanarBuildingElement subtype
                        // is handled here. Elements that match no case stay where they are.
                        case PlanarBuildingElement planarElement:
                            planarElement.Move(displacement, "user");
                            break;
                        case ElectricalWire electricalWire:
                            electricalWire.Move(displacement, "user");
                            break;
                        case ElectricalDevice electricalDevice:
                            electricalDevice.Move(displacement, "user");
                            break;
                        // Pipes and fixtures move through plumbingNetworkEditingService rather
                        // than their own Move, and the document is passed in.
                        case PlumbingPipe plumbingPipe:
                            plumbingNetworkEditingService.MovePipe(document, plumbingPipe.Id, displacement, "user");
                            break;
                        case PlumbingFixture plumbingFixture:
                            plumbingNetworkEditingService.MoveFixture(document, plumbingFixture.Id, displacement, "user");
                            break;
                        case SymbolElement symbolElement:
                            symbolElement.Move(displacement, "user");
                            break;
                        case CabinetElement cabinetElement:
                            cabinetElement.Move(displacement, "user");
                            break;
                        case DuctRun ductRun:
                            ductRun.Move(displacement, "user");
                            break;
                        case HvacDevice hvacDevice:
                            hvacDevice.Move(displacement, "user");
                            break;
                        case HvacZone hvacZone:
                            hvacZone.Move(displacement, "user");
                            break;
                    }
                }
                // Runs once after all moves. When no walls are selected it receives an empty set.
                planarHostRelationshipService.RegenerateDependentsForWalls(selectedWallIds, "user");
            }));
            RefreshScene();
            // The ids are checked against the document again after the command. The count in the
            // prompt is the count of ids that still exist.
            SelectedElementIds = selectedIds.Where(document.Contains).ToHashSet();
            NotifySelectionCommands();
            ToolPrompt = $"Moved {SelectedElementIds.Count} object(s).";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = $"Move rejected: {exception.Message}";
        }
    }

    /// <summary>
    /// A Vertex handle moves vertex request.Index to the snapped target. An Edge handle inserts a
    /// new vertex on edge request.Index at that point. An unknown kind throws
    /// ArgumentOutOfRangeException, an ArgumentException, so it ends up in the catch below as a
    /// rejected edit.
    /// </summary>
    private void EditPolygonHandle(CanvasPolygonHandleEditRequest request)
    {
        if (!document.Contains(request.ElementId) ||
            document.Get(request.ElementId) is not PlanarBuildingElement planarElement)
        {
            return;
        }

        // Snapping happens before the command is built, so undo and redo replay the snapped
        // position.
        var snappedTarget = SnapPoint(request.TargetPoint);
        try
        {
            IUndoableCommand command = request.Kind switch
            {
                CanvasPolygonHandleKind.Vertex => new MovePlanarVertexCommand(
                    document,
                    polygonEditingService,
                    planarElement.Id,
                    request.Index,
                    snappedTarget,
                    "user"),
                CanvasPolygonHandleKind.Edge => new InsertPlanarVertexCommand(
                    document,
                    polygonEditingService,
                    planarElement.Id,
                    request.Index,
                    snappedTarget,
                    "user"),
                _ => throw new ArgumentOutOfRangeException(nameof(request.Kind))
            };
            commandHistory.Execute(command);
            RefreshScene();
            ToolPrompt = $"Updated {planarElement.Name.ToLowerInvariant()} footprint.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = $"Footprint edit rejected: {exception.Message}";
        }
    }

    private void RemoveNearestFootprintVertex()
    {
        if (!HasSingleSelectedPlanarElement())
        {
            return;
        }

        var planarElement = document.Get<PlanarBuildingElement>(SelectedElementIds.Single());
        // Chooses the footprint vertex closest to the pointer. OrderBy is stable, so on equal
        // distances the lower index wins.
        var nearest = planarElement.Footprint.Vertices
            .Select((point, index) => (Point: point, Index: index, Distance: point.DistanceTo(PointerWorld)))
            .OrderBy(candidate => candidate.Distance)
            .First();
        try
        {
            commandHistory.Execute(new RemovePlanarVertexCommand(
                document,
                polygonEditingService,
                planarElement.Id,
                nearest.Index,
                "user"));
            RefreshScene();
            SynchronizePlanarProperties();
            // Vertex indices are shown 1-based, so removing index 0 reports "vertex 1".
            ToolPrompt = $"Removed vertex {nearest.Index + 1} from {planarElement.Name.ToLowerInvariant()}.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = $"Vertex removal rejected: {exception.Message}";
        }
    }

    /// <summary>Returns grippable endpoint handles for the selected wall.</summary>
    public IReadOnlyList<CanvasWallEndpointHandle> GetSelectedWallEndpointHandles()
    {
        // Handles are offered only when a single wall is selected. Each handle carries its own end
        // point and the opposite end's point.
        if (!HasSingleSelectedWall())
        {
            return [];
        }

        var wall = document.Get<Wall>(SelectedElementIds.Single());
        return
        [
            new CanvasWallEndpointHandle(wall.Id, WallEnd.Start, wall.Geometry.CenterLine.Start, wall.Geometry.CenterLine.End),
            new CanvasWallEndpointHandle(wall.Id, WallEnd.End, wall.Geometry.CenterLine.End, wall.Geometry.CenterLine.Start)
        ];
    }

    /// <summary>Returns vertex and edge-midpoint handles for the selected planar element.</summary>
    public IReadOnlyList<CanvasPolygonHandle> GetSelectedPolygonHandles()
    {
        // Returns no handles unless exactly one selected id exists in the document and is a planar
        // element.
        if (SelectedElementIds.Count != 1 ||
            !document.Contains(SelectedElementIds.Single()) ||
            document.Get(SelectedElementIds.Single()) is not PlanarBuildingElement planarElement)
        {
            return [];
        }

        var id = SelectedElementIds.Single();
        // Each vertex yields two handles, a vertex handle and an edge handle, hence the initial
        // capacity of twice the vertex count.
        var handles = new List<CanvasPolygonHandle>(planarElement.Footprint.VertexCount * 2);
        for (var index = 0; index < planarElement.Footprint.VertexCount; index++)
        {
            // Edge i starts at vertex i, so a vertex handle and the edge handle that follows it
            // share the same index.
            var edge = planarElement.Footprint.Edges[index];
            handles.Add(new CanvasPolygonHandle(id, CanvasPolygonHandleKind.Vertex, index, edge.Start));
            // The edge handle sits at Start + Direction × 0.5. For an edge from (0,0) with
            // Direction (4,0), it sits at (2,0).
            handles.Add(new CanvasPolygonHandle(id, CanvasPolygonHandleKind.Edge, index, edge.Start + edge.Direction * 0.5));
        }
        return handles;
    }

    /// <summary>Resolves the wall endpoint position for a live stretch drag.</summary>
    public Point2D ResolveWallStretchPoint(Guid wallId, WallEnd end, Point2D point)
    {
        // The dragged end itself is excluded from endpoint snapping. Without an endpoint hit, the
        // point is rounded to the grid only when GridSnapEnabled is set. For example, with spacing
        // 0.5, X 1.26 gives 1.26 / 0.5 = 2.52, which rounds to 3, giving 1.5. Math.Round sends
        // halves to the even number, so 0.25 / 0.5 = 0.5 rounds to 0.
        var snap = FindWallEndpointSnap(point, wallId, end);
        return snap?.Point ?? (GridSnapEnabled
            ? new Point2D(
                Math.Round(point.X / SnapSettings.GridSpacing) * SnapSettings.GridSpacing,
                Math.Round(point.Y / SnapSettings.GridSpacing) * SnapSettings.GridSpacing)
            : point);
    }

    /// <summary>Previews the resulting length during a wall endpoint drag.</summary>
    public string WallStretchPreviewLengthText(Guid wallId, WallEnd end, Point2D targetPoint)
    {
        // Returns an empty string when the id is unknown or is not a wall, so the preview shows no
        // length.
        if (!document.Contains(wallId) || document.Get(wallId) is not Wall wall)
        {
            return string.Empty;
        }
        var snapped = ResolveWallStretchPoint(wallId, end, targetPoint);
        // The length is measured from the end that stays put, the opposite of the one being
        // dragged, to the resolved drag point.
        var fixedPoint = WallPorts.Point(wall, end == WallEnd.Start ? WallEnd.End : WallEnd.Start);
        return CoordinateFormat.Format(fixedPoint.DistanceTo(snapped));
    }

    /// <summary>Returns wall thickness for the live stretch preview outline.</summary>
    public double WallStretchPreviewThicknessMeters(Guid wallId)
    {
        // Thickness is floored at 1e-9 so the outline never has zero width. Unknown ids fall back
        // to the default preview thickness.
        return document.Contains(wallId) && document.Get(wallId) is Wall wall
            ? Math.Max(1e-9, wall.Thickness)
            : WallPreviewThicknessMeters;
    }

    private void StretchWall(CanvasWallStretchRequest request)
    {
        if (!document.Contains(request.WallId) || document.Get(request.WallId) is not Wall wall)
        {
            return;
        }

        // Uses the same resolution as the live preview, so the committed end matches what was
        // shown while dragging.
        var target = ResolveWallStretchPoint(request.WallId, request.End, request.TargetPoint);
        // WallPorts.Point with request.End gives the current position of the dragged end, so the
        // check below drops stretches that would leave that end within 1e-9 of where it already
        // is.
        var fixedPoint = WallPorts.Point(wall, request.End);
        if (fixedPoint.DistanceTo(target) <= 1e-9)
        {
            return;
        }

        try
        {
            // The stretch and the rebuild of the wall's dependents run in one command, so a single
            // undo reverts both.
            commandHistory.Execute(new DelegateModelCommand(document, "Stretch wall", _ =>
            {
                wallEditingService.Stretch(request.WallId, request.End, target, "user");
                planarHostRelationshipService.RegenerateDependentsForWalls(new[] { request.WallId }, "user");
            }));
            RefreshScene();
            SynchronizeWallSizeFields();
            // Length is read from the document after the command, so the prompt reports the wall
            // as the editing service actually left it.
            ToolPrompt = $"Wall stretched to {CoordinateFormat.Format(document.Get<Wall>(request.WallId).Length)}.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = $"Wall stretch rejected: {exception.Message}";
        }
    }

    /// <summary>
    /// Only the part of the drag along the wall axis is used. With axis (1,0) and displacement
    /// (0.3,0.4), the opening moves 0.3 further from the wall start and the 0.4 across the wall is
    /// discarded.
    /// </summary>
    private void MoveOpeningAlongHost(WallOpening opening, Vector2D displacement)
    {
        var wall = document.Get<Wall>(opening.HostWallId);
        var wallAxis = wall.Geometry.CenterLine.Direction.Normalize();
        var distanceDelta = displacement.Dot(wallAxis);
        openingPlacementService.MoveAlongWall(opening.Id, opening.DistanceFromWallStart + distanceDelta, "user");
    }

    /// <summary>
    /// Snap order: nearest wall endpoint, then the current ActiveSnap if it is within tolerance,
    /// then the grid if SnapSettings.GridEnabled is on, otherwise the unchanged point.
    /// </summary>
    private Point2D SnapPoint(Point2D point)
    {
        var endpointSnap = FindWallEndpointSnap(point);
        if (endpointSnap is not null)
        {
            return endpointSnap.Point;
        }
        // The tolerance is set in pixels and converted to world units. For example, 10 pixels at
        // Zoom 50 gives 0.2.
        if (ActiveSnap is not null && ActiveSnap.Point.DistanceTo(point) <= SnapSettings.PixelTolerance / Viewport.Zoom)
        {
            return ActiveSnap.Point;
        }
        if (!SnapSettings.GridEnabled)
        {
            return point;
        }

        var spacing = SnapSettings.GridSpacing;
        return new Point2D(
            Math.Round(point.X / spacing) * spacing,
            Math.Round(point.Y / spacing) * spacing);
    }

    /// <summary>
    /// Each wall on the active editable set offers its two centre-line ends as candidates. Only the
    /// single excluded end of the excluded wall is dropped, so the other end of that wall can still
    /// be snapped to. The nearest candidate within tolerance is returned, or null when none is
    /// close enough.
    /// </summary>
    private SnapCandidate? FindWallEndpointSnap(
        Point2D point,
        Guid? excludedWallId = null,
        WallEnd? excludedEnd = null)
    {
        var tolerance = SnapSettings.PixelTolerance / Viewport.Zoom;
        return ActiveEditableElements()
            .OfType<Wall>()
            .SelectMany(wall => new[]
            {
                (End: WallEnd.Start, Candidate: new SnapCandidate(
                    wall.Geometry.CenterLine.Start,
                    ObjectSnapKind.Endpoint,
                    ElementId: wall.Id)),
                (End: WallEnd.End, Candidate: new SnapCandidate(
                    wall.Geometry.CenterLine.End,
                    ObjectSnapKind.Endpoint,
                    ElementId: wall.Id))
            })
            .Where(item => item.Candidate.ElementId != excludedWallId || item.End != excludedEnd)
            .Select(item => item.Candidate)
            .Where(candidate => candidate.Point.DistanceTo(point) <= tolerance)
            .OrderBy(candidate => candidate.Point.DistanceTo(point))
            .FirstOrDefault();
    }

    /// <summary>
    /// The selection is split into document elements and room labels. Document elements are deleted
    /// in one undoable command. Room labels are removed straight from roomLabels, outside
    /// commandHistory.
    /// </summary>
    private void DeleteSelection()
    {
        var selected = SelectedElementIds.ToArray();
        if (selected.Length == 0)
        {
            return;
        }

        // Ids present in neither collection are ignored but still counted in the prompt, which
        // uses selected.Length.
        var modelIds = selected.Where(document.Contains).ToArray();
        var labelIds = selected.Where(roomLabels.ContainsKey).ToArray();
        if (modelIds.Length > 0)
        {
            commandHistory.Execute(new DelegateModelCommand(
                document,
                "Delete selection",
                model =>
                {
                    foreach (var id in modelIds)
                    {
                        model.Delete(id, "user");
                    }
                }));
        }
        foreach (var id in labelIds)
        {
            roomLabels.Remove(id);
        }
        // The selection is cleared before the scene refresh so the refresh does not refer to ids
        // that no longer exist.
        SelectedElementIds = new HashSet<Guid>();
        RefreshScene();
        NotifySelectionCommands();
        ToolPrompt = $"Deleted {selected.Length} selected object(s).";
    }
}
