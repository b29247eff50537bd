/*
 * Resolves what a canvas click at a world point connects to while drawing HVAC ducts or electrical
 * wires, snaps the cursor to those targets, and places doors, windows and archways on walls. The
 * connection resolvers turn a screen-pixel tolerance into world units by dividing by zoom, gather
 * every editable element within that reach, and rank the candidates by priority first and distance
 * second. The snap methods wrap the winning target, and the HVAC snap falls back to the general
 * snap service. Smaller helpers map tool modes to air paths and port names, derive repeatable
 * system ids, parse invariant-culture numbers and fill plumbing fixture defaults. Opening
 * placement hit-tests a wall, validates the inputs and the wall height, then runs one undoable
 * command and selects the new opening.
 */
using TordaVel.BuildingModel;
using TordaVel.Drawing;
using TordaVel.Geometry;

namespace TordaVel.UI.ViewModels;

public sealed partial class CadCanvasViewModel : ObservableObject
{
    /// <summary>
    /// Returns null unless a duct tool is active. Ducts count only on the tool's own air path. A
    /// lower priority always wins, so a duct vertex or a device (priority 0) beats a mid-segment
    /// branch (priority 1) even when the branch is closer.
    /// </summary>
    private HvacUiConnectionTarget? ResolveHvacConnection(Point2D point)
    {
        if (!IsHvacDuctTool(ActiveTool))
        {
            return null;
        }

        HvacAirPathKind airPath = HvacAirPathForTool(ActiveTool);
        // Converts the pixel tolerance into world units, so the reach shrinks as you zoom in; for
        // example, 10 pixels at zoom 2 gives 5 units.
        double tolerance = SnapSettings.PixelTolerance / Viewport.Zoom;
        List<(HvacUiConnectionTarget Target, double Distance, int Priority)> candidates =
        [
        ];
        foreach (HvacElement element in ActiveEditableElements().OfType<HvacElement>())
        {
            switch (element)
            {
                case DuctRun duct when duct.Duct.AirPath == airPath:
                    // Zip pairs each point with the next, so n points give n−1 segments and a run
                    // with fewer than two points contributes nothing.
                    foreach (LineSegment segment in duct.Geometry.Points.Zip(duct.Geometry.Points.Skip(1), static (first, second) => new LineSegment(first, second)))
                    {
                        Point2D projection = segment.Project(point);
                        double distance = projection.DistanceTo(point);
                        if (distance <= tolerance)
                        {
                            // Priority is 0 when the projection lands on a segment end within
                            // 1e-9, so vertices outrank branch points in the middle of a segment.
                            candidates.Add((
                                new HvacUiConnectionTarget(duct.Id, "Branch", projection),
                                distance,
                                projection.DistanceTo(segment.Start) <= 1e-9 || projection.DistanceTo(segment.End) <= 1e-9 ? 0 : 1));
                        }
                    }
                    break;
                // Registers match only when their air path agrees with the tool's. Otherwise, and
                // for ducts on another path, no case applies and the element is skipped.
                case SupplyRegister when airPath == HvacAirPathKind.Supply:
                case ReturnRegister when airPath == HvacAirPathKind.Return:
                case AirHandler:
                case Condenser:
                case Thermostat:
                case HvacZone:
                    Polygon? footprint = element.Geometry switch
                    {
                        HvacDeviceGeometry device => device.Footprint,
                        HvacZoneGeometry zone => zone.Footprint,
                        _ => null,
                    };
                    if (footprint is not null)
                    {
                        // A click inside the footprint connects at the click itself with distance
                        // 0; a click outside connects at the footprint's projection of the point.
                        Point2D candidate = footprint.Contains(point, 1e-9) ? point : footprint.Project(point);
                        double distance = candidate.DistanceTo(point);
                        if (distance <= tolerance)
                        {
                            candidates.Add((new HvacUiConnectionTarget(element.Id, HvacPortName(element, airPath), candidate), distance, 0));
                        }
                    }
                    break;
            }
        }

        // The sort is stable, so ties on priority and distance keep element enumeration order; an
        // empty list yields null.
        return candidates
            .OrderBy(static candidate => candidate.Priority)
            .ThenBy(static candidate => candidate.Distance)
            .Select(static candidate => candidate.Target)
            .FirstOrDefault();
    }

