/*
 * Copies and pastes model elements, rebuilds the drawing scene, and controls which layers and
 * elements are shown, selectable, dimensioned and in view. Most actions first update view-model
 * state such as the copied elements, `defaultLayers`, `dimensions`, the selection or the active
 * level, and then call `RefreshScene`, which rebuilds `Scene` from the currently visible elements.
 * The structural load-path overlay is cached under a key built from the level scope and two
 * content hashes, so repeated refreshes reuse one analysis until relevant data changes. Paste and
 * level duplication run through `commandHistory`, and a rejected operation is reported in
 * `ToolPrompt`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TordaVel.BuildingModel;
using TordaVel.Drawing;
using TordaVel.Geometry;

namespace TordaVel.UI.ViewModels;

public sealed partial class CadCanvasViewModel : ObservableObject
{
    private void CopySelection()
    {
        // Only ids still present in the document and of a copyable kind are kept, and the element
        // objects themselves are held. Other selected elements are dropped silently.
        copiedElements = [.. SelectedElementIds.Where(document.Contains).Select(document.Get).Where(IsCopyableElement)];
        // Resetting the counter means the first paste of a new copy lands with no stagger offset.
        pasteSequence = 0;
        ((RelayCommand)PasteSelectionCommand).NotifyCanExecuteChanged();
        ToolPrompt = copiedElements.Length == 0
            ? "Copy ignored: no copyable model objects are selected."
            : $"Copied {copiedElements.Length} object(s). Paste near the mouse cursor with Ctrl+V.";
    }

    private void PasteSelection()
    {
        // This guard also keeps `CombinedBounds` safe, because `Aggregate` without a seed throws
        // on an empty sequence.
        if (copiedElements.Length == 0)
            return;
        try
        {
            var combinedBounds = CombinedBounds(copiedElements);
            // Each repeat paste is shifted one more foot in +X and -Y. The third paste (sequence
            // 2) moves two feet each way, so copies do not stack exactly on top of one another.
            var stagger = new Vector2D(OneFootMeters * pasteSequence, -OneFootMeters * pasteSequence);
            // Moves the group's bounds center onto the pointer plus the stagger. For example, a
            // center of (3,4), a pointer at (10,10) and zero stagger give a displacement of (7,6).
            var displacement = PointerWorld + stagger - combinedBounds.Center;
            // Starts empty and is reassigned inside the command delegate through the closure. If
            // the delegate never runs, the new selection is simply empty.
            IReadOnlyDictionary<Guid, Guid> idMap = new Dictionary<Guid, Guid>();
            commandHistory.Execute(new DelegateModelCommand(document, "Paste selection", _ =>
            {
                idMap = levelDuplicationService.DuplicateElements(
                    document, copiedElements, displacement, "user");
            }));
            // Advances only after the command succeeds, because an exception jumps straight to the
            // catch.
            pasteSequence++;
            SelectedElementIds = idMap.Values.Where(document.Contains).ToHashSet();
            RefreshScene();
            NotifySelectionCommands();
            ToolPrompt = $"Pasted {SelectedElementIds.Count} object(s).";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // Only argument and invalid-operation failures become a prompt; any other exception
            // propagates to the caller.
            ToolPrompt = "Paste rejected: " + exception.Message;
        }
    }

    private static bool IsCopyableElement(BuildingElement element) =>
        element is Wall or WallOpening or PlanarBuildingElement or ElectricalElement or PlumbingElement
            or SymbolElement or CabinetElement;

    /// <summary>
    /// Each element's bounds are projected onto X and Y and then unioned. Callers must pass a
    /// non-empty collection.
    /// </summary>
    private static BoundingBox CombinedBounds(IReadOnlyCollection<BuildingElement> elements) => elements
        .Select(element => element.Geometry.Bounds)
        .Select(bounds => new BoundingBox(new Point2D(bounds.Minimum.X, bounds.Minimum.Y), new Point2D(bounds.Maximum.X, bounds.Maximum.Y)))
        .Aggregate((left, right) => left.Union(right));

    private void RefreshScene()
    {
        // Existing dimensions are regenerated so they follow edits, but once cleared they stay
        // cleared.
        if (dimensions.Count > 0)
            dimensions = CreateAutomaticDimensions();
        // Computed once so that the scene and the structural overlay both work from the same
        // element set.
        var levelElements = VisibleLevelElements();
        Scene = sceneCache.Rebuild(
            levelElements,
            defaultLayers,
            VisibleRooms(),
            VisibleRoomLabels(),
            dimensions,
            CreateStructuralOverlayAnalysis(levelElements),
            UnitDisplaySystem == TordaVel.Core.Configuration.UnitDisplaySystem.Imperial,
            UnitDisplaySystem == TordaVel.Core.Configuration.UnitDisplaySystem.Imperial);
        ((RelayCommand)ClearDimensionsCommand).NotifyCanExecuteChanged();
    }

    private StructuralAnalysisResult? CreateStructuralOverlayAnalysis(
        IReadOnlyCollection<BuildingElement> visibleElements)
    {
        // Returns null when the overlay is off or nothing is visible, and skips both the hashing
        // and the analysis.
        if (!ShowStructuralLoadPathOverlay || visibleElements.Count == 0)
            return null;
        try
        {
            // A null scope covers the whole document, which happens when only-active-level is off
            // or no level is active.
            var scopeLevelId = ShowActiveLevelOnly ? ActiveLevel?.Id : null;
            // Any change to the scope, to hashed document data or to the visible set's ids and
            // revisions produces a new key, and that forces a fresh analysis.
            var key = new StructuralOverlayCacheKey(
                scopeLevelId,
                StructuralDocumentStateHash(document.Elements),
                StructuralVisibleElementHash(visibleElements));
            if (key == structuralOverlayCacheKey && structuralOverlayCacheResult is not null)
                return structuralOverlayCacheResult;
            var options = new StructuralAnalysisOptions(
                StructuralAnalysisProfileCatalog.ResidentialDefault,
                scopeLevelId,
                PreserveUserDefinedAnalysisData: true);
            structuralOverlayCacheResult = structuralAnalysisService.Analyze(document, options);
            // The key is stored only after `Analyze` returns, so a throwing analysis never pairs a
            // new key with an old result.
            structuralOverlayCacheKey = key;
            return structuralOverlayCacheResult;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // Clearing both values makes the next refresh retry the analysis instead of reusing a
            // stale one.
            structuralOverlayCacheKey = null;
            structuralOverlayCacheResult = null;
            ToolPrompt = "Structural load-path overlay unavailable: " + exception.Message;
            return null;
        }
    }

    private static int StructuralDocumentStateHash(IEnumerable<BuildingElement> elements)
    {
        var hash = new HashCode();
        // Sorting by id makes the hash independent of enumeration order. Only the listed fields
        // are hashed, so other changes register only when they alter one of them, such as the
        // revision.
        foreach (var element in elements.OrderBy(element => element.Id))
        {
            hash.Add(element.Id);
            hash.Add(element.LevelId);
            hash.Add(element.UserMetadata.Revision);
            hash.Add(element.StructuralProperties.AnalysisData.MemberRole);
            hash.Add(element.StructuralProperties.AnalysisData.DataSource);
            hash.Add(element.StructuralProperties.IsLoadBearing);
            // Connections are sorted and hashed with the same case-insensitive comparer, so port
            // names that differ only in case produce the same hash.
            foreach (var connection in element.ConnectedElements
                .OrderBy(connection => connection.TargetElementId)
                .ThenBy(connection => connection.Kind)
                .ThenBy(connection => connection.LocalPort, StringComparer.OrdinalIgnoreCase)
                .ThenBy(connection => connection.RemotePort, StringComparer.OrdinalIgnoreCase))
            {
                hash.Add(connection.TargetElementId);
                hash.Add(connection.Kind);
                hash.Add(connection.LocalPort, StringComparer.OrdinalIgnoreCase);
                hash.Add(connection.RemotePort, StringComparer.OrdinalIgnoreCase);
            }
        }
        return hash.ToHashCode();
    }

    private static int StructuralVisibleElementHash(IEnumerable<BuildingElement> visibleElements)
    {
        var hash = new HashCode();
        // Hashes only ids and revisions, which is enough to detect elements entering or leaving
        // the visible set.
        foreach (var element in visibleElements.OrderBy(element => element.Id))
        {
            hash.Add(element.Id);
            hash.Add(element.UserMetadata.Revision);
        }
        return hash.ToHashCode();
    }
    private void SetLayerVisibility(bool isVisible, params string[] layerNames)
    {
        // Layer names are matched case-insensitively. Matching layers are rebuilt with their id,
        // order, color and lock state kept and only their visibility changed.
        var names = layerNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        defaultLayers = defaultLayers.Select(layer => names.Contains(layer.Name)
            ? new DrawingLayer(layer.Id, layer.Name, layer.DisplayOrder, layer.Color, ResolveLayerVisibility(layer.Name, isVisible), layer.IsLocked)
            : layer).ToArray();
        // The scene is refreshed before the selection is pruned.
        RefreshScene();
        RemoveHiddenElementsFromSelection();
    }

    /// <summary>
    /// For an overlay layer, the parent being shown is not enough: its own toggle must also be on.
    /// For example, STUDS with parentVisible true but `ShowStudOverlay` false stays hidden.
    /// </summary>
    private bool ResolveLayerVisibility(string layerName, bool parentVisible) => layerName.ToUpperInvariant() switch
    {
        "STUDS" => parentVisible && ShowStudOverlay,
        "FLOOR JOISTS" => parentVisible && ShowFloorJoistOverlay,
        "CEILING JOISTS" => parentVisible && ShowCeilingJoistOverlay,
        "ROOF RAFTERS" => parentVisible && ShowRoofRafterOverlay,
        "PIER LOCATIONS" => parentVisible && ShowPierLocationOverlay,
        "STRUCTURAL LOAD PATHS" => parentVisible && ShowStructuralLoadPathOverlay,
        "ELECTRICAL ANNOTATIONS" => parentVisible && ShowElectricalAnnotations,
        "PLUMBING ANNOTATIONS" => parentVisible && ShowPlumbingAnnotations,
        _ => parentVisible
    };

    private void SetPlumbingLayerVisibility(ref bool field, bool value, string layerName, string displayName, [CallerMemberName] string? propertyName = null)
    {
        // `SetProperty` returns false when the value is unchanged, and then neither the layer nor
        // the prompt is touched. `propertyName` is filled with the calling property's name.
        if (!SetProperty(ref field, value, propertyName)) return;
        SetLayerVisibility(value, layerName);
        ToolPrompt = value ? displayName + " shown." : displayName + " hidden.";
    }

    private void SetHvacLayerVisibility(ref bool field, bool value, string layerName, string displayName, [CallerMemberName] string? propertyName = null)
    {
        if (!SetProperty(ref field, value, propertyName)) return;
        SetLayerVisibility(value, layerName);
        ToolPrompt = value ? displayName + " shown." : displayName + " hidden.";
    }

    /// <summary>
    /// Applies the given visibility directly, without overlay toggles, and rebuilds the layer as
    /// locked. Unlike `SetLayerVisibility`, it does not prune the selection.
    /// </summary>
    private void SetOverlayLayerVisibility(string layerName, bool isVisible)
    {
        defaultLayers = defaultLayers.Select(layer =>
            layer.Name.Equals(layerName, StringComparison.OrdinalIgnoreCase)
                ? new DrawingLayer(layer.Id, layer.Name, layer.DisplayOrder, layer.Color, isVisible, true)
                : layer).ToArray();
        RefreshScene();
    }
    private void RemoveHiddenElementsFromSelection()
    {
        // Visible room labels are always kept. An element id is kept only if it is still in the
        // document, is selectable and its kind's display toggle is on. Unknown plumbing system
        // kinds, unknown air path kinds and other types stay selected.
        SelectedElementIds = SelectedElementIds.Where(id =>
            IsVisibleRoomLabelId(id) ||
            (document.Contains(id) && IsElementSelectable(document.Get(id)) && document.Get(id) switch
            {
                Wall or WallOpening => ShowWalls,
                FloorElement => ShowFloors,
                RoofElement => ShowRoofs,
                FoundationElement => ShowFoundations,
                VerticalConnectorElement => ShowVerticalConnectors,
                ElectricalElement => ShowElectrical,
                SymbolElement or CabinetElement => true,
                PlumbingPipe pipe => pipe.System.SystemKind switch
                {
                    PlumbingSystemKind.ColdWater => ShowPlumbingColdWater,
                    PlumbingSystemKind.HotWater => ShowPlumbingHotWater,
                    PlumbingSystemKind.DrainWaste => ShowPlumbingDrainWaste,
                    PlumbingSystemKind.Vent => ShowPlumbingVent,
                    _ => true
                },
                PlumbingFixture => ShowPlumbingFixtures,
                DuctRun duct => duct.Duct.AirPath switch
                {
                    HvacAirPathKind.Supply => ShowHvacSupplyDucts,
                    HvacAirPathKind.Return => ShowHvacReturnDucts,
                    HvacAirPathKind.Exhaust => ShowHvacExhaustDucts,
                    HvacAirPathKind.FreshAir => ShowHvacFreshAirDucts,
                    _ => true
                },
                SupplyRegister or ReturnRegister => ShowHvacRegisters,
                AirHandler or Condenser => ShowHvacEquipment,
                Thermostat => ShowHvacControls,
                HvacZone => ShowHvacZones,
                _ => true
            })).ToHashSet();
        NotifySelectionCommands();
    }

    private void DetectRooms()
    {
        // Rooms are recomputed before the scene is rebuilt, so labels and any dimensions use the
        // new rooms.
        roomModel.Refresh();
        RefreshScene();
        var levelIssues = roomModel.Issues.Count(issue => issue.LevelId == ActiveLevel?.Id);
        var issues = levelIssues == 0 ? string.Empty : $" ({levelIssues} issue(s))";
        // For example, three rooms with two issues on "Level 1" yield "Detected 3 room(s) on Level
        // 1 (2 issue(s))."
        ToolPrompt = $"Detected {ActiveLevelRooms().Count} room(s) on {ActiveLevel?.Name ?? "the unassigned level"}{issues}.";
    }

    private void GenerateDimensions()
    {
        // Rooms are recomputed only when visible walls exist.
        if (VisibleLevelElements().OfType<Wall>().Any())
            roomModel.Refresh();
        dimensions = CreateAutomaticDimensions();
        RefreshScene();
        ToolPrompt = dimensions.Count == 0
            ? "No walls or rooms are available to dimension."
            : $"Generated {dimensions.Count} automatic dimension(s).";
    }

    private void ClearDimensions()
    {
        // An empty list makes `RefreshScene` skip regeneration until dimensions are generated
        // again.
        dimensions = [];
        RefreshScene();
        ToolPrompt = "Cleared dimensions.";
    }

    /// <summary>
    /// Underlay walls are excluded. The two numeric options are passed as literal values.
    /// </summary>
    private IReadOnlyList<DimensionAnnotation> CreateAutomaticDimensions()
        => dimensionGenerator.Generate(
            VisibleLevelElements()
                .OfType<Wall>()
                .Where(wall => !IsUnderlayElement(wall.Id)),
            ActiveLevelRooms(),
            new DimensionGenerationOptions(
                ActiveDimensionStyle,
                IncludeWallDimensions,
                IncludeRoomDimensions,
                IncludeOverallDimensions,
                0.25,
                0.75));

    private void ZoomCentered(double factor)
        => Viewport = new DrawingViewport(Viewport.Center, Math.Clamp(Viewport.Zoom * factor, DrawingViewport.MinimumZoom, DrawingViewport.MaximumZoom));
    private void ResetView() { Viewport = new DrawingViewport(new Point2D(0, 0), 50); ActiveSnap = null; }

    private void NavigateLevel(int direction)
    {
        if (Levels.Count == 0) return;
        // If the active level is missing from `Levels`, `FindIndex` returns -1, so a +1 step lands
        // on index 0.
        var current = ActiveLevel is null ? 0 : Levels.ToList().FindIndex(level => level.Id == ActiveLevel.Id);
        // The index is clamped, not wrapped: stepping past either end stays on the first or last
        // level.
        ActiveLevel = Levels[Math.Clamp(current + direction, 0, Levels.Count - 1)];
    }

    private void FitActiveLevel()
    {
        // With no active level, every visible element is fitted.
        var bounds = VisibleLevelElements()
            .Where(element => ActiveLevel is null ||
                element.LevelId == ActiveLevel.Id)
            .Select(element => new BoundingBox(
                new Point2D(element.Geometry.Bounds.Minimum.X, element.Geometry.Bounds.Minimum.Y),
                new Point2D(element.Geometry.Bounds.Maximum.X, element.Geometry.Bounds.Maximum.Y)))
            .ToArray();
        if (bounds.Length == 0)
        {
            ToolPrompt = "The active level contains no elements to fit.";
            return;
        }
        var combined = bounds.Aggregate((left, right) => left.Union(right));
        // A floor of 1 keeps the divisions below finite for zero-width or zero-height extents.
        var width = Math.Max(combined.Width, 1);
        var height = Math.Max(combined.Height, 1);
        // For example, a width of 20 and a height of 10 give min(40, 55) × 0.85 = 34 before
        // clamping.
        var zoom = Math.Clamp(Math.Min(800 / width, 550 / height) * 0.85,
            DrawingViewport.MinimumZoom, DrawingViewport.MaximumZoom);
        Viewport = new DrawingViewport(combined.Center, zoom);
        ToolPrompt = "Fit " + (ActiveLevel?.Name ?? "visible levels") + " to the canvas.";
    }

    private void DuplicateActiveLevel()
    {
        var source = ActiveLevel;
        if (source is null) return;
        try
        {
            // The new level is built before the command runs, so its id is known and can be
            // reselected afterwards.
            var target = CreateDuplicateLevel(source);
            commandHistory.Execute(new DuplicateBuildingLevelCommand(
                document,
                levelDuplicationService,
                source.Id,
                target,
                true,
                "user"));
            SynchronizeLevels();
            // Falls back to the previous active level if the new one is not found after
            // synchronizing.
            ActiveLevel = Levels.FirstOrDefault(level => level.Id == target.Id) ?? ActiveLevel;
            RefreshScene();
            ClearSelection();
            ToolPrompt = $"Duplicated {source.Name} to {target.Name}.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "Level duplication rejected: " + exception.Message;
        }
    }

    private BuildingLevel CreateDuplicateLevel(BuildingLevel source)
    {
        var usedNumbers = document.Levels.Select(level => level.LevelNumber).ToHashSet();
        // Uses the next unused number above the source. Source 2 with {1,2,3} already taken yields
        // 4.
        var levelNumber = source.LevelNumber + 1;
        while (usedNumbers.Contains(levelNumber)) levelNumber++;
        // Places the copy after every existing level in display order.
        var displayOrder = document.Levels.Count == 0 ? 0 : document.Levels.Max(level => level.DisplayOrder) + 1;
        // Stacks the copy on top of the source. An elevation of 3.0 with a floor-to-floor height
        // of 3.0 gives 6.0.
        var elevation = source.ElevationMeters + source.FloorToFloorHeightMeters;
        return new BuildingLevel(
            Guid.NewGuid(),
            UniqueLevelText(source.Name + " Copy", level => level.Name),
            UniqueLevelText(source.Abbreviation + "C", level => level.Abbreviation),
            levelNumber,
            elevation,
            source.FloorToFloorHeightMeters,
            source.DefaultWallHeightMeters,
            source.DefaultCeilingHeightMeters,
            displayOrder,
            source.LevelType,
            source.Metadata);
    }

    private string UniqueLevelText(string baseValue, Func<BuildingLevel, string> selector)
    {
        var candidate = baseValue;
        var suffix = 2;
        // Comparison ignores case. If "Level 1 Copy" is taken, "Level 1 Copy 2" and then "Level 1
        // Copy 3" are tried, until a value is free.
        while (document.Levels.Any(level => string.Equals(
            selector(level), candidate, StringComparison.OrdinalIgnoreCase)))
            candidate = $"{baseValue} {suffix++}";
        return candidate;
    }
}
