/*
 * Holds the canvas view model's display toggles, level filtering, pointer readout and drawing-tool
 * inputs as bindable properties, each backed by a field and set through SetProperty. Most setters
 * return early when SetProperty reports no change, so their side effects run only on a real
 * change. Those side effects are dependent property notifications, scene refreshes, pruning of the
 * selection, layer updates and a new ToolPrompt message. Layer visibility can be saved as name and
 * flag pairs and later restored by name. Plumbing, HVAC and cabinet dimensions are held as raw
 * text, and nothing here parses them.
 */
using TordaVel.Drawing;
using TordaVel.Estimating;
using TordaVel.Geometry;
using TordaVel.Materials;
using TordaVel.Reporting;
using TordaVel.BuildingModel;
using TordaVel.Licensing;
using TordaVel.Persistence;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace TordaVel.UI.ViewModels;

public sealed partial class CadCanvasViewModel : ObservableObject
{
    /// <summary>
    /// Snap candidate currently under the pointer; only this class can set it, and assigning it
    /// raises its own change notification.
    /// </summary>
    public SnapCandidate ActiveSnap
    {
        get => activeSnap;
        private set => SetProperty(ref activeSnap, value);
    }

    /// <summary>
    /// Pointer position in world coordinates. CoordinateText, WallPreviewEnd and
    /// WallPreviewLengthText are computed from it, so they are re-notified together whenever it
    /// changes.
    /// </summary>
    public Point2D PointerWorld
    {
        get => pointerWorld;
        private set
        {
            // When SetProperty sees an equal point it returns false, and the dependent
            // notifications are skipped, so a pointer that is not moving does not cause repeated
            // rebinding.
            if (!SetProperty(ref pointerWorld, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CoordinateText));
            OnPropertyChanged(nameof(WallPreviewEnd));
            OnPropertyChanged(nameof(WallPreviewLengthText));
        }
    }

    /// <summary>
    /// Status-bar text built on each read. With no active level it is just "X … Y …". With a level
    /// it becomes "{Abbreviation}   X …   Y …   Z {elevation}", where Z is the level's
    /// ElevationMeters and not a pointer value.
    /// </summary>
    public string CoordinateText
    {
        get
        {
            var xy = $"X {CoordinateFormat.Format(PointerWorld.X)}   Y {CoordinateFormat.Format(PointerWorld.Y)}";

            // A null ActiveLevel means all levels are shown, so there is no single elevation to
            // report.
            if (ActiveLevel is null)
            {
                return xy;
            }

            var z = CoordinateFormat.Format(ActiveLevel.ElevationMeters);
            return $"{ActiveLevel.Abbreviation}   {xy}   Z {z}";
        }
    }

    /// <summary>
    /// Symbol chosen for placement. It is nullable and has no side effects beyond the change
    /// notification.
    /// </summary>
    public SymbolDefinition? SelectedSymbolDefinition
    {
        get => selectedSymbolDefinition;
        set
        {
            SetProperty(ref selectedSymbolDefinition, value);
        }
    }

    /// <summary>
    /// Returns a fresh array on each read, so callers get a snapshot that later changes to
    /// roomLabels do not alter. The order follows the dictionary's enumeration.
    /// </summary>
    public IReadOnlyList<RoomLabelAnnotation> RoomLabels =>
        roomLabels.Values.ToArray();