    /// <summary>
    /// An HVAC connection wins as a Nearest snap carrying its element id. With no such connection,
    /// including when no duct tool is active, the general snap service decides.
    /// </summary>
    private SnapCandidate? ResolveHvacSnap(Point2D point)
    {
        HvacUiConnectionTarget? target = ResolveHvacConnection(point);
        if (target is not null)
        {
            return new SnapCandidate(
                target.ConnectionPoint,
                ObjectSnapKind.Nearest,
                ElementId: target.ElementId);
        }

        return snapService.FindSnap(Scene, point, Viewport.Zoom, SnapSettings);
    }

    /// <summary>
    /// Throws the caller's message only when both ends have known, different levels. Otherwise it
    /// picks the first end's level, then the second's, then the active level, which may be null.
    /// For example, a free start point and an end on level A give A.
    /// </summary>
    private Guid? ResolveHvacConnectionLevel(
        HvacUiConnectionTarget? first,
        HvacUiConnectionTarget? second,
        string mixedLevelMessage)
    {
        Guid? firstLevelId = LevelForHvacConnectionTarget(first);
        Guid? secondLevelId = LevelForHvacConnectionTarget(second);
        if (firstLevelId.HasValue
            && secondLevelId.HasValue
            && firstLevelId.Value != secondLevelId.Value)
        {
            throw new InvalidOperationException(mixedLevelMessage);
        }

        return firstLevelId ?? secondLevelId ?? ActiveLevel?.Id;
    }

    /// <summary>
    /// A null target means a free point with no level. A target whose element was removed after it
    /// was picked throws instead.
    /// </summary>
    private Guid? LevelForHvacConnectionTarget(HvacUiConnectionTarget? target)
    {
        if (target is null)
        {
            return null;
        }

        if (!document.Contains(target.ElementId))
        {
            throw new InvalidOperationException("The selected HVAC connection no longer exists.");
        }

        return document.Get(target.ElementId).LevelId;
    }

    private static bool IsHvacDuctTool(CanvasToolMode tool) =>
        tool is CanvasToolMode.HvacSupplyDuct
            or CanvasToolMode.HvacReturnDuct
            or CanvasToolMode.HvacExhaustDuct
            or CanvasToolMode.HvacFreshAirDuct;

    private static bool IsHvacDevicePlacementTool(CanvasToolMode tool) =>
        tool is CanvasToolMode.HvacSupplyRegister
            or CanvasToolMode.HvacReturnRegister
            or CanvasToolMode.HvacAirHandler
            or CanvasToolMode.HvacCondenser
            or CanvasToolMode.HvacThermostat;

    /// <summary>
    /// Throws for any non-duct tool, so callers must check IsHvacDuctTool first, as
    /// ResolveHvacConnection does.
    /// </summary>
    private static HvacAirPathKind HvacAirPathForTool(CanvasToolMode tool) =>
        tool switch
        {
            CanvasToolMode.HvacSupplyDuct => HvacAirPathKind.Supply,
            CanvasToolMode.HvacReturnDuct => HvacAirPathKind.Return,
            CanvasToolMode.HvacExhaustDuct => HvacAirPathKind.Exhaust,
            CanvasToolMode.HvacFreshAirDuct => HvacAirPathKind.FreshAir,
            _ => throw new ArgumentOutOfRangeException(nameof(tool)),
        };

    /// <summary>
    /// Unrecognised values fall back to the enum's own name.
    /// </summary>
    private static string HvacAirPathName(HvacAirPathKind airPath) =>
        airPath switch
        {
            HvacAirPathKind.Supply => "Supply",
            HvacAirPathKind.Return => "Return",
            HvacAirPathKind.Exhaust => "Exhaust",
            HvacAirPathKind.FreshAir => "Fresh Air",
            _ => airPath.ToString(),
        };

    /// <summary>
    /// The air handler port uses the enum name rather than the display name, so FreshAir gives
    /// "FreshAirPlenum", not "Fresh Air Plenum".
    /// </summary>
    private static string HvacPortName(HvacElement element, HvacAirPathKind airPath) =>
        element switch
        {
            SupplyRegister => "SupplyNeck",
            ReturnRegister => "ReturnNeck",
            AirHandler => $"{airPath}Plenum",
            Condenser => "RefrigerantOrAirConnection",
            Thermostat => "Control",
            HvacZone => "ZoneBoundary",
            _ => "HVAC",
        };

