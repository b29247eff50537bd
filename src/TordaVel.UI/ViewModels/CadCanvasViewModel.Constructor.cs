/*
 * Supplies the constructor and core state of the CAD canvas view model. The constructor validates
 * and stores the injected editing, placement and rendering services, and builds default instances
 * for some optional ones. It then builds the fixed layer table and binds each canvas command to
 * its handler, with can-execute checks and license gates. It subscribes to command history
 * changes, so levels, scene and selection resynchronize after every edit, undo or redo. The
 * selection setter fans each change out to breaker-panel, wall, opening and planar property fields
 * and re-evaluates the two size-apply commands.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using TordaVel.BuildingModel;
using TordaVel.Drawing;
using TordaVel.Geometry;
using TordaVel.UI.Services;
using TordaVel.Licensing;
using System.Linq;

namespace TordaVel.UI.ViewModels;

/// <summary>Presentation state and orchestration for the precision-first CAD canvas.</summary>
public sealed partial class CadCanvasViewModel : ObservableObject
{
    /// <summary>
    /// Every service field is readonly, so the constructor fixes the set of collaborators for the
    /// view model's lifetime.
    /// </summary>
    private readonly DrawingSnapService snapService;
    private readonly DrawingSelectionService selectionService;
    private readonly BuildingModelDocument document;
    private readonly ICommandHistory commandHistory;
    private readonly WallEditingService wallEditingService;
    private readonly WallOpeningPlacementService openingPlacementService;
    private readonly RoomModel roomModel;
    private readonly IncrementalDrawingSceneCache sceneCache;
    private readonly DimensionGenerator dimensionGenerator;
    private readonly PolygonEditingService polygonEditingService;
    private readonly WallDerivedFootprintService wallDerivedFootprintService;
    private readonly PlanarHostRelationshipService planarHostRelationshipService;
    private readonly ElectricalPlacementService electricalPlacementService;
    private readonly PlumbingPlacementService plumbingPlacementService;
    private readonly PlumbingNetworkEditingService plumbingNetworkEditingService;
    /// <summary>
    /// These three services are created in place rather than injected, so each view model owns its
    /// own instance and no caller can substitute them.
    /// </summary>
    private readonly BuildingLevelViewProjectionService levelViewProjectionService = new();
    private readonly BuildingLevelDuplicationService levelDuplicationService = new();
    private readonly VerticalConnectorRoutingService verticalConnectorRoutingService = new();
    /// <summary>
    /// Never null after construction: a null constructor argument is replaced by a new default
    /// instance.
    /// </summary>
    private readonly HvacPlacementService hvacPlacementService;
    private readonly StructuralSupportRelationshipService structuralSupportRelationshipService;
    /// <summary>
    /// Can remain null, because the constructor copies a null argument through without a fallback.
    /// </summary>
    private readonly ISymbolLibraryRepository? symbolLibraryRepository;
    private readonly IToolNotificationService toolNotificationService;
    private readonly IRoomLabelDialogService roomLabelDialogService;
    /// <summary>
    /// Can remain null, like the symbol library repository, because the constructor stores whatever
    /// is passed.
    /// </summary>
    private readonly ILicenseGateService? licenseGateService;
    /// <summary>
    /// Declared non-nullable even though the matching constructor parameter is nullable, because a
    /// null argument is replaced with a new StructuralAnalysisService.
    /// </summary>
    private readonly IStructuralAnalysisService structuralAnalysisService;
    /// <summary>
    /// Starts as DrawingScene.Empty so Scene is non-null before the constructor's first
    /// RefreshScene call.
    /// </summary>
    private DrawingScene scene = DrawingScene.Empty;
    /// <summary>
    /// Initial viewport centred on the world origin; the second argument is the starting value
    /// passed to DrawingViewport as is.
    /// </summary>
    private DrawingViewport viewport = new(new Point2D(0, 0), 50);
    /// <summary>
    /// Starts empty, so every command whose can-execute tests SelectedElementIds.Count &gt; 0
    /// begins disabled.
    /// </summary>
    private IReadOnlySet<Guid> selectedElementIds = new HashSet<Guid>();
    /// <summary>
    /// Room label annotations keyed by Guid; a key can appear only once, so there is at most one
    /// label per identifier.
    /// </summary>
    private readonly Dictionary<Guid, RoomLabelAnnotation> roomLabels = new();
    /// <summary>
    /// Every visibility flag from here through the HVAC zones starts true, so a fresh canvas shows
    /// all of these categories.
    /// </summary>
    private bool showGrid = true;
    private bool showWalls = true;
    private bool showFloors = true;
    private bool showRoofs = true;
    private bool showFoundations = true;
    private bool showVerticalConnectors = true;
    private bool showSymbols = true;
    private bool showCabinets = true;
    private bool showRoomLabels = true;
    private bool showElectrical = true;
    private bool showPlumbingColdWater = true;
    private bool showPlumbingHotWater = true;
    private bool showPlumbingDrainWaste = true;
    private bool showPlumbingVent = true;
    private bool showPlumbingFixtures = true;
    private bool showHvacSupplyDucts = true;
    private bool showHvacReturnDucts = true;
    private bool showHvacExhaustDucts = true;
    private bool showHvacFreshAirDucts = true;
    private bool showHvacRegisters = true;
    private bool showHvacEquipment = true;
    private bool showHvacControls = true;
    private bool showHvacZones = true;
    /// <summary>
    /// Grid snapping starts enabled, matching the visible grid from showGrid.
    /// </summary>
    private bool gridSnapEnabled = true;
    /// <summary>
    /// Starts empty, which keeps PasteSelectionCommand disabled until something is copied, since
    /// its can-execute requires copiedElements.Length &gt; 0.
    /// </summary>
    private BuildingElement[] copiedElements = Array.Empty<BuildingElement>();
    private bool includeWallDimensions = true;
    private bool includeOverallDimensions = true;
    /// <summary>
    /// Empty by default, unlike the other size inputs, which all carry a preset value.
    /// </summary>
    private string wallLengthInput = string.Empty;
    /// <summary>
    /// The size and elevation defaults from here on are held as strings with inch (") or foot (')
    /// marks, for example "34 1/2\"" for cabinet height, rather than as numbers.
    /// </summary>
    private string wallThicknessInput = "4\"";
    private string openingWidthInput = "36\"";
    private string openingHeightInput = "80\"";
    private string windowSillHeightInput = "36\"";
    private string toolPrompt = "Select objects or choose a drawing tool.";
    /// <summary>
    /// Starts empty, so ClearDimensionsCommand, whose can-execute checks dimensions.Count &gt; 0,
    /// begins disabled.
    /// </summary>
    private IReadOnlyList<DimensionAnnotation> dimensions = Array.Empty<DimensionAnnotation>();
    /// <summary>
    /// Points collected so far for a wire being drawn; the list instance is readonly and only its
    /// contents change.
    /// </summary>
    private readonly List<Point2D> pendingWirePoints = new();
    /// <summary>
    /// Reset through InvalidateHighlightedBreakerPanelCircuit both when the selection changes and
    /// after every command history change.
    /// </summary>
    private IReadOnlySet<Guid> highlightedBreakerPanelCircuitElementIds = new HashSet<Guid>();
    private string plumbingDiameterInput = "3/4\"";
    private string plumbingStartElevationInput = "0'";
    private string plumbingEndElevationInput = "0'";
    /// <summary>
    /// Flow and pressure defaults carry no unit mark, unlike the dimensional inputs around them.
    /// </summary>
    private string plumbingFlowInput = "0.25";
    private string plumbingPressureInput = "350";
    private string plumbingFixtureWidthInput = "24\"";
    private string plumbingFixtureDepthInput = "20\"";
    private string plumbingFixtureHeightInput = "8\"";
    private string plumbingFixtureBaseElevationInput = "34\"";
    private string plumbingFixtureRotationInput = "0";
    private string plumbingSupplyFixtureUnitsInput = "1.5";
    private string plumbingDrainageFixtureUnitsInput = "2";
    /// <summary>
    /// All four service requirements for a new plumbing fixture default to required.
    /// </summary>
    private bool plumbingRequiresColdWater = true;
    private bool plumbingRequiresHotWater = true;
    private bool plumbingRequiresDrain = true;
    private bool plumbingRequiresVent = true;
    private string hvacDuctWidthInput = "12\"";
    private string hvacDuctHeightInput = "8\"";
    private string hvacDuctDiameterInput = "8\"";
    private string hvacDuctStartElevationInput = "8'";
    private string hvacDuctEndElevationInput = "8'";
    private string hvacDuctAirflowInput = "400";
    private string hvacDuctStaticPressureInput = "75";
    /// <summary>
    /// Default system name given to new HVAC items until the user edits it.
    /// </summary>
    private string hvacSystemNameInput = "System 1";
    private string hvacDeviceWidthInput = "12\"";
    private string hvacDeviceDepthInput = "12\"";
    private string hvacDeviceHeightInput = "6\"";
    private string hvacDeviceBaseElevationInput = "8'";
    private string hvacDeviceRotationInput = "0";
    private string hvacEquipmentCapacityInput = "36000";
    private string hvacEquipmentAirflowCapacityInput = "1200";
    private string hvacEquipmentVoltageInput = "240";
    private string hvacEquipmentAmperageInput = "30";
    private string hvacEquipmentSupplierSkuInput = string.Empty;
    private string hvacZoneNameInput = "HVAC Zone";
    private string hvacZoneBaseElevationInput = "0'";
    private string hvacZoneHeightInput = "8'";
    private string hvacZoneCoolingSetpointInput = "75";
    private string hvacZoneHeatingSetpointInput = "68";
    private string cabinetWidthInput = "36\"";
    private string cabinetDepthInput = "24\"";
    private string cabinetHeightInput = "34 1/2\"";
    private string cabinetRotationInput = "0";
    /// <summary>
    /// Cabinet door and drawer counts are plain integers, not text inputs like the other cabinet
    /// fields.
    /// </summary>
    private int cabinetDoorCount = 2;
    private int cabinetDrawerCount = 1;
    private string cabinetCountertopOverhangInput = "1\"";
    /// <summary>
    /// Held as text; RotateSelectedSymbolClockwiseCommand always rotates by a fixed amount and does
    /// not read this field.
    /// </summary>
    private string selectedRotationAmountDegrees = "90";
    private bool showActiveLevelOnly = true;
    private bool lockUnderlaySelection = true;
    /// <summary>
    /// Default underlay opacity as a fractional value.
    /// </summary>
    private double underlayOpacity = 0.28;

    /// <summary>Vertical building levels in elevation order.</summary>
    public ObservableCollection<BuildingLevel> Levels { get; } = new();

    /// <summary>Reusable symbols available for placement, including grouped custom symbols.</summary>
    public ObservableCollection<SymbolDefinition> AvailableSymbols { get; } = new();

    /// <summary>Fixture inventory exposed to the Plumbing editor without depending on UI assemblies.</summary>
    public IReadOnlyList<PlumbingFixtureKind> PlumbingFixtureKinds { get; } = Enum.GetValues<PlumbingFixtureKind>();

    /// <summary>Duct-section cross-sections exposed to the HVAC editor.</summary>
    public IReadOnlyList<HvacDuctShape> HvacDuctShapes { get; } = Enum.GetValues<HvacDuctShape>();

    /// <summary>HVAC service classifications exposed to the HVAC editor.</summary>
    public IReadOnlyList<HvacSystemKind> HvacSystemKinds { get; } = Enum.GetValues<HvacSystemKind>();

    /// <summary>Cabinet product-family inventory exposed to the cabinetry editor.</summary>
    public IReadOnlyList<CabinetType> CabinetTypes { get; } = Enum.GetValues<CabinetType>();

    /// <summary>Vertical-opening inventory exposed to stairway and lift tools.</summary>
    public IReadOnlyList<VerticalConnectorKind> VerticalConnectorKinds { get; } = Enum.GetValues<VerticalConnectorKind>();

    /// <summary>Two-way door swing inventory exposed to the opening editor.</summary>
    public IReadOnlyList<DoorSwingDirection> DoorSwingDirections { get; } = Enum.GetValues<DoorSwingDirection>();

    /// <summary>Non-conflicting archway inventory exposed to the opening editor.</summary>
    public IReadOnlyList<ArchwayKind> ArchwayKinds { get; } = Enum.GetValues<ArchwayKind>();

    /// <summary>Snap settings reflecting the current Imperial/Metric workspace preference.</summary>
    public SnapSettings SnapSettings { get; private set; } = new() { GridSpacing = OneFootMeters };

    /// <summary>
    /// Required services throw ArgumentNullException when null. The HVAC placement, structural
    /// support and structural analysis services fall back to new default instances. The symbol
    /// library repository and license gate may stay null.
    /// </summary>
    public CadCanvasViewModel(
        DrawingSnapService snapService,
        DrawingSelectionService selectionService,
        BuildingModelDocument document,
        ICommandHistory commandHistory,
        WallEditingService wallEditingService,
        WallOpeningPlacementService openingPlacementService,
        RoomModel roomModel,
        IncrementalDrawingSceneCache sceneCache,
        DimensionGenerator dimensionGenerator,
        PolygonEditingService polygonEditingService,
        WallDerivedFootprintService wallDerivedFootprintService,
        PlanarHostRelationshipService planarHostRelationshipService,
        ElectricalPlacementService electricalPlacementService,
        PlumbingPlacementService plumbingPlacementService,
        PlumbingNetworkEditingService plumbingNetworkEditingService,
        IToolNotificationService toolNotificationService,
        IRoomLabelDialogService roomLabelDialogService,
        ISymbolLibraryRepository? symbolLibraryRepository = null,
        ILicenseGateService? licenseGateService = null,
        IStructuralAnalysisService? structuralAnalysisService = null,
        StructuralSupportRelationshipService? structuralSupportRelationshipService = null,
        HvacPlacementService? hvacPlacementService = null)
    {
        // These two are stored as given, without the null check applied to the services that
        // follow.
        this.snapService = snapService;
        this.selectionService = selectionService;
        this.document = document ?? throw new ArgumentNullException(nameof(document));
        this.commandHistory = commandHistory ?? throw new ArgumentNullException(nameof(commandHistory));
        this.wallEditingService = wallEditingService ?? throw new ArgumentNullException(nameof(wallEditingService));
        this.openingPlacementService = openingPlacementService ?? throw new ArgumentNullException(nameof(openingPlacementService));
        this.roomModel = roomModel ?? throw new ArgumentNullException(nameof(roomModel));
        this.sceneCache = sceneCache ?? throw new ArgumentNullException(nameof(sceneCache));
        this.dimensionGenerator = dimensionGenerator ?? throw new ArgumentNullException(nameof(dimensionGenerator));
        this.polygonEditingService = polygonEditingService ?? throw new ArgumentNullException(nameof(polygonEditingService));
        this.wallDerivedFootprintService = wallDerivedFootprintService ?? throw new ArgumentNullException(nameof(wallDerivedFootprintService));
        this.planarHostRelationshipService = planarHostRelationshipService ?? throw new ArgumentNullException(nameof(planarHostRelationshipService));
        this.electricalPlacementService = electricalPlacementService ?? throw new ArgumentNullException(nameof(electricalPlacementService));
        this.plumbingPlacementService = plumbingPlacementService ?? throw new ArgumentNullException(nameof(plumbingPlacementService));
        this.plumbingNetworkEditingService = plumbingNetworkEditingService ?? throw new ArgumentNullException(nameof(plumbingNetworkEditingService));
        // Substitutes a new default HvacPlacementService when the caller passes none, so the field
        // is never null.
        this.hvacPlacementService = hvacPlacementService ?? new HvacPlacementService();
        this.structuralSupportRelationshipService = structuralSupportRelationshipService ?? new StructuralSupportRelationshipService();
        this.symbolLibraryRepository = symbolLibraryRepository;
        this.toolNotificationService = toolNotificationService ?? throw new ArgumentNullException(nameof(toolNotificationService));
        this.roomLabelDialogService = roomLabelDialogService ?? throw new ArgumentNullException(nameof(roomLabelDialogService));
        this.licenseGateService = licenseGateService;
        this.structuralAnalysisService = structuralAnalysisService ?? new StructuralAnalysisService();
        // Runs before the layer table, the commands and the final SynchronizeLevels and
        // RefreshScene calls.
        EnsureDefaultLevel();
        // Builds 35 layers, each with a fixed literal Guid. Every identifier in the table is
        // distinct, so each layer has the same identity in every view model. The array order is
        // not the numeric order of the identifiers; for example, Foundations (…07) comes first and
        // Walls (…01) fourth.
        defaultLayers = new[]
        {
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000007"), "Foundations", -4, new DrawingColor(125, 112, 98, 90), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000008"), "Floors", -3, new DrawingColor(118, 145, 105, 80), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000004"), "Rooms", -2, new DrawingColor(68, 108, 80, 70), false, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000001"), "Walls", 0, new DrawingColor(220, 220, 220, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000009"), "Roofs", 1, new DrawingColor(165, 105, 95, 70), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000002"), "Doors", 2, new DrawingColor(180, 120, 70, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000003"), "Windows", 3, new DrawingColor(90, 160, 220, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000022"), "Archways", 2, new DrawingColor(205, 145, 85, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000025"), "Symbols", 4, new DrawingColor(255, 255, 255, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000026"), "Cabinets", 4, new DrawingColor(214, 164, 98, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000010"), "Electrical", 4, new DrawingColor(45, 125, 225, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000023"), "Room Labels", 6, new DrawingColor(245, 230, 150, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000005"), "Dimensions", 5, new DrawingColor(245, 210, 110, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000006"), "Studs", 3, new DrawingColor(210, 155, 80, 255), false, true),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000011"), "Floor Joists", 3, new DrawingColor(185, 135, 75, 255), false, true),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000012"), "Ceiling Joists", 3, new DrawingColor(155, 180, 205, 255), false, true),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000013"), "Roof Rafters", 3, new DrawingColor(205, 105, 85, 255), false, true),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000024"), "Pier Locations", -3, new DrawingColor(62, 62, 62, 230), false, true),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000027"), "Structural Load Paths", 7, new DrawingColor(80, 220, 255, 230), false, true),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000014"), "Electrical Annotations", 6, new DrawingColor(125, 190, 255, 255), false, true),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000015"), "Plumbing - Cold Water", 4, new DrawingColor(45, 135, 230, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000016"), "Plumbing - Hot Water", 4, new DrawingColor(225, 75, 65, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000017"), "Plumbing - Drain Waste", 4, new DrawingColor(80, 165, 105, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000018"), "Plumbing - Vent", 4, new DrawingColor(165, 110, 210, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000019"), "Plumbing Fixtures", 4, new DrawingColor(80, 195, 205, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000020"), "Plumbing Annotations", 6, new DrawingColor(145, 220, 225, 255), false, true),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000021"), "Vertical Connectors", 2, new DrawingColor(190, 125, 235, 150), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000028"), "HVAC - Supply Ducts", 4, new DrawingColor(55, 145, 245, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000029"), "HVAC - Return Ducts", 4, new DrawingColor(165, 110, 225, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000030"), "HVAC - Exhaust Ducts", 4, new DrawingColor(165, 170, 180, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000031"), "HVAC - Fresh Air Ducts", 4, new DrawingColor(80, 185, 150, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000032"), "HVAC Registers", 4, new DrawingColor(80, 170, 245, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000033"), "HVAC Equipment", 4, new DrawingColor(190, 195, 200, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000034"), "HVAC Controls", 4, new DrawingColor(245, 190, 65, 255), true, false),
            new DrawingLayer(Guid.Parse("10000000-0000-0000-0000-000000000035"), "HVAC Zones", 1, new DrawingColor(75, 150, 190, 70), true, false)
        };
        // The generic commands receive a typed request object from the canvas, while the
        // parameterless ones below act on the current view model state.
        PanCommand = new RelayCommand<Vector2D>(Pan);
        ZoomCommand = new RelayCommand<CanvasZoomRequest>(Zoom);
        PointerMovedCommand = new RelayCommand<CanvasPointerRequest>(UpdatePointer);
        SelectPointCommand = new RelayCommand<CanvasPointSelectionRequest>(SelectPoint);
        SelectRectangleCommand = new RelayCommand<CanvasRectangleSelectionRequest>(SelectRectangle);
        ToolPointCommand = new RelayCommand<CanvasToolPointRequest>(UseActiveToolAt);
        // Enabled only while something is selected. The check is re-evaluated only when the
        // command is told its can-execute state may have changed.
        MoveSelectionCommand = new RelayCommand<CanvasMoveRequest>(MoveSelection, _ => SelectedElementIds.Count > 0);
        StretchWallCommand = new RelayCommand<CanvasWallStretchRequest>(StretchWall);
        EditPolygonHandleCommand = new RelayCommand<CanvasPolygonHandleEditRequest>(EditPolygonHandle);
        SetToolCommand = new RelayCommand<CanvasToolMode>(SetTool);
        ToggleGridCommand = new RelayCommand(() => ShowGrid = !ShowGrid);
        // The two factors are reciprocals (1.25 × 0.8 = 1.0), so one step in followed by one step
        // out passes factors that cancel.
        ZoomInCommand = new RelayCommand(() => ZoomCentered(1.25));
        ZoomOutCommand = new RelayCommand(() => ZoomCentered(0.8));
        ResetViewCommand = new RelayCommand(ResetView);
        // Level navigation passes a step of -1 or +1 to NavigateLevel.
        PreviousLevelCommand = new RelayCommand(() => NavigateLevel(-1));
        NextLevelCommand = new RelayCommand(() => NavigateLevel(1));
        FitActiveLevelCommand = new RelayCommand(FitActiveLevel);
        // The can-execute check requires an active level. When executed, the license check runs
        // first and returns silently if the feature is not allowed, so DuplicateActiveLevel is
        // reached only when the check passes.
        DuplicateActiveLevelCommand = new RelayCommand(() =>
        {
            if (!EnsureLicensedFeature(LicensedFeature.DocumentCollaboration, "Duplicate active level"))
            {
                return;
            }

            DuplicateActiveLevel();
        }, () => ActiveLevel is not null);
        // The riser and structural support commands take their enabled state from dedicated
        // predicate methods rather than from a selection count.
        AttachSelectedToRiserCommand = new RelayCommand(AttachSelectedToRiser, CanRouteSelectedThroughRiser);
        DetachSelectedFromRiserCommand = new RelayCommand(DetachSelectedFromRiser, CanDetachSelectedFromRiser);
        AttachSelectedStructuralSupportCommand = new RelayCommand(AttachSelectedStructuralSupport, CanAttachSelectedStructuralSupport);
        ClearSelectionCommand = new RelayCommand(ClearSelection);
        DeleteSelectionCommand = new RelayCommand(DeleteSelection, () => SelectedElementIds.Count > 0);
        CopySelectionCommand = new RelayCommand(CopySelection, () => SelectedElementIds.Count > 0);
        // Enabled only once copiedElements holds at least one element; it starts as an empty
        // array.
        PasteSelectionCommand = new RelayCommand(PasteSelection, () => copiedElements.Length > 0);
        // Wraps the asynchronous symbol refresh so the UI can invoke it as a command.
        RefreshSymbolsCommand = new AsyncRelayCommand(async () => await RefreshSymbolsAsync());
        // This command always rotates by 90 degrees clockwise (-90, as world Y points up) and does
        // not read selectedRotationAmountDegrees. RotateSelectedLeft and RotateSelectedRight go
        // through RotateSelectedSymbolOrCabinet instead and also accept a single selected cabinet.
        RotateSelectedSymbolClockwiseCommand = new RelayCommand(() => TransformSelectedSymbol(-90, false, false, false), HasSingleSelectedSymbol);
        RotateSelectedLeftCommand = new RelayCommand(() => RotateSelectedSymbolOrCabinet(false), HasSingleSelectedSymbolOrCabinet);
        RotateSelectedRightCommand = new RelayCommand(() => RotateSelectedSymbolOrCabinet(true), HasSingleSelectedSymbolOrCabinet);
        // Each of these three calls passes zero rotation and sets exactly one of the three
        // trailing flags: the first flag for horizontal flip, the second for vertical flip, the
        // third for reset.
        FlipSelectedSymbolHorizontalCommand = new RelayCommand(() => TransformSelectedSymbol(0, true, false, false), HasSingleSelectedSymbol);
        FlipSelectedSymbolVerticalCommand = new RelayCommand(() => TransformSelectedSymbol(0, false, true, false), HasSingleSelectedSymbol);
        ResetSelectedSymbolTransformCommand = new RelayCommand(() => TransformSelectedSymbol(0, false, false, true), HasSingleSelectedSymbol);
        NameRoomCommand = new RelayCommand(NameRoomAtContextPoint);
        DetectRoomsCommand = new RelayCommand(DetectRooms);
        GenerateDimensionsCommand = new RelayCommand(GenerateDimensions);
        ClearDimensionsCommand = new RelayCommand(ClearDimensions, () => dimensions.Count > 0);
        ApplyWallSizeCommand = new RelayCommand(ApplySelectedWallSize, HasSingleSelectedWall);
        ApplyOpeningSizeCommand = new RelayCommand(ApplySelectedOpeningSize, HasSingleSelectedOpening);
        // The widths are in metres: 2 × 0.3048 = 0.6096 for two feet, and 3 × 0.3048 = 0.9144 for
        // three feet.
        SetTwoFootDoorCommand = new RelayCommand(() => SetDoorPlacementWidth(0.6096));
        SetThreeFootDoorCommand = new RelayCommand(() => SetDoorPlacementWidth(0.9144));
        // Enabled for any polygon creation tool or for roof-support picking. Because the check
        // reads ActiveTool, its enabled state is current only after the command is notified of a
        // tool change.
        CompleteFootprintCommand = new RelayCommand(
            CompleteFootprint,
            () => IsPolygonCreationTool(ActiveTool) || ActiveTool == CanvasToolMode.PickRoofSupports);
        CancelActiveOperationCommand = new RelayCommand(CancelActiveOperation);
        // Generated floors, roofs and foundations share the GeneratedConstructionLayers license
        // gate; each shows its own feature label when the gate blocks it.
        CreateFloorFromWallsCommand = new RelayCommand(() =>
        {
            if (!EnsureLicensedFeature(LicensedFeature.GeneratedConstructionLayers, "Generated floors"))
            {
                return;
            }

            CreateFloorsFromEnclosedRooms();
        });
        // The remove commands carry no license check, so generated elements can be removed even
        // where creating them is gated.
        RemoveGeneratedFloorsCommand = new RelayCommand(RemoveGeneratedFloors);
        CreateRoofFromWallsCommand = new RelayCommand(() =>
        {
            if (!EnsureLicensedFeature(LicensedFeature.GeneratedConstructionLayers, "Generated roofs"))
            {
                return;
            }

            CreateDerivedFromWalls(CanvasToolMode.Roof);
        });
        // The element type is chosen by the generic argument, and the string is the label passed
        // along for that type.
        RemoveGeneratedRoofsCommand = new RelayCommand(() => RemoveGeneratedPlanarElements<RoofElement>("roof"));
        CreateFoundationFromWallsCommand = new RelayCommand(() =>
        {
            if (!EnsureLicensedFeature(LicensedFeature.GeneratedConstructionLayers, "Generated foundations"))
            {
                return;
            }

            CreateDerivedFromWalls(CanvasToolMode.Foundation);
        });
        RemoveGeneratedFoundationsCommand = new RelayCommand(() => RemoveGeneratedPlanarElements<FoundationElement>("foundation"));
        // All three footprint commands require exactly one selected planar element.
        RegenerateSelectedFootprintCommand = new RelayCommand(RegenerateSelectedFootprint, HasSingleSelectedPlanarElement);
        DetachSelectedFootprintCommand = new RelayCommand(DetachSelectedFootprint, HasSingleSelectedPlanarElement);
        RemoveNearestFootprintVertexCommand = new RelayCommand(RemoveNearestFootprintVertex, HasSingleSelectedPlanarElement);
        // Subscribed only after every command is assigned, because this handler updates the
        // selection, whose setter re-evaluates ApplyWallSizeCommand and ApplyOpeningSizeCommand.
        // The handler resynchronizes levels, clears the breaker-circuit highlight, rebuilds the
        // scene and then prunes the selection.
        commandHistory.Changed += (_, _) =>
        {
            SynchronizeLevels();
            InvalidateHighlightedBreakerPanelCircuit();
            RefreshScene();
            // Drops ids that IsSelectableId rejects: a selection {A, B} where B fails becomes {A}.
            // ToHashSet always builds a new set, and SetProperty compares sets by reference, so
            // the setter's synchronization runs on every history change even when the contents are
            // unchanged.
            SelectedElementIds = SelectedElementIds.Where(IsSelectableId).ToHashSet();
            NotifySelectionCommands();
        };
        // Initial synchronization, run once here because the history Changed handler only fires on
        // later edits.
        SynchronizeLevels();
        RefreshScene();
        // The returned task is not awaited, so the constructor can return before the symbol
        // refresh finishes.
        RefreshSymbolsAsync();
    }

    /// <summary>Current immutable scene rendered by the canvas.</summary>
    public DrawingScene Scene
    {
        get => scene;
        // Private setter, so only the view model replaces the scene; SetProperty raises the change
        // notification only when a different instance is assigned.
        private set => SetProperty(ref scene, value);
    }

    /// <summary>Current pan and zoom state.</summary>
    public DrawingViewport Viewport
    {
        get => viewport;
        // Pan and zoom replace the whole viewport value through this private setter.
        private set => SetProperty(ref viewport, value);
    }

    /// <summary>Selected element identifiers.</summary>
    public IReadOnlySet<Guid> SelectedElementIds
    {
        get => selectedElementIds;
        private set
        {
            // When SetProperty reports no change, every synchronization step below is skipped.
            if (!SetProperty(ref selectedElementIds, value))
            {
                return;
            }

            // The follow-up steps run only after the new set is stored, so each one reads the
            // updated selection.
            SynchronizeSelectedBreakerPanelPort();
            InvalidateHighlightedBreakerPanelCircuit();
            SynchronizeWallSizeFields();
            SynchronizeOpeningSizeFields();
            // The two casts rely on ApplyWallSizeCommand and ApplyOpeningSizeCommand being created
            // as non-generic RelayCommand instances in the constructor.
            SynchronizePlanarProperties();
            ((RelayCommand)ApplyWallSizeCommand).NotifyCanExecuteChanged();
            ((RelayCommand)ApplyOpeningSizeCommand).NotifyCanExecuteChanged();
        }
    }
}
