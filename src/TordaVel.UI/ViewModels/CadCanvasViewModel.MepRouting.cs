/*
 * Runs the canvas tools for building services: it places ceiling lights and fans and plumbing
 * fixtures, routes electrical wires through bends, and draws straight plumbing pipes and HVAC
 * ducts. A drag keeps its progress in the pendingWire*, pendingPipeStart* and pendingDuctStart*
 * fields. Begin methods set those fields, End or Complete methods read them, and the Reset helpers
 * clear them; each of these steps raises change notifications so the preview bindings redraw. Each
 * new element is added through commandHistory.Execute, after which the scene is refreshed and the
 * new element becomes the only selection. Failures that surface as ArgumentException or
 * InvalidOperationException become a ToolPrompt message, and every drag step checks the matching
 * license first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TordaVel.Core.Configuration;
using TordaVel.BuildingModel;
using TordaVel.Drawing;
using TordaVel.Geometry;
using TordaVel.Licensing;
using Microsoft.Extensions.Logging;

namespace TordaVel.UI.ViewModels;

public sealed partial class CadCanvasViewModel : ObservableObject
{
    private void PlaceCeilingElectricalDevice(Point2D worldPoint, CanvasToolMode tool)
    {
        // Any tool other than ElectricalLight gives a ceiling fan fixture, so callers must route
        // only the light and fan tools here.
        ElectricalElementKind kind = tool == CanvasToolMode.ElectricalLight
            ? ElectricalElementKind.LightFixture
            : ElectricalElementKind.CeilingFanFixture;
        // Lights and fans get different fixed placement values, passed by position to
        // ElectricalPlacementData; only the first three and the seventh differ between the two
        // kinds.
        ElectricalPlacementData placement = kind == ElectricalElementKind.LightFixture
            ? new(
                0.1524,
                0.05,
                2.38,
                0.0,
                null,
                null,
                0.1524,
                null)
            : new(
                OneFootMeters,
                0.12,
                2.3,
                0.0,
                null,
                null,
                OneFootMeters,
                null);

        // Uses the snapped point, where the device goes. When rooms
        // overlap, the first containing room wins. Outside all rooms the result is null.
        Point2D position = SnapPoint(worldPoint);
        Room? room = ActiveLevelRooms().FirstOrDefault(
            candidate => candidate.Geometry.Footprint.Contains(position, 1e-9));
        try
        {
            // The service only builds the device and may throw for invalid input; the device
            // enters the document only through the command below.
            ElectricalDevice device = electricalPlacementService.PlaceCeilingFixture(
                position,
                kind,
                DefaultToolFactory.CreateElectricalAssembly(kind),
                DefaultCircuit(),
                placement,
                "user",
                room,
                null);

            // When there is no active level the command receives a null level id.
            commandHistory.Execute(new AddElectricalElementCommand(
                document,
                device,
                "user",
                ActiveLevel?.Id));
            CompleteElectricalPlacement(device);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException)
        {
            // Only these two exception types become a prompt; any other exception propagates to
            // the caller.
            ToolPrompt = $"Electrical placement rejected: {exception.Message}";
        }
    }

    /// <summary>
    /// Returns true only when a drag is now active. It either continues a wire already in progress,
    /// which has a start element and at least one point, or starts a new wire on a connection
    /// target.
    /// </summary>
    public bool BeginWireDrag(Point2D worldPoint)
    {
        if (ActiveTool != CanvasToolMode.ElectricalWire)
        {
            return false;
        }
        if (!EnsureLicensedFeature(LicensedFeature.ElectricalDesign, "Electrical tools"))
        {
            ActiveTool = CanvasToolMode.Select;
            ToolPrompt = "Electrical tools require a different TordaVel license.";
            return false;
        }

        if (pendingWireStartElementId is not null && pendingWirePoints.Count > 0)
        {
            Point2D lastPoint = pendingWirePoints[^1];
            // Pixel tolerance becomes world units by dividing by zoom; for example, 8 pixels at
            // zoom 2 gives 4 world units, so the pick radius shrinks on screen as you zoom in.
            double tolerance = SnapSettings.PixelTolerance / Viewport.Zoom;
            // Pressing near the last route point resumes dragging from it; pendingWireStartPoint
            // moves there so the preview starts at the last bend.
            if (lastPoint.DistanceTo(worldPoint) <= tolerance)
            {
                pendingWireStartPoint = lastPoint;
                PointerWorld = worldPoint;
                OnPropertyChanged(nameof(WirePreviewStart));
                OnPropertyChanged(nameof(WirePreviewEnd));
                ToolPrompt = "Continue dragging the wire; finish on a device or existing wire.";
                return true;
            }

            // A press away from the last point can finish the wire in a single click, but only on
            // a different element and at a point distinct from the last bend.
            ElectricalConnectionTarget? target =
                ResolveElectricalConnection(worldPoint);
            if (target is not null
                && target.ElementId != pendingWireStartElementId
                && target.Point.DistanceTo(lastPoint) > 1e-9)
            {
                // The end point is appended before CompleteWire, so the list holds the start, then
                // any bends, then the end.
                pendingWirePoints.Add(target.Point);
                OnPropertyChanged(nameof(PendingWirePoints));
                // False is returned because the wire is finished by the click and no drag
                // continues.
                CompleteWire(
                    target.ElementId,
                    pendingWirePoints[0],
                    pendingWireStartPort ?? "Electrical",
                    target.Point,
                    target.Port);
                return false;
            }

            // Every other press keeps the pending wire unchanged so the user can retry.
            ToolPrompt = "Continue from the highlighted endpoint, or click a destination device to finish the wire.";
            return false;
        }

        // A new wire needs a connection target; a press on empty space cannot start one.
        ElectricalConnectionTarget? start =
            ResolveElectricalConnection(worldPoint);
        if (start is null)
        {
            ToolPrompt = "Start a wire on an outlet, light, fan, panel, or existing wire.";
            return false;
        }

        pendingWireStartElementId = start.ElementId;
        pendingWireStartPoint = start.Point;
        pendingWireStartPort = start.Port;
        // Clearing here drops any points left over, so the first point in the list is always the
        // start point.
        pendingWirePoints.Clear();
        pendingWirePoints.Add(start.Point);
        OnPropertyChanged(nameof(PendingWirePoints));
        PointerWorld = worldPoint;
        OnPropertyChanged(nameof(WirePreviewStart));
        OnPropertyChanged(nameof(WirePreviewEnd));
        ToolPrompt = "Drag the wire to another device or any point on an existing wire.";
        return true;
    }

    /// <summary>
    /// Called on release. With no target it adds a bend at the raw world point, not a snapped one;
    /// with a valid target it completes the wire.
    /// </summary>
    public void CompleteWireDrag(Point2D worldPoint)
    {
        if (!EnsureLicensedFeature(LicensedFeature.ElectricalDesign, "Electrical tools"))
        {
            ResetPendingWire();
            ActiveTool = CanvasToolMode.Select;
            ToolPrompt = "Electrical tools require a different TordaVel license.";
            return;
        }

        // Without a pending start, such as after a failed BeginWireDrag, the release is ignored.
        if (pendingWireStartElementId is not Guid sourceElementId
            || pendingWireStartPoint is not Point2D sourcePoint)
        {
            return;
        }

        ElectricalConnectionTarget? target =
            ResolveElectricalConnection(worldPoint);
        if (target is null)
        {
            // Only the most recent point is compared; a bend may repeat an earlier point, just not
            // the one right before it.
            if (sourcePoint.DistanceTo(worldPoint) <= 1e-9)
            {
                ToolPrompt = "A wire route point must differ from the previous point.";
                return;
            }
            pendingWirePoints.Add(worldPoint);
            pendingWireStartPoint = worldPoint;
            OnPropertyChanged(nameof(PendingWirePoints));
            OnPropertyChanged(nameof(WirePreviewStart));
            OnPropertyChanged(nameof(WirePreviewEnd));
            // The bend number is the point count minus the start; for example, the points start
            // and one bend give "Wire bend 1".
            ToolPrompt = $"Wire bend {pendingWirePoints.Count - 1} added. Drag from this endpoint toward the next bend or destination.";
            return;
        }

        // Unlike a rejected bend, this case discards the whole pending wire, bends included.
        if (target.ElementId == sourceElementId
            || target.Point.DistanceTo(sourcePoint) <= 1e-9)
        {
            ToolPrompt = "A wire must connect two different electrical elements at distinct points.";
            ResetPendingWire();
            return;
        }

        pendingWirePoints.Add(target.Point);
        OnPropertyChanged(nameof(PendingWirePoints));
        CompleteWire(
            target.ElementId,
            pendingWirePoints[0],
            pendingWireStartPort ?? "Electrical",
            target.Point,
            target.Port);
    }

    /// <summary>
    /// The start element comes from pendingWireStartElementId, and the full route comes from
    /// pendingWirePoints. Both callers append the end point first, so a valid call always has at
    /// least two points.
    /// </summary>
    private void CompleteWire(
        Guid endId,
        Point2D startPoint,
        string startPort,
        Point2D endPoint,
        string endPort)
    {
        if (pendingWireStartElementId is not Guid startId
            || pendingWirePoints.Count < 2)
        {
            ToolPrompt = "A completed wire requires two electrical connections.";
            return;
        }

        try
        {
            ElectricalElement start =
                document.Get<ElectricalElement>(startId);
            ElectricalElement end =
                document.Get<ElectricalElement>(endId);
            // Both ends must resolve to a single level; the message is the one used when their
            // levels differ.
            Guid? connectionLevelId = ResolveConnectionLevel(
                start,
                end,
                "Electrical wires cannot connect elements on different levels.");
            // The wire takes the start element's circuit and the electrical assembly for the Wire
            // kind.
            ElectricalWire wire = electricalPlacementService.CreateWire(
                start,
                startPoint,
                startPort,
                end,
                endPoint,
                endPort,
                pendingWirePoints,
                DefaultToolFactory.CreateElectricalAssembly(
                    ElectricalElementKind.Wire),
                start.Circuit,
                "user",
                0.0,
                null);
            commandHistory.Execute(new AddElectricalElementCommand(
                document,
                wire,
                "user",
                connectionLevelId));
            // ResetPendingWire runs only after a successful add; after a rejection the pending
            // points stay in the list, including the appended end point.
            ResetPendingWire();
            CompleteElectricalPlacement(wire);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = $"Wire creation rejected: {exception.Message}";
        }
    }

    /// <summary>
    /// Shared finish for devices and wires: it refreshes the scene, selects only the new element,
    /// updates selection-dependent commands and reports the lowercased element name.
    /// </summary>
    private void CompleteElectricalPlacement(ElectricalElement element)
    {
        RefreshScene();
        SelectedElementIds = new HashSet<Guid> { element.Id };
        NotifySelectionCommands();
        ToolPrompt = $"Created {element.Name.ToLowerInvariant()}.";
    }

    /// <summary>
    /// Clears all four pieces of pending wire state together so no partial start is left to be
    /// reused by BeginWireDrag.
    /// </summary>
    private void ResetPendingWire()
    {
        pendingWireStartElementId = null;
        pendingWireStartPoint = null;
        pendingWireStartPort = null;
        pendingWirePoints.Clear();
        OnPropertyChanged(nameof(PendingWirePoints));
        OnPropertyChanged(nameof(WirePreviewStart));
        OnPropertyChanged(nameof(WirePreviewEnd));
    }

    /// <summary>
    /// The start attaches to a plumbing connection within tolerance if there is one, or otherwise
    /// falls back to the general snapped point. The target, or null, is kept so EndPipeDrag can
    /// connect the pipe to it.
    /// </summary>
    public void BeginPipeDrag(Point2D worldPoint)
    {
        if (!IsPlumbingPipeTool(ActiveTool))
        {
            return;
        }
        if (!EnsureLicensedFeature(LicensedFeature.PlumbingDesign, "Plumbing tools"))
        {
            ActiveTool = CanvasToolMode.Select;
            ToolPrompt = "Plumbing tools require a different TordaVel license.";
            return;
        }

        PlumbingConnectionTarget? target = ResolvePlumbingConnection(worldPoint);
        pendingPipeStartTarget = target;
        pendingPipeStartPoint = target?.ConnectionPoint ?? SnapPoint(worldPoint);
        OnPropertyChanged(nameof(PipePreviewStart));
        OnPropertyChanged(nameof(PipePreviewEnd));
        ToolPrompt = target is null
            ? "Pipe start set. Drag to the endpoint."
            : "Pipe attached at the selected plumbing connection. Drag to the endpoint.";
    }

    /// <summary>
    /// Builds a fixture entirely from the text inputs. Every parse failure throws
    /// InvalidOperationException, which the catch below turns into a prompt, so nothing is placed
    /// unless every input parses.
    /// </summary>
    private void PlacePlumbingFixture(Point2D worldPoint)
    {
        try
        {
            // Lengths are read in the display unit system: Imperial display uses the architectural
            // parser, and any other display uses metric.
            DimensionUnitSystem units = UnitDisplaySystem == UnitDisplaySystem.Imperial
                ? DimensionUnitSystem.Architectural
                : DimensionUnitSystem.Metric;
            if (!MeasurementInputParser.TryParse(
                    PlumbingFixtureWidthInput,
                    units,
                    out double width)
                || !MeasurementInputParser.TryParse(
                    PlumbingFixtureDepthInput,
                    units,
                    out double depth)
                || !MeasurementInputParser.TryParse(
                    PlumbingFixtureHeightInput,
                    units,
                    out double height))
            {
                throw new InvalidOperationException(
                    "Fixture width, depth, and height must be positive lengths.");
            }
            // The base elevation uses the signed parser, while the sizes use TryParse. It is typed
            // above the active level and stored absolute.
            if (!MeasurementInputParser.TryParseSigned(
                    PlumbingFixtureBaseElevationInput,
                    units,
                    out double baseElevation))
            {
                throw new InvalidOperationException(
                    "Fixture base elevation must be a valid length.");
            }
            // Rotation is read in invariant culture, in degrees.
            if (!TryInvariantNumber(
                    PlumbingFixtureRotationInput,
                    out double rotation))
            {
                throw new InvalidOperationException(
                    "Fixture rotation must be a finite number of degrees.");
            }
            if (!TryInvariantNonNegative(
                    PlumbingSupplyFixtureUnitsInput,
                    out double supplyUnits)
                || !TryInvariantNonNegative(
                    PlumbingDrainageFixtureUnitsInput,
                    out double drainageUnits))
            {
                throw new InvalidOperationException(
                    "Fixture-unit values must be non-negative numbers.");
            }

            Point2D position = SnapPoint(worldPoint);
            PlumbingFixtureData data = new(
                PlumbingFixtureKind,
                supplyUnits,
                drainageUnits,
                PlumbingRequiresColdWater,
                PlumbingRequiresHotWater,
                PlumbingRequiresDrain,
                PlumbingRequiresVent);
            PlumbingFixture fixture = plumbingPlacementService.PlaceFixture(
                PlumbingFixtureName(PlumbingFixtureKind),
                new PlumbingFixtureGeometry(
                    position,
                    width,
                    depth,
                    baseElevation + (ActiveLevel?.ElevationMeters ?? 0),
                    height,
                    rotation),
                data,
                DefaultToolFactory.CreatePlumbingAssembly(PlumbingFixtureKind),
                "user");
            // This command takes the level id before the "user" argument, the reverse of
            // AddElectricalElementCommand.
            commandHistory.Execute(new AddElementCommand(
                document,
                fixture,
                ActiveLevel?.Id,
                "user"));
            RefreshScene();
            SelectedElementIds = new HashSet<Guid> { fixture.Id };
            NotifySelectionCommands();
            ToolPrompt = $"Placed {fixture.Name.ToLowerInvariant()}.";
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = $"Fixture placement rejected: {exception.Message}";
        }
    }

    /// <summary>
    /// Finishes a straight two-point pipe. It does nothing unless a pipe tool is active and
    /// BeginPipeDrag set a start; the end snaps the same way as the start.
    /// </summary>
    public void EndPipeDrag(Point2D worldPoint)
    {
        if (!IsPlumbingPipeTool(ActiveTool)
            || pendingPipeStartPoint is not Point2D start)
        {
            return;
        }
        if (!EnsureLicensedFeature(LicensedFeature.PlumbingDesign, "Plumbing tools"))
        {
            ResetPendingPipe();
            ActiveTool = CanvasToolMode.Select;
            ToolPrompt = "Plumbing tools require a different TordaVel license.";
            return;
        }

        PlumbingConnectionTarget? endTarget = ResolvePlumbingConnection(worldPoint);
        Point2D end = endTarget?.ConnectionPoint ?? SnapPoint(worldPoint);
        // A zero-length pipe is rejected before any input is parsed.
        if (start.DistanceTo(end) <= 1e-9)
        {
            ResetPendingPipe();
            ToolPrompt = "Pipe creation rejected: start and end must be different.";
            return;
        }

        try
        {
            DimensionUnitSystem units = UnitDisplaySystem == UnitDisplaySystem.Imperial
                ? DimensionUnitSystem.Architectural
                : DimensionUnitSystem.Metric;
            // The diameter gets an explicit check above 1e-9 on top of the parser, so a zero
            // diameter is rejected here.
            if (!MeasurementInputParser.TryParse(
                    PlumbingDiameterInput,
                    units,
                    out double diameter)
                || diameter <= 1e-9)
            {
                throw new InvalidOperationException(
                    "Nominal diameter must be a positive length.");
            }
            if (!MeasurementInputParser.TryParseSigned(
                    PlumbingStartElevationInput,
                    units,
                    out double startElevation)
                || !MeasurementInputParser.TryParseSigned(
                    PlumbingEndElevationInput,
                    units,
                    out double endElevation))
            {
                // Elevation is required; no implicit zero fallback.
                throw new InvalidOperationException(
                    "Start and end elevations must be valid lengths.");
            }
            // Flow and pressure are plain invariant-culture numbers, not lengths. For example,
            // "NaN" parses but fails IsFinite, and "1,5" fails because NumberStyles.Float does not
            // allow a comma.
            if (!double.TryParse(
                    PlumbingFlowInput,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out double flow)
                || !double.IsFinite(flow)
                || flow < 0)
            {
                throw new InvalidOperationException(
                    "Design flow must be a non-negative number.");
            }
            if (!double.TryParse(
                    PlumbingPressureInput,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out double pressure)
                || !double.IsFinite(pressure)
                || pressure < 0)
            {
                throw new InvalidOperationException(
                    "Design pressure must be a non-negative number.");
            }

            // The earlier IsPlumbingPipeTool guard keeps this from throwing.
            PlumbingSystemKind system = PlumbingSystemForTool(ActiveTool);
            PlumbingSystemData data = new(
                system,
                flow,
                pressure,
                false);
            // The level is resolved before the command is executed, outside the model change.
            Guid? levelId = ResolveConnectionLevel(
                pendingPipeStartTarget,
                endTarget,
                "Plumbing pipes cannot connect elements on different levels.");
            // The pipe is captured from inside the command lambda; selection is set only if the
            // lambda assigned it.
            PlumbingPipe? pipe = null;
            commandHistory.Execute(new DelegateModelCommand(
                document,
                "Draw plumbing pipe",
                model =>
                {
                    // The pipe is created inside the command with the model it is given, and it is
                    // connected to whichever start and end targets were found.
                    pipe = plumbingPlacementService.AddConnectedPipe(
                        model,
                        $"{PlumbingSystemName(system)} Pipe",
                        [start, end],
                        startElevation,
                        endElevation,
                        diameter,
                        data,
                        DefaultToolFactory.CreatePlumbingAssembly(
                            PlumbingFixtureKind.Sink),
                        "user",
                        pendingPipeStartTarget,
                        endTarget);
                    // Level assignment runs in the same command, so one undo step covers both the
                    // pipe and its level.
                    AssignElementLevelIfKnown(
                        model,
                        pipe,
                        levelId,
                        "user");
                }));
            RefreshScene();
            if (pipe is not null)
            {
                SelectedElementIds = new HashSet<Guid> { pipe.Id };
            }
            NotifySelectionCommands();
            // The reported length is the plan distance between the two points and ignores any
            // difference between start and end elevation.
            ToolPrompt = $"Created {PlumbingSystemName(system).ToLowerInvariant()} pipe {CoordinateFormat.Format(start.DistanceTo(end))}.";
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = $"Pipe creation rejected: {exception.Message}";
        }
        finally
        {
            // This runs on success, on a rejection and on any escaping exception, so each release
            // ends the pending pipe.
            ResetPendingPipe();
        }
    }

    /// <summary>
    /// When no pipe is pending, it returns without touching the prompt.
    /// </summary>
    public void CancelPipeDrag()
    {
        if (pendingPipeStartPoint is null)
        {
            return;
        }

        ResetPendingPipe();
        ToolPrompt = "Plumbing pipe routing cancelled.";
    }

    /// <summary>
    /// Clears the point and the target together, so a start target never outlives its start point.
    /// </summary>
    private void ResetPendingPipe()
    {
        pendingPipeStartPoint = null;
        pendingPipeStartTarget = null;
        OnPropertyChanged(nameof(PipePreviewStart));
        OnPropertyChanged(nameof(PipePreviewEnd));
    }

    /// <summary>
    /// Finds where a pipe of the active system would attach near a point. Candidates are
    /// same-system pipe segments, which give a "Branch" port, and fixtures that need that system,
    /// and each must lie within the pixel tolerance. Returns null if the tool is not a pipe tool or
    /// no candidate is within tolerance.
    /// </summary>
    private PlumbingConnectionTarget? ResolvePlumbingConnection(Point2D point)
    {
        if (!IsPlumbingPipeTool(ActiveTool))
        {
            return null;
        }

        PlumbingSystemKind system = PlumbingSystemForTool(ActiveTool);
        double tolerance = SnapSettings.PixelTolerance / Viewport.Zoom;
        List<(PlumbingConnectionTarget Target, double Distance, int EndRank)>
            candidates = [];
        foreach (PlumbingElement plumbing in
            ActiveEditableElements().OfType<PlumbingElement>())
        {
            switch (plumbing)
            {
                case PlumbingPipe pipe when pipe.System.SystemKind == system:
                    // Consecutive geometry points are paired into segments; for example, points A,
                    // B and C give segments AB and BC, and a pipe with one point gives none.
                    foreach (LineSegment segment in pipe.Geometry.Points.Zip(
                        pipe.Geometry.Points.Skip(1),
                        (first, second) => new LineSegment(first, second)))
                    {
                        Point2D projected = segment.Project(point);
                        double distance = projected.DistanceTo(point);
                        if (distance <= tolerance)
                        {
                            // EndRank is 1 only when the projection falls strictly inside a
                            // segment; a projection onto a segment end gets 0, like fixtures.
                            candidates.Add((
                                new PlumbingConnectionTarget(
                                    pipe.Id,
                                    "Branch",
                                    projected),
                                distance,
                                segment.Start.DistanceTo(projected) > 1e-9
                                    && segment.End.DistanceTo(projected) > 1e-9
                                    ? 1
                                    : 0));
                        }
                    }
                    break;
                case PlumbingFixture fixture
                    when TryFixturePort(fixture.Fixture, system, out string port):
                    Point2D projectedPoint = fixture.Geometry.Footprint.Contains(point, 1e-9)
                        ? point
                        : fixture.Geometry.Footprint.Project(point);
                    double distanceToFixture = projectedPoint.DistanceTo(point);
                    if (distanceToFixture <= tolerance)
                    {
                        candidates.Add((
                            new PlumbingConnectionTarget(
                                fixture.Id,
                                port,
                                projectedPoint),
                            distanceToFixture,
                            0));
                    }
                    break;
            }
        }

        // Rank sorts first, so an endpoint or fixture beats any mid-segment point. For example, an
        // endpoint 3 units away wins over a mid-segment point 1 unit away. Ties keep enumeration
        // order because OrderBy is stable.
        return candidates
            .OrderBy(candidate => candidate.EndRank)
            .ThenBy(candidate => candidate.Distance)
            .Select(candidate => candidate.Target)
            .FirstOrDefault();
    }

    /// <summary>
    /// A plumbing target takes priority over general snapping and is reported as an Endpoint snap
    /// carrying the element id; otherwise the snap service result is used.
    /// </summary>
    private SnapCandidate? ResolvePlumbingSnap(Point2D point)
    {
        PlumbingConnectionTarget? target = ResolvePlumbingConnection(point);
        return target is null
            ? snapService.FindSnap(Scene, point, Viewport.Zoom, SnapSettings)
            : new SnapCandidate(
                target.ConnectionPoint,
                ObjectSnapKind.Endpoint,
                ElementId: target.ElementId);
    }

    /// <summary>
    /// Gives a port name only when the fixture requires the requested system; otherwise it returns
    /// false with an empty port, which makes the fixture case in ResolvePlumbingConnection skip
    /// that fixture.
    /// </summary>
    private static bool TryFixturePort(
        PlumbingFixtureData fixture,
        PlumbingSystemKind system,
        out string port)
    {
        port = system switch
        {
            PlumbingSystemKind.ColdWater when fixture.RequiresColdWater => "ColdWater",
            PlumbingSystemKind.HotWater when fixture.RequiresHotWater => "HotWater",
            PlumbingSystemKind.DrainWaste when fixture.RequiresDrain => "Drain",
            PlumbingSystemKind.Vent when fixture.RequiresVent => "Vent",
            _ => "",
        };
        return port.Length > 0;
    }

    private static bool IsPlumbingPipeTool(CanvasToolMode tool) =>
        tool is CanvasToolMode.PlumbingColdWater
            or CanvasToolMode.PlumbingHotWater
            or CanvasToolMode.PlumbingDrainWaste
            or CanvasToolMode.PlumbingVent;

    /// <summary>
    /// Throws for any tool outside the four pipe tools, so callers check IsPlumbingPipeTool first.
    /// </summary>
    private static PlumbingSystemKind PlumbingSystemForTool(CanvasToolMode tool) =>
        tool switch
        {
            CanvasToolMode.PlumbingColdWater => PlumbingSystemKind.ColdWater,
            CanvasToolMode.PlumbingHotWater => PlumbingSystemKind.HotWater,
            CanvasToolMode.PlumbingDrainWaste => PlumbingSystemKind.DrainWaste,
            CanvasToolMode.PlumbingVent => PlumbingSystemKind.Vent,
            _ => throw new ArgumentOutOfRangeException(nameof(tool)),
        };

    /// <summary>
    /// Display names used in pipe names and prompts; any other kind falls back to its enum name.
    /// </summary>
    private static string PlumbingSystemName(PlumbingSystemKind system) => system switch
    {
        PlumbingSystemKind.ColdWater => "Cold Water",
        PlumbingSystemKind.HotWater => "Hot Water",
        PlumbingSystemKind.DrainWaste => "Drain/Waste",
        PlumbingSystemKind.Vent => "Vent",
        _ => system.ToString(),
    };

    /// <summary>
    /// Fixture display names, with the enum name as the fallback for any kind not listed.
    /// </summary>
    private static string PlumbingFixtureName(PlumbingFixtureKind kind) => kind switch
    {
        PlumbingFixtureKind.Sink => "Sink",
        PlumbingFixtureKind.Toilet => "Toilet",
        PlumbingFixtureKind.Bathtub => "Bathtub",
        PlumbingFixtureKind.Shower => "Shower",
        PlumbingFixtureKind.WaterHeater => "Water Heater",
        PlumbingFixtureKind.HoseBib => "Hose Bib",
        PlumbingFixtureKind.FloorDrain => "Floor Drain",
        PlumbingFixtureKind.Cleanout => "Cleanout",
        _ => kind.ToString(),
    };

    /// <summary>
    /// Works like BeginPipeDrag: the start attaches to an HVAC connection if one resolves near the
    /// point, or otherwise to the snapped point, and the target is kept for EndDuctDrag.
    /// </summary>
    public void BeginDuctDrag(Point2D worldPoint)
    {
        if (!IsHvacDuctTool(ActiveTool))
        {
            return;
        }
        if (!EnsureLicensedFeature(LicensedFeature.HvacDesign, "HVAC tools"))
        {
            ActiveTool = CanvasToolMode.Select;
            ToolPrompt = "HVAC tools require a different TordaVel license.";
            return;
        }

        HvacUiConnectionTarget? target = ResolveHvacConnection(worldPoint);
        pendingDuctStartTarget = target;
        pendingDuctStartPoint = target?.ConnectionPoint ?? SnapPoint(worldPoint);
        OnPropertyChanged(nameof(DuctPreviewStart));
        OnPropertyChanged(nameof(DuctPreviewEnd));
        ToolPrompt = target is null
            ? "Duct start set. Drag to the endpoint."
            : "Duct attached at the selected HVAC connection. Drag to the endpoint.";
    }

    /// <summary>
    /// Finishes a straight two-point duct. It only acts when an HVAC duct tool is active and a
    /// start was set by BeginDuctDrag.
    /// </summary>
    public void EndDuctDrag(Point2D worldPoint)
    {
        if (!IsHvacDuctTool(ActiveTool)
            || pendingDuctStartPoint is not Point2D start)
        {
            return;
        }
        if (!EnsureLicensedFeature(LicensedFeature.HvacDesign, "HVAC tools"))
        {
            ResetPendingDuct();
            ActiveTool = CanvasToolMode.Select;
            ToolPrompt = "HVAC tools require a different TordaVel license.";
            return;
        }

        // The start target is copied to a local so the command lambda does not read
        // pendingDuctStartTarget, which the finally block clears.
        HvacUiConnectionTarget? startTarget = pendingDuctStartTarget;
        HvacUiConnectionTarget? endTarget = ResolveHvacConnection(worldPoint);
        Point2D end = endTarget?.ConnectionPoint ?? SnapPoint(worldPoint);
        // A zero-length duct is rejected before any input is parsed, and the pending start is
        // cleared.
        if (start.DistanceTo(end) <= 1e-9)
        {
            ResetPendingDuct();
            ToolPrompt = "Duct creation rejected: start and end must be different.";
            return;
        }

        try
        {
            DimensionUnitSystem units = UnitDisplaySystem == UnitDisplaySystem.Imperial
                ? DimensionUnitSystem.Architectural
                : DimensionUnitSystem.Metric;
            // Width, height and diameter are all parsed whatever the shape, so a bad entry in any
            // one of them rejects the duct.
            if (!MeasurementInputParser.TryParse(HvacDuctWidthInput, units, out double width)
                || !MeasurementInputParser.TryParse(HvacDuctHeightInput, units, out double height)
                || !MeasurementInputParser.TryParse(HvacDuctDiameterInput, units, out double diameter))
            {
                throw new InvalidOperationException(
                    "Duct width, height, and diameter must be positive lengths.");
            }
            if (!MeasurementInputParser.TryParseSigned(HvacDuctStartElevationInput, units, out double startElevation)
                || !MeasurementInputParser.TryParseSigned(HvacDuctEndElevationInput, units, out double endElevation))
            {
                throw new InvalidOperationException(
                    "Start and end elevations must be valid lengths.");
            }

            HvacAirPathKind airPath = HvacAirPathForTool(ActiveTool);
            HvacDuctShape shape = HvacDuctShape;
            // Airflow and the system reference come from helper readers that are not inside this
            // try's input checks, but any ArgumentException or InvalidOperationException they
            // throw is still caught below.
            HvacDuctData data = new(airPath, shape, ReadHvacAirflow(), HvacDuctIsInsulated);
            HvacSystemReference system = ReadHvacSystemReference();
            Guid? levelId = ResolveHvacConnectionLevel(
                startTarget,
                endTarget,
                "HVAC ducts cannot connect elements on different levels.");
            DuctRun? duct = null;
            commandHistory.Execute(new DelegateModelCommand(
                document,
                "Draw HVAC duct",
                model =>
                {
                    // The UI targets are converted to model targets by the local function below
                    // before the service connects the duct.
                    duct = hvacPlacementService.AddConnectedDuct(
                        model,
                        $"{HvacAirPathName(airPath)} Duct",
                        [start, end],
                        startElevation,
                        endElevation,
                        shape,
                        width,
                        height,
                        diameter,
                        data,
                        DefaultToolFactory.CreateHvacAssembly(),
                        "user",
                        system,
                        ToModelTarget(startTarget),
                        ToModelTarget(endTarget));
                    // Level assignment shares the duct's command, so one undo step covers both.
                    AssignElementLevelIfKnown(model, duct, levelId, "user");
                }));
            RefreshScene();
            if (duct is not null)
            {
                SelectedElementIds = new HashSet<Guid> { duct.Id };
            }
            NotifySelectionCommands();
            // As with pipes, the length in the prompt is the plan distance between the two points.
            ToolPrompt = $"Created {HvacAirPathName(airPath).ToLowerInvariant()} duct {CoordinateFormat.Format(start.DistanceTo(end))}.";
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = $"Duct creation rejected: {exception.Message}";
        }
        finally
        {
            // As with a pipe, the pending duct is cleared after every attempt.
            ResetPendingDuct();
        }

        // Null stays null; otherwise the element id, port and connection point are copied into the
        // model's target type.
        static HvacConnectionTarget? ToModelTarget(HvacUiConnectionTarget? target) =>
            target is null ? null : new HvacConnectionTarget(target.ElementId, target.Port, target.ConnectionPoint);
    }

    /// <summary>
    /// With no pending duct this returns at once and leaves the prompt as it is.
    /// </summary>
    public void CancelDuctDrag()
    {
        if (pendingDuctStartPoint is null)
        {
            return;
        }

        ResetPendingDuct();
        ToolPrompt = "HVAC duct routing cancelled.";
    }

    /// <summary>
    /// Clears the point and the target together and notifies both preview properties so the duct
    /// preview disappears.
    /// </summary>
    private void ResetPendingDuct()
    {
        pendingDuctStartPoint = null;
        pendingDuctStartTarget = null;
        OnPropertyChanged(nameof(DuctPreviewStart));
        OnPropertyChanged(nameof(DuctPreviewEnd));
    }
}