    /// <summary>
    /// Takes the first 16 bytes of a SHA-256 of "kind:NAME" with the name trimmed and upper-cased,
    /// so " main " and "Main" of the same kind map to the same Guid while different kinds never
    /// share the hashed text.
    /// </summary>
    private static Guid StableHvacSystemId(string name, HvacSystemKind kind)
    {
        byte[] hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"{kind}:{name.Trim().ToUpperInvariant()}"));
        Span<byte> guidBytes = stackalloc byte[16];
        hash.AsSpan(0, 16).CopyTo(guidBytes);
        return new Guid(guidBytes);
    }

    /// <summary>
    /// NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding spaces, but
    /// no thousands separators. IsFinite then rejects "NaN" and "Infinity", which would otherwise
    /// parse.
    /// </summary>
    private static bool TryInvariantNumber(string text, out double value)
    {
        return double.TryParse(
                text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out value)
            && double.IsFinite(value);
    }

    /// <summary>
    /// When this returns false the out value may still hold a parsed negative number, so callers
    /// should only use it on success.
    /// </summary>
    private static bool TryInvariantNonNegative(string text, out double value)
    {
        return TryInvariantNumber(text, out value) && value >= 0;
    }

    /// <summary>
    /// Tuple order is width, depth, height and base elevation, then supply and drainage fixture
    /// units, then the cold, hot, drain and vent flags. An unknown kind throws before any input is
    /// changed.
    /// </summary>
    private void ApplyPlumbingFixtureDefaults(PlumbingFixtureKind kind)
    {
        var defaults = kind switch
        {
            PlumbingFixtureKind.Sink => (0.61, 0.51, 0.2, 0.86, 1.5d, 2d, true, true, true, true),
            PlumbingFixtureKind.Toilet => (0.71, 0.41, 0.76, 0, 2.5d, 3d, true, false, true, true),
            PlumbingFixtureKind.Bathtub => (1.52, 0.76, 0.56, 0, 2d, 2d, true, true, true, true),
            PlumbingFixtureKind.Shower => (0.91, 0.91, 0.1, 0, 2d, 2d, true, true, true, true),
            PlumbingFixtureKind.WaterHeater => (0.61, 0.61, 1.52, 0, 3d, 0, true, true, false, false),
            PlumbingFixtureKind.HoseBib => (0.15, 0.1, 0.15, 0.46, 2.5d, 0, true, false, false, false),
            PlumbingFixtureKind.FloorDrain => (0.15, 0.15, 0.05, 0, 0, 2, false, false, true, true),
            PlumbingFixtureKind.Cleanout => (0.15, 0.15, 0.1, 0, 0, 0, false, false, true, false),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
        PlumbingFixtureWidthInput = CoordinateFormat.Format(defaults.Item1);
        PlumbingFixtureDepthInput = CoordinateFormat.Format(defaults.Item2);
        PlumbingFixtureHeightInput = CoordinateFormat.Format(defaults.Item3);
        PlumbingFixtureBaseElevationInput = CoordinateFormat.Format(defaults.Item4);
        // "0.###" drops trailing zeros, so 1.5 shows as "1.5", 2 as "2" and 0 as "0".
        PlumbingSupplyFixtureUnitsInput = defaults.Item5.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        PlumbingDrainageFixtureUnitsInput = defaults.Item6.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        PlumbingRequiresColdWater = defaults.Item7;
        PlumbingRequiresHotWater = defaults.Item8;
        PlumbingRequiresDrain = defaults.Item9;
        PlumbingRequiresVent = defaults.Item10;
    }

    /// <summary>
    /// Priorities rank panel nodes (0) ahead of device centres (1) and wire segments (2). Unlike
    /// the HVAC resolver, this one does not check the active tool.
    /// </summary>
    private ElectricalConnectionTarget? ResolveElectricalConnection(Point2D point)
    {
        double tolerance = SnapSettings.PixelTolerance / Viewport.Zoom;
        List<(ElectricalConnectionTarget Target, double Distance, int Priority)> candidates = [];
        foreach (ElectricalElement electrical in ActiveEditableElements().OfType<ElectricalElement>())
        {
            if (electrical is BreakerPanel panel)
            {
                // Each node location is compared with the click, and every node within tolerance
                // becomes a candidate.
                IReadOnlyList<BreakerPanelConnectionNode> nodes = BreakerPanelConnectionLayout.GetNodes(panel);
                foreach (BreakerPanelConnectionNode node in nodes)
                {
                    double distance = node.Location.DistanceTo(point);
                    if (distance <= tolerance)
                    {
                        candidates.Add((
                            new ElectricalConnectionTarget(
                                panel.Id,
                                node.Location,
                                node.Port,
                                new SnapCandidate(node.Location, ObjectSnapKind.Endpoint, ElementId: panel.Id)),
                            distance,
                            0));
                    }
                }

                // A click inside a panel's footprint but not near any node still connects, at the
                // panel's nearest node. This is added only when none of that panel's nodes already
                // qualified, so no panel is listed twice.
                if (panel.Geometry.Footprint.Contains(point, tolerance) && !candidates.Any(candidate => candidate.Target.ElementId == panel.Id))
                {
                    BreakerPanelConnectionNode nearestNode = nodes.OrderBy(node => node.Location.DistanceTo(point)).First();
                    candidates.Add((
                        new ElectricalConnectionTarget(
                            panel.Id,
                            nearestNode.Location,
                            nearestNode.Port,
                            new SnapCandidate(nearestNode.Location, ObjectSnapKind.Endpoint, ElementId: panel.Id)),
                        nearestNode.Location.DistanceTo(point),
                        0));
                }
            }
            else if (electrical is ElectricalDevice device)
            {
                // Devices connect only at their centre, with the generic "Electrical" port.
                double distance = device.Geometry.Center.DistanceTo(point);
                if (distance <= tolerance)
                {
                    candidates.Add((
                        new ElectricalConnectionTarget(
                            device.Id,
                            device.Geometry.Center,
                            "Electrical",
                            new SnapCandidate(device.Geometry.Center, ObjectSnapKind.Center, ElementId: device.Id)),
                        distance,
                        1));
                }
            }
            else if (electrical is ElectricalWire wire)
            {
                // Wires offer a branch point on any segment, with the same pairing of consecutive
                // points as ducts.
                foreach (LineSegment segment in wire.Geometry.Points.Zip(wire.Geometry.Points.Skip(1), static (start, end) => new LineSegment(start, end)))
                {
                    Point2D projection = segment.Project(point);
                    double distance = projection.DistanceTo(point);
                    if (distance <= tolerance)
                    {
                        candidates.Add((
                            new ElectricalConnectionTarget(
                                wire.Id,
                                projection,
                                "Electrical",
                                new SnapCandidate(projection, ObjectSnapKind.Nearest, ElementId: wire.Id)),
                            distance,
                            2));
                    }
                }
            }
        }

        var nearest = candidates
            .OrderBy(static candidate => candidate.Priority)
            .ThenBy(static candidate => candidate.Distance)
            .FirstOrDefault();
        // The default value tuple has a null Target, so an empty candidate list returns null.
        return nearest.Target;
    }

    private SnapCandidate? ResolveWireSnap(Point2D point)
    {
        // While a wire is being drawn from a start element, a click within tolerance of the last
        // placed point snaps back onto it, with no element id, before any connection target is
        // considered.
        if (pendingWireStartElementId.HasValue && pendingWirePoints.Count > 0)
        {
            Point2D previous = pendingWirePoints[^1];
            double tolerance = SnapSettings.PixelTolerance / Viewport.Zoom;
            if (previous.DistanceTo(point) <= tolerance)
            {
                return new SnapCandidate(previous, ObjectSnapKind.Endpoint);
            }
        }

        return ResolveElectricalConnection(point)?.Snap;
    }

    private static ElectricalCircuitData DefaultCircuit() =>
        new("Unassigned", 120d, 0d, 0d, null);

    private void PlaceOpening(Point2D worldPoint, OpeningToolKind toolKind)
    {
        // The hit reach is at least 12 pixels; for example, a tolerance of 8 at zoom 4 still gives
        // 12/4 = 3 world units.
        double tolerance = Math.Max(SnapSettings.PixelTolerance, 12d) / Viewport.Zoom;
        Guid? hit = selectionService.HitTest(
            Scene,
            worldPoint,
            tolerance,
            id => document.Contains(id) && document.Get(id) is Wall && IsElementSelectable(document.Get(id)));
        // Re-checks the hit so that a missing, non-wall or unselectable result is rejected and the
        // wall variable is bound for the rest of the method.
        if (!hit.HasValue || !document.Contains(hit.Value) || document.Get(hit.Value) is not Wall wall || !IsElementSelectable(wall))
        {
            ToolPrompt = $"{toolKind} tool requires clicking directly on a wall.";
            return;
        }

        // The click is projected onto the wall's centre line, and its distance from the line's
        // start becomes the opening's offset along the wall.
        Point2D placementPoint = wall.Geometry.CenterLine.Project(worldPoint);
        double distance = wall.Geometry.CenterLine.Start.DistanceTo(placementPoint);
        if (!TryReadOpeningPlacementInputs(toolKind, out double width, out double height, out double sillHeight))
        {
            return;
        }

        if (!ValidateOpeningFitsWallHeight(toolKind, wall, height, sillHeight))
        {
            return;
        }

        try
        {
            // Set inside the command's delegate and read after Execute returns; if it is still
            // null, the selection is cleared instead.
            WallOpening? placedOpening = null;
            commandHistory.Execute(new DelegateModelCommand(
                document,
                "Place " + toolKind.ToString().ToLowerInvariant(),
                _ =>
                {
                    placedOpening = toolKind switch
                    {
                        OpeningToolKind.Door => openingPlacementService.AttachDoor(
                            wall.Id,
                            DefaultToolFactory.CreateDoor(
                                distance,
                                "user",
                                width,
                                height,
                                DoorPlacementSwingDirection),
                            "user"),
                        OpeningToolKind.Window => openingPlacementService.AttachWindow(
                            wall.Id,
                            DefaultToolFactory.CreateWindow(
                                distance,
                                "user",
                                width,
                                height,
                                sillHeight),
                            "user"),
                        OpeningToolKind.Archway => openingPlacementService.AttachArchway(
                            wall.Id,
                            DefaultToolFactory.CreateArchway(
                                distance,
                                "user",
                                width,
                                height,
                                ArchwayPlacementKind),
                            "user"),
                        _ => throw new ArgumentOutOfRangeException(nameof(toolKind)),
                    };
                    // The new opening takes the level of its host wall, when that level is known.
                    AssignElementLevelIfKnown(document, placedOpening!, LevelForHostedElement(wall), "user");
                }));
            // The scene refreshes before selecting, so the new id is present when selection
            // commands re-evaluate.
            RefreshScene();
            SelectedElementIds = placedOpening is null ? new HashSet<Guid>() : new HashSet<Guid> { placedOpening.Id };
            NotifySelectionCommands();
            ToolPrompt = $"{toolKind} placed. Click another wall to place another {toolKind.ToString().ToLowerInvariant()}.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // Argument and invalid-operation failures from the factory or placement service become
            // a prompt; any other exception type propagates.
            ToolPrompt = $"{toolKind} placement rejected: {exception.Message}";
        }
    }

    /// <summary>
    /// The opening's top (sill plus height) may exceed the wall height by at most 1e-9. For
    /// example, wall 2.4, sill 0.9 and height 1.6 give top 2.5, which is rejected with a suggested
    /// maximum height of 1.5; a sill above the wall suggests 0.
    /// </summary>
    private bool ValidateOpeningFitsWallHeight(
        OpeningToolKind toolKind,
        Wall wall,
        double openingHeightMeters,
        double sillHeightMeters)
    {
        double topMeters = sillHeightMeters + openingHeightMeters;
        if (topMeters <= wall.Height + 1e-9)
        {
            return true;
        }

        double maxOpeningHeightMeters = Math.Max(0, wall.Height - sillHeightMeters);
        ToolPrompt =
            $"{toolKind} placement rejected: opening top {CoordinateFormat.Format(topMeters)} exceeds wall height {CoordinateFormat.Format(wall.Height)}. Lower the sill or set opening height to {CoordinateFormat.Format(maxOpeningHeightMeters)} or less.";
        return false;
    }
}
