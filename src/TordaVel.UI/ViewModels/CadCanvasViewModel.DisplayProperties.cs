/*
 * Backs a CAD canvas with bindable state: layer toggles, drawing-input text, live preview
 * endpoints, tool and unit modes, command slots, and breaker-panel circuit highlighting. Each
 * toggle setter stops early when SetProperty reports no change, so layer updates and ToolPrompt
 * messages run only on a real flip. Preview properties store nothing of their own; they are
 * recomputed on every read from the pending start fields and PointerWorld. Circuit highlighting is
 * cached by the single selected id and the selected panel port, and is rebuilt by a breadth-first
 * walk only when that pair changes. SynchronizeSelectedBreakerPanelPort drops the port once the
 * selection is no longer one panel that offers it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Drawing;
using TordaVel.Estimating;
using TordaVel.Geometry;
using TordaVel.Materials;
using TordaVel.Reporting;
using TordaVel.UI.Services;

namespace TordaVel.UI.ViewModels;

public sealed partial class CadCanvasViewModel : ObservableObject
{
    /// <summary>
    /// Assigning the value it already holds does nothing, so the layers are not reapplied and the
    /// prompt is not overwritten. A real change switches the floor and floor-joist layers together.
    /// </summary>
    public bool ShowFloors
    {
        get => showFloors;
        set
        {
            if (!SetProperty(ref showFloors, value))
                return;
            SetLayerVisibility(value, ["Floors", "Floor Joists"]);
            ToolPrompt = value ? "Floors shown." : "Floors hidden.";
        }
    }

    public bool ShowRoofs
    {
        get => showRoofs;
        set
        {
            if (!SetProperty(ref showRoofs, value))
                return;
            // One roof toggle also controls the ceiling-joist and rafter layers, so they cannot be
            // shown apart from roofs through this property.
            SetLayerVisibility(value, ["Roofs", "Ceiling Joists", "Roof Rafters"]);
            ToolPrompt = value ? "Roofs shown." : "Roofs hidden.";
        }
    }

    public bool ShowFoundations
    {
        get => showFoundations;
        set
        {
            if (!SetProperty(ref showFoundations, value))
                return;
            SetLayerVisibility(value, ["Foundations", "Pier Locations"]);
            ToolPrompt = value ? "Foundations shown." : "Foundations hidden.";
        }
    }

    public bool ShowVerticalConnectors
    {
        get => showVerticalConnectors;
        set
        {
            if (!SetProperty(ref showVerticalConnectors, value))
                return;
            SetLayerVisibility(value, ["Vertical Connectors"]);
            ToolPrompt = value ? "Vertical connectors shown." : "Vertical connectors hidden.";
        }
    }

    public bool ShowSymbols
    {
        get => showSymbols;
        set
        {
            if (!SetProperty(ref showSymbols, value))
                return;
            SetLayerVisibility(value, ["Symbols"]);
            ToolPrompt = value ? "Imported 2D symbols shown." : "Imported 2D symbols hidden.";
        }
    }

    public bool ShowCabinets
    {
        get => showCabinets;
        set
        {
            if (!SetProperty(ref showCabinets, value))
                return;
            SetLayerVisibility(value, ["Cabinets"]);
            ToolPrompt = value ? "Cabinets shown." : "Cabinets hidden.";
        }
    }

    /// <summary>
    /// A new array is built on each read, leaving out the level whose Id matches the active one, so
    /// a connector cannot target the level it starts on.
    /// </summary>
    public IReadOnlyList<BuildingLevel> VerticalConnectorTargetLevels =>
        Levels.Where(level => level.Id != ActiveLevel?.Id).ToArray();

    public VerticalConnectorKind VerticalConnectorKind
    {
        get => verticalConnectorKind;
        set => SetProperty(ref verticalConnectorKind, value);
    }

    public BuildingLevel? VerticalConnectorTargetLevel
    {
        get => verticalConnectorTargetLevel;
        set => SetProperty(ref verticalConnectorTargetLevel, value);
    }

    public bool ShowElectrical
    {
        get => showElectrical;
        set
        {
            if (!SetProperty(ref showElectrical, value))
                return;

            // Both the main electrical layer and the electrical annotation layer receive the same
            // value here, whatever ShowElectricalAnnotations currently holds.
            SetLayerVisibility(value, ["Electrical", "Electrical Annotations"]);
            ToolPrompt = value ? "Electrical overlay shown." : "Electrical overlay hidden.";
        }
    }

    public bool ShowElectricalAnnotations
    {
        get => showElectricalAnnotations;
        set
        {
            if (!SetProperty(ref showElectricalAnnotations, value))
                return;

            // The annotation layer is shown only when electrical is also on. For example, with
            // ShowElectrical false, setting this to true stores true but keeps the layer hidden,
            // and the prompt still reads "shown".
            SetOverlayLayerVisibility("Electrical Annotations", value && ShowElectrical);
            ToolPrompt = value ? "Electrical annotations shown." : "Electrical annotations hidden.";
        }
    }

    public bool ShowPlumbingColdWater
    {
        get => showPlumbingColdWater;
        // Every plumbing toggle passes its backing field by ref to SetPlumbingLayerVisibility,
        // along with a layer name and a display label, so change detection and side effects stay
        // in that helper.
        set => SetPlumbingLayerVisibility(ref showPlumbingColdWater, value, "Plumbing - Cold Water", "Cold-water piping");
    }

    public bool ShowPlumbingHotWater
    {
        get => showPlumbingHotWater;
        set => SetPlumbingLayerVisibility(ref showPlumbingHotWater, value, "Plumbing - Hot Water", "Hot-water piping");
    }

    public bool ShowPlumbingDrainWaste
    {
        get => showPlumbingDrainWaste;
        set => SetPlumbingLayerVisibility(ref showPlumbingDrainWaste, value, "Plumbing - Drain Waste", "Drain/waste piping");
    }

    public bool ShowPlumbingVent
    {
        get => showPlumbingVent;
        set => SetPlumbingLayerVisibility(ref showPlumbingVent, value, "Plumbing - Vent", "Vent piping");
    }

    public bool ShowPlumbingFixtures
    {
        get => showPlumbingFixtures;
        set => SetPlumbingLayerVisibility(ref showPlumbingFixtures, value, "Plumbing Fixtures", "Plumbing fixtures");
    }

    public bool ShowPlumbingAnnotations
    {
        get => showPlumbingAnnotations;
        set
        {
            if (!SetProperty(ref showPlumbingAnnotations, value))
                return;

            // Unlike electrical annotations, this layer does not depend on any plumbing toggle; it
            // follows this flag alone.
            SetOverlayLayerVisibility("Plumbing Annotations", value);
            ToolPrompt = value ? "Plumbing annotations shown." : "Plumbing annotations hidden.";
        }
    }

    public bool ShowHvacSupplyDucts
    {
        get => showHvacSupplyDucts;
        // The HVAC toggles use the same pattern through SetHvacLayerVisibility: backing field by
        // ref, layer name, and prompt label.
        set => SetHvacLayerVisibility(ref showHvacSupplyDucts, value, "HVAC - Supply Ducts", "HVAC supply ducts");
    }

    public bool ShowHvacReturnDucts
    {
        get => showHvacReturnDucts;
        set => SetHvacLayerVisibility(ref showHvacReturnDucts, value, "HVAC - Return Ducts", "HVAC return ducts");
    }

    public bool ShowHvacExhaustDucts
    {
        get => showHvacExhaustDucts;
        set => SetHvacLayerVisibility(ref showHvacExhaustDucts, value, "HVAC - Exhaust Ducts", "HVAC exhaust ducts");
    }

    public bool ShowHvacFreshAirDucts
    {
        get => showHvacFreshAirDucts;
        set => SetHvacLayerVisibility(ref showHvacFreshAirDucts, value, "HVAC - Fresh Air Ducts", "HVAC fresh-air ducts");
    }

    public bool ShowHvacRegisters
    {
        get => showHvacRegisters;
        set => SetHvacLayerVisibility(ref showHvacRegisters, value, "HVAC Registers", "HVAC registers");
    }

    public bool ShowHvacEquipment
    {
        get => showHvacEquipment;
        set => SetHvacLayerVisibility(ref showHvacEquipment, value, "HVAC Equipment", "HVAC equipment");
    }

    public bool ShowHvacControls
    {
        get => showHvacControls;
        set => SetHvacLayerVisibility(ref showHvacControls, value, "HVAC Controls", "HVAC controls");
    }

    public bool ShowHvacZones
    {
        get => showHvacZones;
        set => SetHvacLayerVisibility(ref showHvacZones, value, "HVAC Zones", "HVAC zones");
    }

    public bool GridSnapEnabled
    {
        get => gridSnapEnabled;
        set
        {
            if (!SetProperty(ref gridSnapEnabled, value))
                return;

            // A copy of SnapSettings is made with only GridEnabled changed. The notification is
            // then raised explicitly, and ActiveSnap is cleared so no snap found under the
            // previous grid setting stays active.
            SnapSettings = SnapSettings with { GridEnabled = value };
            OnPropertyChanged(nameof(SnapSettings));
            ActiveSnap = null;
        }
    }

    public bool RectangleFootprintMode
    {
        get => rectangleFootprintMode;
        set
        {
            if (!SetProperty(ref rectangleFootprintMode, value))
                return;

            // Switching modes throws away any partly entered footprint, because corners from one
            // mode cannot be reused as vertices in the other.
            ResetPendingFootprint();
            ToolPrompt = value
                ? "Rectangle footprint mode: click two opposite corners."
                : "Freeform footprint mode: click vertices, then click the first point or press Enter.";
        }
    }

    public bool IncludeWallDimensions
    {
        get => includeWallDimensions;
        set => SetProperty(ref includeWallDimensions, value);
    }

    public bool IncludeRoomDimensions
    {
        get => includeRoomDimensions;
        set => SetProperty(ref includeRoomDimensions, value);
    }

    public bool IncludeOverallDimensions
    {
        get => includeOverallDimensions;
        set => SetProperty(ref includeOverallDimensions, value);
    }

    /// <summary>
    /// An active freeform session wins and yields its vertices. Otherwise the result is the single
    /// rectangle corner if one has been clicked, else an empty list.
    /// </summary>
    public IReadOnlyList<Point2D> PendingFootprintPoints =>
        polygonCreationSession?.Vertices ?? (pendingRectangleCorner.HasValue ? [pendingRectangleCorner.Value] : []);

    public object? SelectedElementProperties
    {
        get => selectedElementProperties;
        private set => SetProperty(ref selectedElementProperties, value);
    }

    public object? SelectedElectricalProperties
    {
        get => selectedElectricalProperties;
        private set => SetProperty(ref selectedElectricalProperties, value);
    }

    public object? SelectedPlumbingProperties
    {
        get => selectedPlumbingProperties;
        private set => SetProperty(ref selectedPlumbingProperties, value);
    }

    public object? SelectedHvacProperties
    {
        get => selectedHvacProperties;
        private set => SetProperty(ref selectedHvacProperties, value);
    }

    public string WallLengthInput
    {
        get => wallLengthInput;
        set
        {
            // The override is armed only when the text actually changes, so writing the same
            // string does not arm it.
            if (SetProperty(ref wallLengthInput, value))
                wallLengthOverrideArmed = true;
        }
    }

    public Point2D? WallPreviewStart => pendingWallStart;

    /// <summary>
    /// With no pending start this is null. Otherwise the end is resolved from the current pointer
    /// on each read through ResolveWallDrawEnd.
    /// </summary>
    public Point2D? WallPreviewEnd =>
        pendingWallStart is { } start
            ? ResolveWallDrawEnd(PointerWorld)
            : null;

    /// <summary>
    /// Gives an empty string unless both preview ends exist; otherwise the start-to-end distance is
    /// formatted in the current display units.
    /// </summary>
    public string WallPreviewLengthText =>
        WallPreviewStart is { } start && WallPreviewEnd is { } end
            ? CoordinateFormat.Format(start.DistanceTo(end))
            : string.Empty;

    public double WallPreviewThicknessMeters
    {
        get
        {
            // Any display system other than Metric is parsed as architectural input.
            var unitSystem = UnitDisplaySystem == UnitDisplaySystem.Metric
                ? DimensionUnitSystem.Metric
                : DimensionUnitSystem.Architectural;
            // Input that fails to parse, or that parses to 1e-9 or less, falls back to 0.1016 m.
            // For example, "abc" or "0" both give 0.1016.
            return MeasurementInputParser.TryParse(WallThicknessInput, unitSystem, out var thickness) && thickness > 1e-9
                ? thickness
                : 0.1016;
        }
    }

    public Point2D? WirePreviewStart => pendingWireStartPoint;
    public IReadOnlyList<Point2D> PendingWirePoints => pendingWirePoints;
    /// <summary>
    /// The wire end snaps to a resolved electrical connection point if there is one; otherwise it
    /// uses the raw pointer, unlike pipes and ducts, which fall back to SnapPoint.
    /// </summary>
    public Point2D? WirePreviewEnd => pendingWireStartPoint is { } start
        ? ResolveElectricalConnection(PointerWorld)?.Point ?? PointerWorld
        : null;
    public Point2D? PipePreviewStart => pendingPipeStartPoint;
    /// <summary>
    /// A plumbing connection point takes priority; otherwise the pointer is grid or object snapped
    /// through SnapPoint.
    /// </summary>
    public Point2D? PipePreviewEnd => pendingPipeStartPoint is { } start
        ? ResolvePlumbingConnection(PointerWorld)?.ConnectionPoint ?? SnapPoint(PointerWorld)
        : null;
    public Point2D? DuctPreviewStart => pendingDuctStartPoint;
    public Point2D? DuctPreviewEnd => pendingDuctStartPoint is { } start
        ? ResolveHvacConnection(PointerWorld)?.ConnectionPoint ?? SnapPoint(PointerWorld)
        : null;

    public string WallThicknessInput
    {
        get => wallThicknessInput;
        set => SetProperty(ref wallThicknessInput, value);
    }

    /// <summary>
    /// Follows UnitDisplaySystem, whose setter raises the change notification for this hint.
    /// </summary>
    public string WallInputHint => UnitDisplaySystem == UnitDisplaySystem.Metric
        ? "Examples: 3.75 m, 100 mm"
        : "Examples: 12'-3 1/2\", 4 1/2\"";

    /// <summary>
    /// Only selectable selected elements count. Each element's geometry bounds are copied into a
    /// BoundingBox, and all of them are folded together with Union. Null is returned when nothing
    /// qualifies, because Aggregate would throw on an empty array.
    /// </summary>
    public BoundingBox? SelectedElementBounds()
    {
        var boxes = SelectedElements()
            .Where(IsElementSelectable)
            .Select(element => element.Geometry.Bounds)
            .Select(bounds => new BoundingBox(
                new Point2D(bounds.Minimum.X, bounds.Minimum.Y),
                new Point2D(bounds.Maximum.X, bounds.Maximum.Y)))
            .ToArray();

        return boxes.Length == 0 ? null : boxes.Aggregate((left, right) => left.Union(right));
    }

    public string OpeningWidthInput
    {
        get => openingWidthInput;
        set => SetProperty(ref openingWidthInput, value);
    }

    public string OpeningHeightInput
    {
        get => openingHeightInput;
        set => SetProperty(ref openingHeightInput, value);
    }

    public string WindowSillHeightInput
    {
        get => windowSillHeightInput;
        set => SetProperty(ref windowSillHeightInput, value);
    }

    public DoorSwingDirection DoorPlacementSwingDirection
    {
        get => doorPlacementSwingDirection;
        set
        {
            // A value outside the enum's defined members, such as a cast integer, is ignored, and
            // the previous direction is kept.
            if (Enum.IsDefined(value))
                SetProperty(ref doorPlacementSwingDirection, value);
        }
    }

    public ArchwayKind ArchwayPlacementKind
    {
        get => archwayPlacementKind;
        set
        {
            // Same guard as the door swing: values that are not defined are dropped silently.
            if (Enum.IsDefined(value))
                SetProperty(ref archwayPlacementKind, value);
        }
    }

    public CanvasToolMode ActiveTool
    {
        get => activeTool;
        private set
        {
            // The Is*ToolActive properties are derived from this value, so their notifications are
            // raised here; bindings to them would not update otherwise.
            if (!SetProperty(ref activeTool, value))
                return;

            OnPropertyChanged(nameof(IsSelectToolActive));
            OnPropertyChanged(nameof(IsMoveToolActive));
            OnPropertyChanged(nameof(IsPanToolActive));
        }
    }

    public bool IsSelectToolActive => ActiveTool == CanvasToolMode.Select;
    public bool IsMoveToolActive => ActiveTool == CanvasToolMode.Move;
    public bool IsPanToolActive => ActiveTool == CanvasToolMode.Pan;
    public UnitDisplaySystem UnitDisplaySystem
    {
        get => unitDisplaySystem;
        private set
        {
            // CoordinateText and WallInputHint both depend on the unit system, so they are
            // notified after a real change.
            if (!SetProperty(ref unitDisplaySystem, value))
                return;

            OnPropertyChanged(nameof(CoordinateText));
            OnPropertyChanged(nameof(WallInputHint));
        }
    }
    /// <summary>
    /// The command properties are get-only, so they can only be assigned during construction.
    /// </summary>
    public ICommand PanCommand { get; }
    public ICommand ZoomCommand { get; }
    public ICommand PointerMovedCommand { get; }
    public ICommand SelectPointCommand { get; }
    public ICommand SelectRectangleCommand { get; }
    public ICommand ToolPointCommand { get; }
    public ICommand MoveSelectionCommand { get; }
    public ICommand StretchWallCommand { get; }
    public ICommand EditPolygonHandleCommand { get; }
    public ICommand SetToolCommand { get; }
    public ICommand ToggleGridCommand { get; }
    public ICommand ZoomInCommand { get; }
    public ICommand ZoomOutCommand { get; }
    public ICommand ResetViewCommand { get; }
    public ICommand PreviousLevelCommand { get; }
    public ICommand NextLevelCommand { get; }
    public ICommand FitActiveLevelCommand { get; }
    public ICommand DuplicateActiveLevelCommand { get; }
    public ICommand AttachSelectedToRiserCommand { get; }
    public ICommand DetachSelectedFromRiserCommand { get; }
    public ICommand AttachSelectedStructuralSupportCommand { get; }
    public ICommand ClearSelectionCommand { get; }
    public ICommand DeleteSelectionCommand { get; }
    public ICommand CopySelectionCommand { get; }
    public ICommand PasteSelectionCommand { get; }
    public ICommand RefreshSymbolsCommand { get; }
    public ICommand RotateSelectedSymbolClockwiseCommand { get; }
    public ICommand RotateSelectedLeftCommand { get; }
    public ICommand RotateSelectedRightCommand { get; }
    public ICommand FlipSelectedSymbolHorizontalCommand { get; }
    public ICommand FlipSelectedSymbolVerticalCommand { get; }
    public ICommand ResetSelectedSymbolTransformCommand { get; }
    public ICommand NameRoomCommand { get; }
    public ICommand DetectRoomsCommand { get; }
    public ICommand GenerateDimensionsCommand { get; }
    public ICommand ClearDimensionsCommand { get; }
    public ICommand ApplyWallSizeCommand { get; }
    public ICommand ApplyOpeningSizeCommand { get; }
    public ICommand SetTwoFootDoorCommand { get; }
    public ICommand SetThreeFootDoorCommand { get; }
    public ICommand CompleteFootprintCommand { get; }
    public ICommand CancelActiveOperationCommand { get; }
    public ICommand CreateFloorFromWallsCommand { get; }
    public ICommand RemoveGeneratedFloorsCommand { get; }
    public ICommand CreateRoofFromWallsCommand { get; }
    public ICommand RemoveGeneratedRoofsCommand { get; }
    public ICommand CreateFoundationFromWallsCommand { get; }
    public ICommand RemoveGeneratedFoundationsCommand { get; }
    public ICommand RegenerateSelectedFootprintCommand { get; }
    public ICommand DetachSelectedFootprintCommand { get; }
    public ICommand RemoveNearestFootprintVertexCommand { get; }

    /// <summary>
    /// A new format object is created on each read, matching the current unit system.
    /// </summary>
    private DimensionUnitFormat CoordinateFormat =>
        UnitDisplaySystem == UnitDisplaySystem.Metric
            ? new DimensionUnitFormat(DimensionUnitSystem.Metric)
            : new DimensionUnitFormat(DimensionUnitSystem.Architectural);

    /// <summary>
    /// Metric builds its own style with fixed numeric parameters; any other system uses the
    /// library's architectural default.
    /// </summary>
    private DimensionStyle ActiveDimensionStyle =>
        UnitDisplaySystem == UnitDisplaySystem.Metric
            ? new DimensionStyle("Metric", new DimensionUnitFormat(DimensionUnitSystem.Metric), 0.1, 0.075, 0.04, 0.06, 0.45)
            : DimensionStyle.ArchitecturalDefault;

    /// <summary>
    /// A null scene throws before any state changes. The selection is replaced with a new empty set
    /// and the snap cleared, then command availability is refreshed for that empty selection.
    /// </summary>
    public void LoadScene(DrawingScene drawingScene)
    {
        Scene = drawingScene ?? throw new ArgumentNullException(nameof(drawingScene));
        SelectedElementIds = new HashSet<Guid>();
        ActiveSnap = null;
        NotifySelectionCommands();
    }

    /// <summary>
    /// Just forwards to the general circuit-element check; wires have no separate test.
    /// </summary>
    public bool IsHighlightedBreakerPanelWire(Guid elementId)
    {
        return IsHighlightedBreakerPanelCircuitElement(elementId);
    }

    public bool IsHighlightedBreakerPanelCircuitElement(Guid elementId)
    {
        // The cache is brought up to date before lookup, so a selection or port change since the
        // last call is reflected.
        EnsureHighlightedBreakerPanelCircuit();
        return highlightedBreakerPanelCircuitElementIds.Contains(elementId);
    }

    private void EnsureHighlightedBreakerPanelCircuit()
    {
        // With zero or several elements selected, no circuit is highlighted.
        if (SelectedElementIds.Count != 1)
        {
            ClearHighlightedBreakerPanelCircuit();
            return;
        }

        var selectedId = SelectedElementIds.Single();
        // Cache hit when the same element and port are still selected. The port is compared
        // case-insensitively, and two null ports count as equal.
        if (highlightedBreakerPanelCircuitSelectedId == selectedId
            && string.Equals(highlightedBreakerPanelCircuitPort, selectedBreakerPanelPort, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The key is recorded before the type check, so a selection that is not a panel also
        // caches an empty set and is not checked again until the id or port changes.
        highlightedBreakerPanelCircuitSelectedId = selectedId;
        highlightedBreakerPanelCircuitPort = selectedBreakerPanelPort;

        if (!document.Contains(selectedId) || document.Get(selectedId) is not BreakerPanel)
        {
            highlightedBreakerPanelCircuitElementIds = new HashSet<Guid>();
            return;
        }

        highlightedBreakerPanelCircuitElementIds = BuildHighlightedBreakerPanelCircuit(selectedId, selectedBreakerPanelPort);
    }

    /// <summary>
    /// Does a breadth-first walk over electrically connected elements, starting from the panel.
    /// Only the panel's own links are filtered by port; a null port admits all of them. Visited
    /// starts with the panel, so the panel is never part of the result. For example, if port A
    /// feeds wire W1 to outlet O1 and port B feeds W3, port A gives {W1, O1}. If W3 also connects
    /// to O1, W3 is reached as well.
    /// </summary>
    private IReadOnlySet<Guid> BuildHighlightedBreakerPanelCircuit(Guid panelId, string? panelPort)
    {
        var result = new HashSet<Guid>();
        var visited = new HashSet<Guid> { panelId };
        var queue = new Queue<Guid>();

        if (!document.Contains(panelId) || document.Get(panelId) is not BreakerPanel panel)
            return result;

        foreach (var connection in panel.ConnectedElements.Where(connection =>
                     connection.Kind == ConnectionKind.ElectricallyConnected &&
                     (panelPort is null || string.Equals(connection.LocalPort, panelPort, StringComparison.OrdinalIgnoreCase))))
        {
            // Targets that are missing from the document, or are not electrical elements, are
            // neither highlighted nor walked further.
            if (!document.Contains(connection.TargetElementId)
                || document.Get(connection.TargetElementId) is not ElectricalElement)
                continue;
            // Several panel links to the same target add it only once.
            if (visited.Add(connection.TargetElementId))
            {
                result.Add(connection.TargetElementId);
                queue.Enqueue(connection.TargetElementId);
            }
        }

        while (queue.Count > 0)
        {
            var currentId = queue.Dequeue();
            if (!document.Contains(currentId)
                || document.Get(currentId) is not ElectricalElement electricalElement)
                continue;

            foreach (var connection in electricalElement.ConnectedElements.Where(connection =>
                         connection.Kind == ConnectionKind.ElectricallyConnected))
            {
                // Walking back into the panel is skipped, so paths through it to other ports are
                // never followed.
                if (connection.TargetElementId == panelId)
                    continue;
                if (!document.Contains(connection.TargetElementId)
                    || document.Get(connection.TargetElementId) is not ElectricalElement)
                    continue;

                if (!visited.Add(connection.TargetElementId))
                    continue;

                result.Add(connection.TargetElementId);
                queue.Enqueue(connection.TargetElementId);
            }
        }

        return result;
    }

    private void SynchronizeSelectedBreakerPanelPort()
    {
        // With no port selected there is nothing to keep in sync.
        if (selectedBreakerPanelPort is null)
            return;

        // A port only makes sense while exactly one element is selected.
        if (SelectedElementIds.Count != 1)
        {
            selectedBreakerPanelPort = null;
            return;
        }

        var id = SelectedElementIds.Single();
        // The port is kept only if the selected element is a panel and at least one of its layout
        // nodes has that port, compared case-insensitively; the double negation works as an Any
        // test. In every other case the port is cleared.
        if (document.Contains(id) && document.Get(id) is BreakerPanel panel
            && !BreakerPanelConnectionLayout.GetNodes(panel, null)
                .All(node => !string.Equals(node.Port, selectedBreakerPanelPort, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        selectedBreakerPanelPort = null;
    }
}