    /// <summary>
    /// Produces name and flag pairs for saving the layer state. Doors, Windows and Archways all
    /// report ShowWalls, because they have no flags of their own. ShowGrid and the underlay
    /// settings are not part of this list.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, bool>> CaptureLayerVisibility() =>
        new[]
        {
            new KeyValuePair<string, bool>("Foundations", ShowFoundations),
            new KeyValuePair<string, bool>("Floors", ShowFloors),
            new KeyValuePair<string, bool>("Rooms", ShowDetectedRoomPolygons),
            new KeyValuePair<string, bool>("Room Labels", ShowRoomLabels),
            new KeyValuePair<string, bool>("Walls", ShowWalls),
            new KeyValuePair<string, bool>("Doors", ShowWalls),
            new KeyValuePair<string, bool>("Windows", ShowWalls),
            new KeyValuePair<string, bool>("Archways", ShowWalls),
            new KeyValuePair<string, bool>("Roofs", ShowRoofs),
            new KeyValuePair<string, bool>("Vertical Connectors", ShowVerticalConnectors),
            new KeyValuePair<string, bool>("Symbols", ShowSymbols),
            new KeyValuePair<string, bool>("Cabinets", ShowCabinets),
            new KeyValuePair<string, bool>("Electrical", ShowElectrical),
            new KeyValuePair<string, bool>("Electrical Annotations", ShowElectricalAnnotations),
            new KeyValuePair<string, bool>("Studs", ShowStudOverlay),
            new KeyValuePair<string, bool>("Floor Joists", ShowFloorJoistOverlay),
            new KeyValuePair<string, bool>("Ceiling Joists", ShowCeilingJoistOverlay),
            new KeyValuePair<string, bool>("Roof Rafters", ShowRoofRafterOverlay),
            new KeyValuePair<string, bool>("Pier Locations", ShowPierLocationOverlay),
            new KeyValuePair<string, bool>("Structural Load Paths", ShowStructuralLoadPathOverlay),
            new KeyValuePair<string, bool>("Plumbing - Cold Water", ShowPlumbingColdWater),
            new KeyValuePair<string, bool>("Plumbing - Hot Water", ShowPlumbingHotWater),
            new KeyValuePair<string, bool>("Plumbing - Drain Waste", ShowPlumbingDrainWaste),
            new KeyValuePair<string, bool>("Plumbing - Vent", ShowPlumbingVent),
            new KeyValuePair<string, bool>("Plumbing Fixtures", ShowPlumbingFixtures),
            new KeyValuePair<string, bool>("Plumbing Annotations", ShowPlumbingAnnotations),
            new KeyValuePair<string, bool>("HVAC - Supply Ducts", ShowHvacSupplyDucts),
            new KeyValuePair<string, bool>("HVAC - Return Ducts", ShowHvacReturnDucts),
            new KeyValuePair<string, bool>("HVAC - Exhaust Ducts", ShowHvacExhaustDucts),
            new KeyValuePair<string, bool>("HVAC - Fresh Air Ducts", ShowHvacFreshAirDucts),
            new KeyValuePair<string, bool>("HVAC Registers", ShowHvacRegisters),
            new KeyValuePair<string, bool>("HVAC Equipment", ShowHvacEquipment),
            new KeyValuePair<string, bool>("HVAC Controls", ShowHvacControls),
            new KeyValuePair<string, bool>("HVAC Zones", ShowHvacZones)
        };

    /// <summary>
    /// Applies saved layer flags by name. Keys that are absent leave the current setting unchanged,
    /// and unknown keys are ignored.
    /// </summary>
    public void RestoreLayerVisibility(IEnumerable<KeyValuePair<string, bool>> layerVisibility)
    {
        // A null sequence throws at once. An empty sequence is valid and changes nothing.
        ArgumentNullException.ThrowIfNull(layerVisibility);

        // Keys are grouped without regard to case, and the last entry wins. For example, ("walls",
        // true) followed by ("Walls", false) gives Walls = false, with no duplicate-key exception
        // from ToDictionary.
        var values = layerVisibility
            .GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Last().Value,
                StringComparer.OrdinalIgnoreCase);

