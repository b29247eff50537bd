/*
 * Holds the private state of the canvas view model as fields only: the active tool and level,
 * overlay and underlay visibility flags, placement options, start points for placements that take
 * more than one click, and a structural analysis result kept next to the key it belongs to.
 */
using System;
using System.Collections.Generic;
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Drawing;
using TordaVel.Geometry;
using TordaVel.UI.Services;

namespace TordaVel.UI.ViewModels;

public sealed partial class CadCanvasViewModel : ObservableObject
{
    /// <summary>
    /// 0.3048 is the exact international foot in meters, so 10 feet converts to 3.048 meters.
    /// </summary>
    private const double OneFootMeters = 0.3048;

    private IReadOnlyList<DrawingLayer> defaultLayers;
    /// <summary>
    /// These fields are mutable and can be replaced at any time.
    /// </summary>
    private StructuralOverlayCacheKey structuralOverlayCacheKey;
    /// <summary>
    /// Read together with the key above; a result stays meaningful only for the key stored beside
    /// it.
    /// </summary>
    private StructuralAnalysisResult structuralOverlayCacheResult;

    private Point2D contextMenuWorldPoint;
    private SnapCandidate activeSnap;
    /// <summary>
    /// A null value means no wall start point has been picked yet.
    /// </summary>
    private Point2D? pendingWallStart;
    private PolygonCreationSession polygonCreationSession;
    /// <summary>
    /// A null value means no first rectangle corner is held yet.
    /// </summary>
    private Point2D? pendingRectangleCorner;
    private Point2D pointerWorld;
    private bool showStudOverlay;
    private bool showFloorJoistOverlay;
    private bool showCeilingJoistOverlay;
    private bool showRoofRafterOverlay;
    private bool showPierLocationOverlay;
    private bool showStructuralLoadPathOverlay;
    private bool showElectricalAnnotations;
    private bool showPlumbingAnnotations;
    private int pasteSequence;
    private bool rectangleFootprintMode;
    private bool includeRoomDimensions;
    private bool wallLengthOverrideArmed;
    private DoorSwingDirection doorPlacementSwingDirection;
    private ArchwayKind archwayPlacementKind;
    private CanvasToolMode activeTool;
    private UnitDisplaySystem unitDisplaySystem;
    /// <summary>
    /// Typed as object, so each selection slot can hold a properties object of any type.
    /// </summary>
    private object selectedElementProperties;
    private object selectedElectricalProperties;
    private object selectedPlumbingProperties;
    private object selectedHvacProperties;
    private bool showDetectedRoomPolygons;
    private Guid? roofSupportTargetId;
    /// <summary>
    /// A pending wire start is held across three fields: element id, point and port name.
    /// </summary>
    private Guid? pendingWireStartElementId;
    private Point2D? pendingWireStartPoint;
    private string pendingWireStartPort;
    private string selectedBreakerPanelPort;
    private Guid? highlightedBreakerPanelCircuitSelectedId;
    private string highlightedBreakerPanelCircuitPort;
    /// <summary>
    /// A null value means no pipe start point is pending.
    /// </summary>
    private Point2D? pendingPipeStartPoint;
    private PlumbingConnectionTarget pendingPipeStartTarget;
    /// <summary>
    /// A null value means no duct start point is pending.
    /// </summary>
    private Point2D? pendingDuctStartPoint;
    private HvacUiConnectionTarget pendingDuctStartTarget;
    private PlumbingFixtureKind plumbingFixtureKind;
    private HvacDuctShape hvacDuctShape;
    private bool hvacDuctIsInsulated;
    private HvacSystemKind hvacSystemKind;
    private CabinetType cabinetType;
    private BuildingLevel activeLevel;
    private bool showLevelAboveUnderlay;
    private bool showLevelBelowUnderlay;
    private VerticalConnectorKind verticalConnectorKind;
    private BuildingLevel verticalConnectorTargetLevel;
    private string lastToolWarning;
    private SymbolDefinition selectedSymbolDefinition;
}
