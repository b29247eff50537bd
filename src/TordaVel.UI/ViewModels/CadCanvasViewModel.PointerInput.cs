/*
 * Handles pointer input and workspace lifecycle for the CAD canvas. A pointer move picks a snap
 * according to the active tool. A click either hit-tests a selection or goes to the placement
 * routine for the active tool. A wall is drawn in two steps, with a pending start point held
 * between them. Switching units re-parses every measurement text box with the old unit system
 * before reformatting it in the new one, so the parse, switch and format order matters. Reset and
 * restore clear transient drawing state and rebuild the scene. A new wall goes through the command
 * history and is joined to existing walls whose endpoints coincide with its own.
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
    /// Drops the cached breaker-panel circuit highlight (selected id, port and element set) so it
    /// can be recomputed. A fresh empty set is assigned rather than clearing the old one in place.
    /// </summary>
    private void InvalidateHighlightedBreakerPanelCircuit()
    {
        this.highlightedBreakerPanelCircuitSelectedId = null;
        this.highlightedBreakerPanelCircuitPort = null;
        this.highlightedBreakerPanelCircuitElementIds = new HashSet<Guid>();
    }

    /// <summary>
    /// Leaves exactly the same empty highlight state as InvalidateHighlightedBreakerPanelCircuit.
    /// </summary>
    private void ClearHighlightedBreakerPanelCircuit()
    {
        this.highlightedBreakerPanelCircuitSelectedId = null;
        this.highlightedBreakerPanelCircuitPort = null;
        this.highlightedBreakerPanelCircuitElementIds = new HashSet<Guid>();
    }
    /// <summary>
    /// Reformats every measurement input into the new unit system. Each field is parsed with the
    /// format of the current UnitDisplaySystem before that property changes. A field that fails to
    /// parse keeps its text unchanged.
    /// </summary>
    public void ApplyUnitDisplaySystem(UnitDisplaySystem unitSystem)
    {
        // Only Metric maps to metric parsing; any other display system is read as architectural.
        var previousFormat = this.UnitDisplaySystem == UnitDisplaySystem.Metric
            ? DimensionUnitSystem.Metric
            : DimensionUnitSystem.Architectural;
        var hasWallThickness = MeasurementInputParser.TryParse(this.WallThicknessInput, previousFormat, out var wallThickness);
        var hasWallLength = MeasurementInputParser.TryParse(this.WallLengthInput, previousFormat, out var wallLength);
        var hasOpeningWidth = MeasurementInputParser.TryParse(this.OpeningWidthInput, previousFormat, out var openingWidth);
        var hasOpeningHeight = MeasurementInputParser.TryParse(this.OpeningHeightInput, previousFormat, out var openingHeight);
        var hasWindowSill = MeasurementInputParser.TryParse(this.WindowSillHeightInput, previousFormat, out var windowSill);
        var hasPlumbingDiameter = MeasurementInputParser.TryParse(this.PlumbingDiameterInput, previousFormat, out var plumbingDiameter);
        // The three elevation fields use the signed parser so that negative values survive the
        // conversion. The size fields use the unsigned parser.
        var hasPlumbingStartElevation = MeasurementInputParser.TryParseSigned(this.PlumbingStartElevationInput, previousFormat, out var plumbingStartElevation);
        var hasPlumbingEndElevation = MeasurementInputParser.TryParseSigned(this.PlumbingEndElevationInput, previousFormat, out var plumbingEndElevation);
        var hasPlumbingFixtureWidth = MeasurementInputParser.TryParse(this.PlumbingFixtureWidthInput, previousFormat, out var plumbingFixtureWidth);
        var hasPlumbingFixtureDepth = MeasurementInputParser.TryParse(this.PlumbingFixtureDepthInput, previousFormat, out var plumbingFixtureDepth);
        var hasPlumbingFixtureHeight = MeasurementInputParser.TryParse(this.PlumbingFixtureHeightInput, previousFormat, out var plumbingFixtureHeight);
        var hasPlumbingFixtureBaseElevation = MeasurementInputParser.TryParseSigned(this.PlumbingFixtureBaseElevationInput, previousFormat, out var plumbingFixtureBaseElevation);

        // The unit system may change only after every field has been parsed; parsing later would
        // read the old text with the new format. Grid spacing is reset to OneFootMeters whichever
        // system is chosen, and a change notification is raised explicitly for SnapSettings.
        this.UnitDisplaySystem = unitSystem;
        this.SnapSettings = this.SnapSettings with { GridSpacing = OneFootMeters };
        this.OnPropertyChanged(nameof(SnapSettings));

        // Both branches pass the same 16 and false arguments; only the unit system differs.
        var newFormat = unitSystem == UnitDisplaySystem.Metric
            ? new DimensionUnitFormat(DimensionUnitSystem.Metric, 16, false)
            : new DimensionUnitFormat(DimensionUnitSystem.Architectural, 16, false);
        // Each parsed value is written back through the new format, so the same length is shown
        // again in the new unit's notation.
        if (hasWallThickness)
        {
            this.WallThicknessInput = newFormat.Format(wallThickness);
        }

        if (hasWallLength)
        {
            this.WallLengthInput = newFormat.Format(wallLength);
        }

        if (hasOpeningWidth)
        {
            this.OpeningWidthInput = newFormat.Format(openingWidth);
        }

        if (hasOpeningHeight)
        {
            this.OpeningHeightInput = newFormat.Format(openingHeight);
        }

        if (hasWindowSill)
        {
            this.WindowSillHeightInput = newFormat.Format(windowSill);
        }

        if (hasPlumbingDiameter)
        {
            this.PlumbingDiameterInput = newFormat.Format(plumbingDiameter);
        }

        if (hasPlumbingStartElevation)
        {
            this.PlumbingStartElevationInput = newFormat.Format(plumbingStartElevation);
        }

        if (hasPlumbingEndElevation)
        {
            this.PlumbingEndElevationInput = newFormat.Format(plumbingEndElevation);
        }

        if (hasPlumbingFixtureWidth)
        {
            this.PlumbingFixtureWidthInput = newFormat.Format(plumbingFixtureWidth);
        }

        if (hasPlumbingFixtureDepth)
        {
            this.PlumbingFixtureDepthInput = newFormat.Format(plumbingFixtureDepth);
        }

        if (hasPlumbingFixtureHeight)
        {
            this.PlumbingFixtureHeightInput = newFormat.Format(plumbingFixtureHeight);
        }

        if (hasPlumbingFixtureBaseElevation)
        {
            this.PlumbingFixtureBaseElevationInput = newFormat.Format(plumbingFixtureBaseElevation);
        }

        // Automatic dimensions are regenerated only when some already exist, so an empty dimension
        // list stays empty. RefreshScene then redraws with the new formatting.
        this.SynchronizePlanarProperties();
        if (this.dimensions.Count > 0)
        {
            this.dimensions = this.CreateAutomaticDimensions();
        }

        this.RefreshScene();
        this.ToolPrompt = $"Units set to {this.UnitDisplaySystem}.";
    }

    /// <summary>
    /// Empties the document and room labels and restores a default level. The scene is then rebuilt
    /// directly from an empty element list instead of from the document.
    /// </summary>
    public void ResetWorkspace()
    {
        this.document.Clear();
        this.roomLabels.Clear();
        // A default level is ensured before levels are synchronized and rooms refreshed, so those
        // steps see the restored level.
        this.EnsureDefaultLevel();
        this.SynchronizeLevels();
        this.roomModel.Refresh();
        this.dimensions = Array.Empty<DimensionAnnotation>();
        // The metric flag comes from the current display system; the remaining scene inputs are
        // empty or default.
        this.Scene = this.sceneCache.Rebuild(
            Array.Empty<BuildingElement>(),
            this.defaultLayers,
            this.VisibleRooms(),
            this.VisibleRoomLabels(),
            this.dimensions,
            null,
            this.UnitDisplaySystem == UnitDisplaySystem.Metric,
            false);
        // The camera returns to the origin at zoom 50.
        this.Viewport = new DrawingViewport(new Point2D(0, 0), 50);
        this.SelectedElementIds = new HashSet<Guid>();
        this.ActiveSnap = null;
        // Every pending start point and point list is cleared so that no half-drawn preview
        // survives the reset.
        this.pendingWallStart = null;
        this.ResetPendingFootprint();
        this.ResetPendingWire();
        this.ResetPendingPipe();
        this.PointerWorld = default;
        this.ToolPrompt = "New workspace. Choose Wall to start drawing.";
        this.NotifySelectionCommands();
    }

    /// <summary>
    /// Works on the document as it already stands and adds no elements. It re-syncs levels, sets
    /// the camera and clears transient state, then reports the element count.
    /// </summary>
    public void RestoreWorkspace(
        Point2D cameraCenter,
        double zoom,
        Guid? activeLevelId = null)
    {
        this.SynchronizeLevels();
        // If the requested level id matches no level, the current ActiveLevel is kept.
        if (activeLevelId.HasValue)
        {
            var levelId = activeLevelId.GetValueOrDefault();
            this.ActiveLevel = this.Levels.FirstOrDefault(level => level.Id == levelId)
                ?? this.ActiveLevel;
        }

        this.roomModel.Refresh();
        // Existing dimensions are discarded rather than regenerated.
        this.dimensions = Array.Empty<DimensionAnnotation>();
        this.Viewport = new DrawingViewport(cameraCenter, zoom);
        this.SelectedElementIds = new HashSet<Guid>();
        this.ActiveSnap = null;
        this.pendingWallStart = null;
        this.ResetPendingFootprint();
        this.RefreshScene();
        this.ToolPrompt = $"Loaded {this.document.Elements.Count} building element(s).";
        this.NotifySelectionCommands();
    }

    /// <summary>
    /// Replaces all room labels. A null sequence throws. An entry is skipped when its id or room id
    /// is Guid.Empty or its text is blank; kept text is trimmed. Because entries are stored by
    /// indexer, a later label with a duplicate id overwrites the earlier one.
    /// </summary>
    public void RestoreRoomLabels(IEnumerable<RoomLabelAnnotation> labels)
    {
        ArgumentNullException.ThrowIfNull(labels);
        this.roomLabels.Clear();
        foreach (var label in labels)
        {
            if (label.Id == Guid.Empty || label.RoomId == Guid.Empty || string.IsNullOrWhiteSpace(label.Text))
            {
                continue;
            }

            this.roomLabels[label.Id] = label with { Text = label.Text.Trim() };
        }

        this.RefreshScene();
    }

    private void Pan(Vector2D screenDisplacement)
    {
        this.Viewport = this.Viewport.PanByScreen(screenDisplacement);
    }

    /// <summary>
    /// Zooms about the given screen anchor; the canvas width and height are passed so the viewport
    /// can map that anchor.
    /// </summary>
    private void Zoom(CanvasZoomRequest request)
    {
        this.Viewport = this.Viewport.ZoomAt(request.ScreenAnchor, request.Factor, request.Width, request.Height);
    }

    /// <summary>
    /// Snap priority depends on the tool: the wire tool uses wire snaps, pipe tools use plumbing
    /// snaps, and duct tools use HVAC snaps. The wall tool prefers a wall-endpoint snap and then a
    /// general snap. Every other tool uses the general snap.
    /// </summary>
    private void UpdatePointer(CanvasPointerRequest request)
    {
        this.PointerWorld = request.WorldPoint;
        // wallSnap is computed only for the wall tool. For any other tool that reaches the final
        // branch, it is null and FindSnap is called there instead.
        var wallSnap = this.ActiveTool == CanvasToolMode.Wall
            ? this.FindWallEndpointSnap(request.WorldPoint) ?? this.snapService.FindSnap(this.Scene, request.WorldPoint, this.Viewport.Zoom, this.SnapSettings)
            : null;
        this.ActiveSnap = this.ActiveTool == CanvasToolMode.ElectricalWire
            ? this.ResolveWireSnap(request.WorldPoint)
            : IsPlumbingPipeTool(this.ActiveTool)
                ? this.ResolvePlumbingSnap(request.WorldPoint)
                : IsHvacDuctTool(this.ActiveTool)
                    ? this.ResolveHvacSnap(request.WorldPoint)
                    : wallSnap ?? this.snapService.FindSnap(this.Scene, request.WorldPoint, this.Viewport.Zoom, this.SnapSettings);
        // Preview notifications are raised on every move, whatever the tool, so bound previews
        // re-read the new pointer and snap.
        this.OnPropertyChanged(nameof(WallPreviewEnd));
        this.OnPropertyChanged(nameof(WallPreviewLengthText));
        this.OnPropertyChanged(nameof(WirePreviewEnd));
        this.OnPropertyChanged(nameof(PipePreviewEnd));
        this.OnPropertyChanged(nameof(DuctPreviewEnd));
    }

    private void SelectPoint(CanvasPointSelectionRequest request)
    {
        // While picking roof supports, a click toggles one wall in the selection instead of
        // replacing it. The hit-test filter accepts only ids present in the document that are
        // selectable walls.
        if (this.ActiveTool == CanvasToolMode.PickRoofSupports)
        {
            var supportWall = this.selectionService.HitTest(
                this.Scene,
                request.WorldPoint,
                request.WorldTolerance,
                id =>
                {
                    if (!this.document.Contains(id))
                    {
                        return false;
                    }

                    return this.document.Get(id) is Wall wall
                        && this.IsElementSelectable(wall);
                });
            // A click that hits no wall leaves the selection unchanged.
            if (supportWall.HasValue)
            {
                var updated = this.SelectedElementIds.ToHashSet();
                // Remove returns false when the wall was not selected, and the wall is then added.
                // One click therefore flips the wall's membership.
                if (!updated.Remove(supportWall.Value))
                {
                    updated.Add(supportWall.Value);
                }

                this.SelectedElementIds = updated;
                this.ToolPrompt = $"Selected {updated.Count} supporting wall(s). Click more walls, then press Enter.";
            }
            return;
        }

        // Replace clicks try breaker-panel nodes first; a node hit ends the click there.
        if (request.Mode == SelectionMode.Replace
            && this.TrySelectBreakerPanelNode(request.WorldPoint, request.WorldTolerance))
        {
            return;
        }

        // A replace click that misses every node clears any previously selected breaker port.
        if (request.Mode == SelectionMode.Replace)
        {
            this.selectedBreakerPanelPort = null;
        }

        var hit = this.selectionService.HitTest(this.Scene, request.WorldPoint, request.WorldTolerance);
        // A hit on an id that may not be selected is treated as a click on empty space.
        if (hit.HasValue && !this.IsSelectableId(hit.Value))
        {
            hit = null;
        }
        this.SelectedElementIds = this.selectionService.Apply(
            this.SelectedElementIds,
            hit is null ? [] : [hit.Value],
            request.Mode);
        this.NotifySelectionCommands();
        // After a replace click on a room label, the label also opens for editing.
        if (hit.HasValue && request.Mode == SelectionMode.Replace && this.roomLabels.ContainsKey(hit.Value))
        {
            this.EditRoomLabel(hit.Value);
        }
    }

    /// <summary>
    /// Collects every node of every breaker panel among the active editable elements. Only nodes
    /// within tolerance of the point are kept, and the nearest one wins. When distances tie,
    /// OrderBy keeps enumeration order, so the first node found wins.
    /// </summary>
    private bool TrySelectBreakerPanelNode(Point2D point, double tolerance)
    {
        var candidate = this.ActiveEditableElements()
            .OfType<BreakerPanel>()
            .SelectMany(panel => BreakerPanelConnectionLayout.GetNodes(panel)
                .Select(node => (Panel: panel, Node: node, Distance: node.Location.DistanceTo(point))))
            .Where(item => item.Distance <= tolerance)
            .OrderBy(item => item.Distance)
            .FirstOrDefault();
        // When nothing is within tolerance, FirstOrDefault returns the default tuple, whose Panel
        // is null.
        if (candidate.Panel is null)
        {
            return false;
        }

        this.selectedBreakerPanelPort = candidate.Node.Port;
        this.SelectedElementIds = new HashSet<Guid> { candidate.Panel.Id };
        this.NotifySelectionCommands();
        // The node index is padded to two digits, so index 3 shows as "03".
        this.ToolPrompt = $"Selected breaker node {candidate.Node.Index:00}. Connected wire path is highlighted.";
        return true;
    }

    /// <summary>
    /// Rectangle hits are first limited to selectable ids. In roof-support mode they are further
    /// limited to walls present in the document.
    /// </summary>
    private void SelectRectangle(CanvasRectangleSelectionRequest request)
    {
        var hits = this.selectionService.SelectRectangle(this.Scene, request.Bounds, request.IsCrossing)
            .Where(this.IsSelectableId)
            .ToHashSet();
        if (this.ActiveTool == CanvasToolMode.PickRoofSupports)
        {
            hits = hits
                .Where(id => this.document.Contains(id) && this.document.Get(id) is Wall)
                .ToHashSet();
        }
        this.SelectedElementIds = this.selectionService.Apply(this.SelectedElementIds, hits, request.Mode);
        this.NotifySelectionCommands();
    }

    /// <summary>
    /// The licence check runs before any tool acts. When it fails, the tool falls back to Select
    /// and the click does nothing else.
    /// </summary>
    private void UseActiveToolAt(CanvasToolPointRequest request)
    {
        if (TryGetLicensedFeature(this.ActiveTool, out var feature, out var featureName)
            && !this.EnsureLicensedFeature(feature, featureName))
        {
            this.ActiveTool = CanvasToolMode.Select;
            this.ToolPrompt = $"{featureName} requires a different TordaVel license.";
            return;
        }

        if (this.ActiveTool == CanvasToolMode.Door)
        {
            this.PlaceOpening(request.WorldPoint, OpeningToolKind.Door);
            return;
        }

        if (this.ActiveTool == CanvasToolMode.Window)
        {
            this.PlaceOpening(request.WorldPoint, OpeningToolKind.Window);
            return;
        }

        if (this.ActiveTool == CanvasToolMode.Archway)
        {
            this.PlaceOpening(request.WorldPoint, OpeningToolKind.Archway);
            return;
        }

        if (this.ActiveTool is CanvasToolMode.ElectricalOutlet
            or CanvasToolMode.ElectricalSwitch
            or CanvasToolMode.ElectricalPanel)
        {
            this.PlaceWallElectricalDevice(request.WorldPoint, this.ActiveTool);
            return;
        }

        if (this.ActiveTool is CanvasToolMode.ElectricalLight or CanvasToolMode.ElectricalFan)
        {
            this.PlaceCeilingElectricalDevice(request.WorldPoint, this.ActiveTool);
            return;
        }

        // The wire tool returns here before reaching the wall branch, so this path creates nothing
        // for it.
        if (this.ActiveTool == CanvasToolMode.ElectricalWire)
        {
            return;
        }

        if (this.ActiveTool == CanvasToolMode.PlumbingFixture)
        {
            this.PlacePlumbingFixture(request.WorldPoint);
            return;
        }

        if (IsHvacDevicePlacementTool(this.ActiveTool))
        {
            this.PlaceHvacDevice(request.WorldPoint, this.ActiveTool);
            return;
        }

        if (this.ActiveTool == CanvasToolMode.Symbol)
        {
            this.PlaceSymbol(request.WorldPoint);
            return;
        }

        if (this.ActiveTool == CanvasToolMode.Cabinet)
        {
            this.PlaceCabinet(request.WorldPoint);
            return;
        }

        // Polygon tools add the click as the next footprint point instead of placing an element.
        if (IsPolygonCreationTool(this.ActiveTool))
        {
            this.AcceptFootprintPoint(request.WorldPoint);
            return;
        }

        if (this.ActiveTool != CanvasToolMode.Wall)
        {
            return;
        }

        // The first click stores a start point and the second completes the wall. Separate clicks
        // therefore work the same way as a press and release.
        if (!this.pendingWallStart.HasValue)
        {
            this.BeginWallDrag(request.WorldPoint);
            return;
        }

        this.CompleteWallDrag(request.WorldPoint);
    }

    /// <summary>
    /// Shows a warning only for messages classed as issues and suppresses consecutive repeats. A
    /// blank or non-issue message resets the memory, so the same warning shown after one appears
    /// again.
    /// </summary>
    private void NotifyToolIssueIfNeeded(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            this.lastToolWarning = null;
            return;
        }

        if (!IsToolIssueMessage(message))
        {
            this.lastToolWarning = null;
            return;
        }

        if (string.Equals(this.lastToolWarning, message, StringComparison.Ordinal))
        {
            return;
        }

        this.lastToolWarning = message;
        this.toolNotificationService.ShowToolWarning(message);
    }

    /// <summary>
    /// Matches are made on lowercase substrings. The leading space in " rejected", " failed" and "
    /// invalid" needs a preceding character, so "Wall rejected" matches. For example, "Wall end
    /// point must be different from the start point." matches through " must ".
    /// </summary>
    private static bool IsToolIssueMessage(string message)
    {
        var lower = message.ToLowerInvariant();
        return lower.Contains(" rejected", StringComparison.Ordinal)
            || lower.Contains(" failed", StringComparison.Ordinal)
            || lower.Contains(" invalid", StringComparison.Ordinal)
            || lower.Contains("requires clicking", StringComparison.Ordinal)
            || lower.Contains("requires an active", StringComparison.Ordinal)
            || lower.Contains("requires a valid", StringComparison.Ordinal)
            || lower.Contains(" must ", StringComparison.Ordinal);
    }

    /// <summary>
    /// The start point comes from a wall-endpoint snap, then a general snap, then the raw pointer
    /// position.
    /// </summary>
    public void BeginWallDrag(Point2D worldPoint)
    {
        if (this.ActiveTool != CanvasToolMode.Wall)
        {
            return;
        }

        var endpointSnap = this.FindWallEndpointSnap(worldPoint);
        this.pendingWallStart = endpointSnap?.Point ?? this.snapService.FindSnap(this.Scene, worldPoint, this.Viewport.Zoom, this.SnapSettings)?.Point ?? worldPoint;
        this.PointerWorld = worldPoint;
        this.OnPropertyChanged(nameof(WallPreviewStart));
        this.OnPropertyChanged(nameof(WallPreviewEnd));
        this.OnPropertyChanged(nameof(WallPreviewLengthText));
        this.ToolPrompt = "Drag to the wall endpoint and release near a snap point.";
    }

    /// <summary>
    /// The end is resolved before the zero-length check, so a snap that pulls the end onto the
    /// start is rejected too. Every failure cancels the drag, and the next click starts a new wall.
    /// </summary>
    public void CompleteWallDrag(Point2D worldPoint)
    {
        if (this.ActiveTool != CanvasToolMode.Wall || !this.pendingWallStart.HasValue)
        {
            return;
        }

        this.PointerWorld = worldPoint;
        var end = this.ResolveWallDrawEnd(worldPoint);
        if (this.pendingWallStart.Value.DistanceTo(end) <= 1e-9)
        {
            this.ToolPrompt = "Wall end point must be different from the start point.";
            this.CancelWallDrag();
            return;
        }

        var unitFormat = this.UnitDisplaySystem == UnitDisplaySystem.Metric
            ? DimensionUnitSystem.Metric
            : DimensionUnitSystem.Architectural;
        // Thickness is parsed only at completion, so an edit made during the drag still applies.
        if (!MeasurementInputParser.TryParse(this.WallThicknessInput, unitFormat, out var thickness))
        {
            this.ToolPrompt = $"Invalid wall thickness. {this.WallInputHint}";
            this.CancelWallDrag();
            return;
        }

        var wall = DefaultToolFactory.CreateWall(this.pendingWallStart.Value, end, "user", thickness);
        // The level id is captured before the command runs. The add, level assignment and endpoint
        // joining are grouped in one DelegateModelCommand.
        var levelId = this.ActiveLevel?.Id;
        this.commandHistory.Execute(new DelegateModelCommand(
            this.document,
            $"Draw {wall.Name}",
            model =>
            {
                model.Add(wall);
                AssignElementLevelIfKnown(model, wall, levelId, "user");
                ConnectCoincidentWallEndpoints(model, wall, "user");
            }));
        this.pendingWallStart = null;
        this.OnPropertyChanged(nameof(WallPreviewStart));
        this.OnPropertyChanged(nameof(WallPreviewEnd));
        this.OnPropertyChanged(nameof(WallPreviewLengthText));
        this.RefreshScene();
        // The new wall becomes the sole selection. The pending start was cleared above, so the
        // next press begins a separate wall.
        this.SelectedElementIds = new HashSet<Guid> { wall.Id };
        this.NotifySelectionCommands();
        this.ToolPrompt = $"Created wall {this.CoordinateFormat.Format(wall.Length)}, thickness {this.CoordinateFormat.Format(wall.Thickness)}. Drag to draw another wall.";
    }

    public void CancelWallDrag()
    {
        this.pendingWallStart = null;
        this.OnPropertyChanged(nameof(WallPreviewStart));
        this.OnPropertyChanged(nameof(WallPreviewEnd));
        this.OnPropertyChanged(nameof(WallPreviewLengthText));
    }

    /// <summary>
    /// The end point comes from a wall-endpoint snap, then a general snap, then SnapPoint. A typed
    /// length overrides that point only when the override is armed, the input is not blank, a start
    /// exists, and the snap is a grid snap or no snap at all. A snap to real geometry always keeps
    /// its exact point.
    /// </summary>
    private Point2D ResolveWallDrawEnd(Point2D worldPoint)
    {
        var endpointSnap = this.FindWallEndpointSnap(worldPoint)
            ?? this.snapService.FindSnap(this.Scene, worldPoint, this.Viewport.Zoom, this.SnapSettings);
        var snappedPoint = endpointSnap?.Point ?? this.SnapPoint(worldPoint);
        var snappedToGeometry = endpointSnap is not null && endpointSnap.Kind != ObjectSnapKind.Grid;
        if (!this.wallLengthOverrideArmed || string.IsNullOrWhiteSpace(this.WallLengthInput) || snappedToGeometry || !this.pendingWallStart.HasValue)
        {
            return snappedPoint;
        }

        var unitFormat = this.UnitDisplaySystem == UnitDisplaySystem.Metric
            ? DimensionUnitSystem.Metric
            : DimensionUnitSystem.Architectural;
        // An unparsable length, or one at or below 1e-9, falls back to the snapped point.
        if (!MeasurementInputParser.TryParse(this.WallLengthInput, unitFormat, out var requiredLength)
            || requiredLength <= 1e-9)
        {
            return snappedPoint;
        }

        var direction = snappedPoint - this.pendingWallStart.Value;
        // A zero-length direction cannot be normalized, so the snapped point is used.
        if (direction.Length <= 1e-9)
        {
            return snappedPoint;
        }

        // The snapped point supplies only the direction. For example, with start (0,0), snapped
        // point (3,4) and length 10, the direction (3,4) normalizes to (0.6,0.8), giving an end of
        // (6,8).
        return this.pendingWallStart.Value + (direction.Normalize() * requiredLength);
    }

    /// <summary>
    /// For each end of the new wall, scans every other wall not already listed in the new wall's
    /// connections. A peer endpoint within 1e-9 of that end is joined to it. For example, a new
    /// wall from (0,0) to (5,0) is joined through its End port to any wall with an endpoint at
    /// (5,0).
    /// </summary>
    private static void ConnectCoincidentWallEndpoints(BuildingModelDocument model, Wall wall, string modifiedBy)
    {
        foreach (var endpoint in new[] { WallEnd.Start, WallEnd.End })
        {
            var point = WallPorts.Point(wall, endpoint);
            var port = WallPorts.Name(endpoint);
            foreach (var peer in model.Elements.OfType<Wall>()
                .Where(candidate => candidate.Id != wall.Id
                    && wall.ConnectedElements.All(connection => connection.TargetElementId != candidate.Id)))
            {
                foreach (var peerEndpoint in new[] { WallEnd.Start, WallEnd.End })
                {
                    var peerPoint = WallPorts.Point(peer, peerEndpoint);
                    if (peerPoint.DistanceTo(point) > 1e-9)
                    {
                        continue;
                    }

                    model.Connect(
                        wall.Id,
                        port,
                        peer.Id,
                        WallPorts.Name(peerEndpoint),
                        ConnectionKind.Joined,
                        modifiedBy);
                    // Stops after the first matching peer endpoint, so each end of the new wall
                    // joins a given peer at most once.
                    break;
                }
            }
        }
    }

}