        // Each assignment goes through the public setter, so unchanged values are no-ops, and
        // changed ones fire their usual layer updates and ToolPrompt messages.
        if (values.TryGetValue("Foundations", out var showFoundations))
            ShowFoundations = showFoundations;
        if (values.TryGetValue("Floors", out var showFloors))
            ShowFloors = showFloors;
        if (values.TryGetValue("Rooms", out var showRooms))
            ShowDetectedRoomPolygons = showRooms;
        if (values.TryGetValue("Room Labels", out var showRoomLabelsValue))
            ShowRoomLabels = showRoomLabelsValue;
        // Doors, Windows and Archways are not read back; the Walls value alone drives them through
        // the ShowWalls setter.
        if (values.TryGetValue("Walls", out var showWalls))
            ShowWalls = showWalls;
        // Foundations, Floors, Roofs and Walls are restored before the overlays below, so any
        // overlay setter that runs combines its value with the already restored parent flag.
        if (values.TryGetValue("Roofs", out var showRoofs))
            ShowRoofs = showRoofs;
        if (values.TryGetValue("Vertical Connectors", out var showVerticalConnectors))
            ShowVerticalConnectors = showVerticalConnectors;
        if (values.TryGetValue("Symbols", out var showSymbols))
            ShowSymbols = showSymbols;
        if (values.TryGetValue("Cabinets", out var showCabinets))
            ShowCabinets = showCabinets;
        if (values.TryGetValue("Electrical", out var showElectrical))
            ShowElectrical = showElectrical;
        if (values.TryGetValue("Electrical Annotations", out var showElectricalAnnotations))
            ShowElectricalAnnotations = showElectricalAnnotations;
        // The saved "Studs" key maps to the stud overlay toggle, not to a separate layer flag.
        if (values.TryGetValue("Studs", out var showStuds))
            ShowStudOverlay = showStuds;
        if (values.TryGetValue("Floor Joists", out var showFloorJoists))
            ShowFloorJoistOverlay = showFloorJoists;
        if (values.TryGetValue("Ceiling Joists", out var showCeilingJoists))
            ShowCeilingJoistOverlay = showCeilingJoists;
        if (values.TryGetValue("Roof Rafters", out var showRoofRafters))
            ShowRoofRafterOverlay = showRoofRafters;
        if (values.TryGetValue("Pier Locations", out var showPierLocations))
            ShowPierLocationOverlay = showPierLocations;
        // If this restores true while the overlay is off, the licence check in the setter still
        // applies and can leave the overlay off.
        if (values.TryGetValue("Structural Load Paths", out var showStructuralLoadPaths))
            ShowStructuralLoadPathOverlay = showStructuralLoadPaths;
        if (values.TryGetValue("Plumbing - Cold Water", out var showPlumbingColdWater))
            ShowPlumbingColdWater = showPlumbingColdWater;
        if (values.TryGetValue("Plumbing - Hot Water", out var showPlumbingHotWater))
            ShowPlumbingHotWater = showPlumbingHotWater;
        if (values.TryGetValue("Plumbing - Drain Waste", out var showPlumbingDrainWaste))
            ShowPlumbingDrainWaste = showPlumbingDrainWaste;
        if (values.TryGetValue("Plumbing - Vent", out var showPlumbingVent))
            ShowPlumbingVent = showPlumbingVent;
        if (values.TryGetValue("Plumbing Fixtures", out var showPlumbingFixtures))
            ShowPlumbingFixtures = showPlumbingFixtures;
        if (values.TryGetValue("Plumbing Annotations", out var showPlumbingAnnotations))
            ShowPlumbingAnnotations = showPlumbingAnnotations;
        if (values.TryGetValue("HVAC - Supply Ducts", out var showHvacSupplyDucts))
            ShowHvacSupplyDucts = showHvacSupplyDucts;
        if (values.TryGetValue("HVAC - Return Ducts", out var showHvacReturnDucts))
            ShowHvacReturnDucts = showHvacReturnDucts;
        if (values.TryGetValue("HVAC - Exhaust Ducts", out var showHvacExhaustDucts))
            ShowHvacExhaustDucts = showHvacExhaustDucts;
        if (values.TryGetValue("HVAC - Fresh Air Ducts", out var showHvacFreshAirDucts))
            ShowHvacFreshAirDucts = showHvacFreshAirDucts;
        if (values.TryGetValue("HVAC Registers", out var showHvacRegisters))
            ShowHvacRegisters = showHvacRegisters;
        if (values.TryGetValue("HVAC Equipment", out var showHvacEquipment))
            ShowHvacEquipment = showHvacEquipment;
        if (values.TryGetValue("HVAC Controls", out var showHvacControls))
            ShowHvacControls = showHvacControls;
        if (values.TryGetValue("HVAC Zones", out var showHvacZones))
            ShowHvacZones = showHvacZones;
    }

    /// <summary>
    /// Level used to filter the scene. Null means every level is shown, as the prompt text below
    /// states.
    /// </summary>
    public BuildingLevel? ActiveLevel
    {
        get => activeLevel;
        set
        {
            if (!SetProperty(ref activeLevel, value))
            {
                return;
            }

            // The Z part of CoordinateText depends on the level, so the text is re-notified.
            OnPropertyChanged(nameof(CoordinateText));
            RefreshScene();
            // The selection is pruned after the scene is rebuilt for the new level.
            RemoveHiddenElementsFromSelection();
            ((RelayCommand)DuplicateActiveLevelCommand).NotifyCanExecuteChanged();
            SynchronizeVerticalConnectorTarget();
            ToolPrompt = value is null
                ? "Showing all building levels."
                : $"Active level: {value.Name}.";
        }
    }

    /// <summary>
    /// Switches between showing only the active level and showing all levels. The scene is rebuilt,
    /// and the selection is pruned because elements can drop out of view.
    /// </summary>
    public bool ShowActiveLevelOnly
    {
        get => showActiveLevelOnly;
        set
        {
            if (!SetProperty(ref showActiveLevelOnly, value))
            {
                return;
            }

            RefreshScene();
            RemoveHiddenElementsFromSelection();
        }
    }

    /// <summary>
    /// Draws the level above as an underlay. Only the scene is refreshed, and the selection is left
    /// alone.
    /// </summary>
    public bool ShowLevelAboveUnderlay
    {
        get => showLevelAboveUnderlay;
        set
        {
            if (!SetProperty(ref showLevelAboveUnderlay, value))
            {
                return;
            }

            RefreshScene();
        }
    }

    /// <summary>
    /// Same as the level-above toggle, for the level below.
    /// </summary>
    public bool ShowLevelBelowUnderlay
    {
        get => showLevelBelowUnderlay;
        set
        {
            if (!SetProperty(ref showLevelBelowUnderlay, value))
            {
                return;
            }

            RefreshScene();
        }
    }

    /// <summary>
    /// Changing the lock only prunes the selection. Nothing is redrawn, because the lock affects
    /// what can be selected, not what is drawn.
    /// </summary>
    public bool LockUnderlaySelection
    {
        get => lockUnderlaySelection;
        set
        {
            if (!SetProperty(ref lockUnderlaySelection, value))
            {
                return;
            }

            RemoveHiddenElementsFromSelection();
        }
    }

    /// <summary>
    /// Opacity is clamped to 0.05–0.8 before it is stored. For example, 1.0 is stored as 0.8 and 0
    /// as 0.05, and SetProperty compares the clamped value.
    /// </summary>
    public double UnderlayOpacity
    {
        get => underlayOpacity;
        set => SetProperty(ref underlayOpacity, Math.Clamp(value, 0.05, 0.8));
    }

    /// <summary>
    /// True only when the element exists, a level is active and ShowActiveLevelOnly is on. When all
    /// levels are shown, nothing counts as underlay.
    /// </summary>
    public bool IsUnderlayElement(Guid elementId)
    {
        // The existence check comes first, so document.Get is never called for an unknown id.
        if (!document.Contains(elementId) || ActiveLevel is null || !ShowActiveLevelOnly)
            return false;
        return CurrentLevelProjection().IsUnderlay(document.Get(elementId));
    }

    /// <summary>
    /// The plumbing inputs below hold the text exactly as typed; any string, including an empty
    /// one, is stored unvalidated.
    /// </summary>
    public string PlumbingDiameterInput
    {
        get => plumbingDiameterInput;
        set => SetProperty(ref plumbingDiameterInput, value);
    }

    public string PlumbingStartElevationInput
    {
        get => plumbingStartElevationInput;
        set => SetProperty(ref plumbingStartElevationInput, value);
    }

    public string PlumbingEndElevationInput
    {
        get => plumbingEndElevationInput;
        set => SetProperty(ref plumbingEndElevationInput, value);
    }

    public string PlumbingFlowInput
    {
        get => plumbingFlowInput;
        set => SetProperty(ref plumbingFlowInput, value);
    }

    public string PlumbingPressureInput
    {
        get => plumbingPressureInput;
        set => SetProperty(ref plumbingPressureInput, value);
    }

    /// <summary>
    /// Changing the fixture kind calls ApplyPlumbingFixtureDefaults with the new kind. Reselecting
    /// the current kind returns early, so the defaults are not applied again.
    /// </summary>
    public PlumbingFixtureKind PlumbingFixtureKind
    {
        get => plumbingFixtureKind;
        set
        {
            if (!SetProperty(ref plumbingFixtureKind, value))
                return;
            ApplyPlumbingFixtureDefaults(value);
        }
    }

    public string PlumbingFixtureWidthInput
    {
        get => plumbingFixtureWidthInput;
        set => SetProperty(ref plumbingFixtureWidthInput, value);
    }

    public string PlumbingFixtureDepthInput
    {
        get => plumbingFixtureDepthInput;
        set => SetProperty(ref plumbingFixtureDepthInput, value);
    }

    public string PlumbingFixtureHeightInput
    {
        get => plumbingFixtureHeightInput;
        set => SetProperty(ref plumbingFixtureHeightInput, value);
    }

    public string PlumbingFixtureBaseElevationInput
    {
        get => plumbingFixtureBaseElevationInput;
        set => SetProperty(ref plumbingFixtureBaseElevationInput, value);
    }

    public string PlumbingFixtureRotationInput
    {
        get => plumbingFixtureRotationInput;
        set => SetProperty(ref plumbingFixtureRotationInput, value);
    }

    public string PlumbingSupplyFixtureUnitsInput
    {
        get => plumbingSupplyFixtureUnitsInput;
        set => SetProperty(ref plumbingSupplyFixtureUnitsInput, value);
    }

    public string PlumbingDrainageFixtureUnitsInput
    {
        get => plumbingDrainageFixtureUnitsInput;
        set => SetProperty(ref plumbingDrainageFixtureUnitsInput, value);
    }

    /// <summary>
    /// The four Requires flags are plain toggles with no side effects here.
    /// </summary>
    public bool PlumbingRequiresColdWater
    {
        get => plumbingRequiresColdWater;
        set => SetProperty(ref plumbingRequiresColdWater, value);
    }

    public bool PlumbingRequiresHotWater
    {
        get => plumbingRequiresHotWater;
        set => SetProperty(ref plumbingRequiresHotWater, value);
    }

    public bool PlumbingRequiresDrain
    {
        get => plumbingRequiresDrain;
        set => SetProperty(ref plumbingRequiresDrain, value);
    }

    public bool PlumbingRequiresVent
    {
        get => plumbingRequiresVent;
        set => SetProperty(ref plumbingRequiresVent, value);
    }

    /// <summary>
    /// HVAC duct, system, device, equipment and zone inputs follow the same pattern: notify-only
    /// setters storing raw values, with text left unparsed.
    /// </summary>
    public HvacDuctShape HvacDuctShape
    {
        get => hvacDuctShape;
        set => SetProperty(ref hvacDuctShape, value);
    }

    public string HvacDuctWidthInput
    {
        get => hvacDuctWidthInput;
        set => SetProperty(ref hvacDuctWidthInput, value);
    }

    public string HvacDuctHeightInput
    {
        get => hvacDuctHeightInput;
        set => SetProperty(ref hvacDuctHeightInput, value);
    }

    public string HvacDuctDiameterInput
    {
        get => hvacDuctDiameterInput;
        set => SetProperty(ref hvacDuctDiameterInput, value);
    }

    public string HvacDuctStartElevationInput
    {
        get => hvacDuctStartElevationInput;
        set => SetProperty(ref hvacDuctStartElevationInput, value);
    }

    public string HvacDuctEndElevationInput
    {
        get => hvacDuctEndElevationInput;
        set => SetProperty(ref hvacDuctEndElevationInput, value);
    }

    public string HvacDuctAirflowInput
    {
        get => hvacDuctAirflowInput;
        set => SetProperty(ref hvacDuctAirflowInput, value);
    }

    public string HvacDuctStaticPressureInput
    {
        get => hvacDuctStaticPressureInput;
        set => SetProperty(ref hvacDuctStaticPressureInput, value);
    }

    public bool HvacDuctIsInsulated
    {
        get => hvacDuctIsInsulated;
        set => SetProperty(ref hvacDuctIsInsulated, value);
    }

    public string HvacSystemNameInput
    {
        get => hvacSystemNameInput;
        set => SetProperty(ref hvacSystemNameInput, value);
    }

    public HvacSystemKind HvacSystemKind
    {
        get => hvacSystemKind;
        set => SetProperty(ref hvacSystemKind, value);
    }

    public string HvacDeviceWidthInput
    {
        get => hvacDeviceWidthInput;
        set => SetProperty(ref hvacDeviceWidthInput, value);
    }

    public string HvacDeviceDepthInput
    {
        get => hvacDeviceDepthInput;
        set => SetProperty(ref hvacDeviceDepthInput, value);
    }

    public string HvacDeviceHeightInput
    {
        get => hvacDeviceHeightInput;
        set => SetProperty(ref hvacDeviceHeightInput, value);
    }

    public string HvacDeviceBaseElevationInput
    {
        get => hvacDeviceBaseElevationInput;
        set => SetProperty(ref hvacDeviceBaseElevationInput, value);
    }

    public string HvacDeviceRotationInput
    {
        get => hvacDeviceRotationInput;
        set => SetProperty(ref hvacDeviceRotationInput, value);
    }

    public string HvacEquipmentCapacityInput
    {
        get => hvacEquipmentCapacityInput;
        set => SetProperty(ref hvacEquipmentCapacityInput, value);
    }

    public string HvacEquipmentAirflowCapacityInput
    {
        get => hvacEquipmentAirflowCapacityInput;
        set => SetProperty(ref hvacEquipmentAirflowCapacityInput, value);
    }

    public string HvacEquipmentVoltageInput
    {
        get => hvacEquipmentVoltageInput;
        set => SetProperty(ref hvacEquipmentVoltageInput, value);
    }

    public string HvacEquipmentAmperageInput
    {
        get => hvacEquipmentAmperageInput;
        set => SetProperty(ref hvacEquipmentAmperageInput, value);
    }

    public string HvacEquipmentSupplierSkuInput
    {
        get => hvacEquipmentSupplierSkuInput;
        set => SetProperty(ref hvacEquipmentSupplierSkuInput, value);
    }

    public string HvacZoneNameInput
    {
        get => hvacZoneNameInput;
        set => SetProperty(ref hvacZoneNameInput, value);
    }

    public string HvacZoneBaseElevationInput
    {
        get => hvacZoneBaseElevationInput;
        set => SetProperty(ref hvacZoneBaseElevationInput, value);
    }

    public string HvacZoneHeightInput
    {
        get => hvacZoneHeightInput;
        set => SetProperty(ref hvacZoneHeightInput, value);
    }

    public string HvacZoneCoolingSetpointInput
    {
        get => hvacZoneCoolingSetpointInput;
        set => SetProperty(ref hvacZoneCoolingSetpointInput, value);
    }

    public string HvacZoneHeatingSetpointInput
    {
        get => hvacZoneHeatingSetpointInput;
        set => SetProperty(ref hvacZoneHeatingSetpointInput, value);
    }

    /// <summary>
    /// Cabinet placement inputs. The dimension fields are raw text, and the two counts are
    /// integers.
    /// </summary>
    public CabinetType CabinetType
    {
        get => cabinetType;
        set => SetProperty(ref cabinetType, value);
    }

    public string CabinetWidthInput
    {
        get => cabinetWidthInput;
        set => SetProperty(ref cabinetWidthInput, value);
    }

    public string CabinetDepthInput
    {
        get => cabinetDepthInput;
        set => SetProperty(ref cabinetDepthInput, value);
    }

    public string CabinetHeightInput
    {
        get => cabinetHeightInput;
        set => SetProperty(ref cabinetHeightInput, value);
    }

    public string CabinetRotationInput
    {
        get => cabinetRotationInput;
        set => SetProperty(ref cabinetRotationInput, value);
    }

    /// <summary>
    /// Negative counts are floored to zero before they are stored. For example, setting -3 stores
    /// 0, and a later set of 0 raises no notification.
    /// </summary>
    public int CabinetDoorCount
    {
        get => cabinetDoorCount;
        set => SetProperty(ref cabinetDoorCount, Math.Max(0, value));
    }

    public int CabinetDrawerCount
    {
        get => cabinetDrawerCount;
        set => SetProperty(ref cabinetDrawerCount, Math.Max(0, value));
    }

    public string CabinetCountertopOverhangInput
    {
        get => cabinetCountertopOverhangInput;
        set => SetProperty(ref cabinetCountertopOverhangInput, value);
    }

    /// <summary>
    /// Rotation step kept as text, like the other inputs; it is not parsed or range-checked here.
    /// </summary>
    public string SelectedRotationAmountDegrees
    {
        get => selectedRotationAmountDegrees;
        set => SetProperty(ref selectedRotationAmountDegrees, value);
    }

    /// <summary>
    /// Message shown to the user. Many setters in this class overwrite it after a toggle or a level
    /// change.
    /// </summary>
    public string ToolPrompt
    {
        get => toolPrompt;
        private set
        {
            // Setting the same message twice calls NotifyToolIssueIfNeeded only once, because the
            // early return skips unchanged text.
            if (!SetProperty(ref toolPrompt, value))
            {
                return;
            }

            NotifyToolIssueIfNeeded(value);
        }
    }

    /// <summary>
    /// Grid toggle with no layer or prompt side effects.
    /// </summary>
    public bool ShowGrid
    {
        get => showGrid;
        set => SetProperty(ref showGrid, value);
    }

    /// <summary>
    /// Controls only the "Rooms" layer. Room labels are a separate layer, as the hidden-state
    /// prompt points out.
    /// </summary>
    public bool ShowDetectedRoomPolygons
    {
        get => showDetectedRoomPolygons;
        set
        {
            if (!SetProperty(ref showDetectedRoomPolygons, value))
            {
                return;
            }

            SetLayerVisibility(value, "Rooms");
            ToolPrompt = value
                ? "Detected room polygons shown."
                : "Detected room polygons hidden. Room labels remain available.";
        }
    }

    public bool ShowRoomLabels
    {
        get => showRoomLabels;
        set
        {
            if (!SetProperty(ref showRoomLabels, value))
            {
                return;
            }

            SetLayerVisibility(value, "Room Labels");
            ToolPrompt = value ? "Room labels shown." : "Room labels hidden.";
        }
    }

    /// <summary>
    /// Stud overlay toggle. Instead of calling SetLayerVisibility, it rebuilds defaultLayers and
    /// then refreshes the scene itself.
    /// </summary>
    public bool ShowStudOverlay
    {
        get => showStudOverlay;
        set
        {
            if (!SetProperty(ref showStudOverlay, value))
            {
                return;
            }

            // Only the layer named "Studs" (any case) is replaced, with visibility set to value &&
            // ShowWalls. For example, turning studs on while walls are hidden leaves that layer
            // invisible. Every other layer is kept as it is.
            defaultLayers = defaultLayers
                .Select(layer => string.Equals(layer.Name, "Studs", StringComparison.OrdinalIgnoreCase)
                    ? new DrawingLayer(layer.Id, layer.Name, layer.DisplayOrder, layer.Color, value && ShowWalls, true)
                    : layer)
                .ToArray();

            // The refresh comes after the rebuild so the scene is drawn from the updated
            // defaultLayers array.
            RefreshScene();
            ToolPrompt = value ? "Stud overlay shown." : "Stud overlay hidden.";
        }
    }

    /// <summary>
    /// Floor joists are drawn only when the floors layer is also on (value &amp;&amp; ShowFloors).
    /// Toggling the flag while floors are hidden stores it but keeps the layer off.
    /// </summary>
    public bool ShowFloorJoistOverlay
    {
        get => showFloorJoistOverlay;
        set
        {
            if (!SetProperty(ref showFloorJoistOverlay, value)) return;
            SetOverlayLayerVisibility("Floor Joists", value && ShowFloors);
            ToolPrompt = value ? "Floor joist overlay shown for framed floors." : "Floor joist overlay hidden.";
        }
    }

    /// <summary>
    /// Ceiling joists are gated on ShowRoofs, not on a ceiling or floor flag.
    /// </summary>
    public bool ShowCeilingJoistOverlay
    {
        get => showCeilingJoistOverlay;
        set
        {
            if (!SetProperty(ref showCeilingJoistOverlay, value)) return;
            SetOverlayLayerVisibility("Ceiling Joists", value && ShowRoofs);
            ToolPrompt = value ? "Ceiling joist overlay shown." : "Ceiling joist overlay hidden.";
        }
    }

    /// <summary>
    /// Roof rafters are also gated on ShowRoofs.
    /// </summary>
    public bool ShowRoofRafterOverlay
    {
        get => showRoofRafterOverlay;
        set
        {
            if (!SetProperty(ref showRoofRafterOverlay, value)) return;
            SetOverlayLayerVisibility("Roof Rafters", value && ShowRoofs);
            ToolPrompt = value ? "Roof rafter overlay shown." : "Roof rafter overlay hidden.";
        }
    }

    /// <summary>
    /// Pier locations are gated on ShowFoundations.
    /// </summary>
    public bool ShowPierLocationOverlay
    {
        get => showPierLocationOverlay;
        set
        {
            if (!SetProperty(ref showPierLocationOverlay, value)) return;
            SetOverlayLayerVisibility("Pier Locations", value && ShowFoundations);
            ToolPrompt = value ? "Pier location overlay shown for pier foundations." : "Pier location overlay hidden.";
        }
    }

    /// <summary>
    /// Load-path overlay. Unlike the other overlays it has no parent flag, but it requires a
    /// licence check.
    /// </summary>
    public bool ShowStructuralLoadPathOverlay
    {
        get => showStructuralLoadPathOverlay;
        set
        {
            // The licence is checked only on an off-to-on change. If EnsureLicensedFeature returns
            // false, the setter leaves before SetProperty, so the field stays false and no prompt
            // is set here. Turning the overlay off never checks.
            if (value && !showStructuralLoadPathOverlay && !EnsureLicensedFeature(LicensedFeature.StructuralLoadPaths, "Structural load-path overlay"))
                return;
            if (!SetProperty(ref showStructuralLoadPathOverlay, value)) return;
            SetOverlayLayerVisibility("Structural Load Paths", value);
            ToolPrompt = value ? "Structural load-path overlay shown. This is a visual analysis aid only." : "Structural load-path overlay hidden.";
        }
    }

    /// <summary>
    /// Wall visibility also drives the Doors, Windows, Archways and Studs layers, and
    /// CaptureLayerVisibility reports the same flag for them.
    /// </summary>
    public bool ShowWalls
    {
        get => showWalls;
        set
        {
            if (!SetProperty(ref showWalls, value))
            {
                return;
            }

            // All five layer names are passed in one call with the same value.
            SetLayerVisibility(value, "Walls", "Doors", "Windows", "Archways", "Studs");
            ToolPrompt = value ? "Walls, doors, and windows shown." : "Walls, doors, and windows hidden.";
        }
    }
}
