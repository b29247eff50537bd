/*
 * Keeps the view model's level list, active level and vertical-connector target in step with the
 * building document, and decides which elements, rooms and room labels the current level view
 * shows or lets the user select. Visibility starts from the projection built in
 * CurrentLevelProjection, and the editable set is that result minus underlay elements. Room naming
 * has an order: PrepareContextMenu stores the right-click point, then NameRoomAtContextPoint looks
 * for a target there in three tiers: detected rooms, then footprints derived from walls, then
 * floor and walkable footprints. The connection-level helpers pick the level for new links and
 * throw when the linked elements sit on different levels. Changes to the selection end with
 * NotifySelectionCommands, so the command buttons re-check whether they can run.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using TordaVel.BuildingModel;
using TordaVel.Drawing;
using TordaVel.Estimating;
using TordaVel.Geometry;
using TordaVel.Materials;
using TordaVel.UI.Services;

namespace TordaVel.UI.ViewModels;

public sealed partial class CadCanvasViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds Levels from the document and raises the change events itself, because it writes the
    /// activeLevel backing field directly.
    /// </summary>
    private void SynchronizeLevels()
    {
        // Only the Id is kept, since the level objects in the list are replaced by the rebuild
        // below.
        var selected = ActiveLevel?.Id;
        Levels.Clear();
        foreach (var level in document.Levels) Levels.Add(level);
        // The ?? applies only to the else branch. If a level was active but its Id is gone,
        // activeLevel becomes null. If no level was active, the first Standard level is used, or
        // else the first level of any type.
        activeLevel = selected is { } id ? Levels.FirstOrDefault(level => level.Id == id) : Levels.FirstOrDefault(level => level.LevelType == BuildingLevelType.Standard) ?? Levels.FirstOrDefault();
        OnPropertyChanged(nameof(ActiveLevel));
        OnPropertyChanged(nameof(VerticalConnectorTargetLevels));
        // Runs after the active level is set, because the target choice is ranked by elevation
        // distance from ActiveLevel.
        SynchronizeVerticalConnectorTarget();
        OnPropertyChanged(nameof(CoordinateText));
        ((RelayCommand)DuplicateActiveLevelCommand).NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Keeps the current target if it is still among the candidates. Otherwise it picks the
    /// candidate closest in elevation to the active level, with DisplayOrder breaking ties.
    /// Example: active at 3.0 m, candidates at 0 m and 6.0 m are both 3.0 away, so the lower
    /// DisplayOrder wins.
    /// </summary>
    private void SynchronizeVerticalConnectorTarget()
    {
        // Raised before the candidates are read, so bindings refresh the list even when the target
        // itself stays the same.
        OnPropertyChanged(nameof(VerticalConnectorTargetLevels));
        var candidates = VerticalConnectorTargetLevels;
        if (VerticalConnectorTargetLevel is not null && candidates.Any(level => level.Id == VerticalConnectorTargetLevel.Id)) return;
        VerticalConnectorTargetLevel = ActiveLevel is null
            ? candidates.FirstOrDefault()
            : candidates.OrderBy(level => Math.Abs(level.ElevationMeters - ActiveLevel.ElevationMeters))
                .ThenBy(level => level.DisplayOrder)
                .FirstOrDefault();
    }

    /// <summary>
    /// Does nothing unless the document has no levels. It then adds one Standard level at elevation
    /// 0.
    /// </summary>
    private void EnsureDefaultLevel()
    {
        if (document.Levels.Count > 0) return;
        document.AddLevel(new BuildingLevel(
            Guid.NewGuid(),
            "Level 1",
            "L1",
            1,
            0,
            3.048,
            2.7432,
            2.4384,
            0,
            BuildingLevelType.Standard));
    }

    /// <summary>
    /// Includes elements on underlay levels whenever the projection marks them visible.
    /// </summary>
    private IReadOnlyList<BuildingElement> VisibleLevelElements()
    {
        var projection = CurrentLevelProjection();
        return document.Elements.Where(projection.IsVisible).ToArray();
    }
    private IReadOnlyList<BuildingElement> ActiveEditableElements() => VisibleLevelElements().Where(element => !IsUnderlayElement(element.Id)).ToArray();
    private IReadOnlyList<Room> VisibleRooms()
    {
        var projection = CurrentLevelProjection();
        // Rooms with no LevelId are shown on every level view.
        return roomModel.Rooms.Where(room => !room.LevelId.HasValue || projection.VisibleLevelIds.Contains(room.LevelId.Value)).ToArray();
    }
    /// <summary>
    /// Returns nothing while ShowRoomLabels is off. A label is shown if its room is visible, if its
    /// RoomId equals the stable id of a wall-derived footprint, or if its anchor lies inside any
    /// wall-derived or fallback footprint.
    /// </summary>
    private IReadOnlyList<RoomLabelAnnotation> VisibleRoomLabels()
    {
        if (!ShowRoomLabels) return Array.Empty<RoomLabelAnnotation>();
        var visibleRoomIds = VisibleRooms().Select(room => room.Id).ToHashSet();
        var labelFootprints = ActiveRoomLabelFootprints();
        var fallbackFootprints = ActiveRoomLabelFallbackFootprints();
        return roomLabels.Values.Where(label =>
            visibleRoomIds.Contains(label.RoomId) ||
            labelFootprints.Any(footprint => StableRegionId(footprint) == label.RoomId || footprint.Contains(label.Anchor)) ||
            fallbackFootprints.Any(footprint => footprint.Contains(label.Anchor))).ToArray();
    }
    private IReadOnlyList<Room> ActiveLevelRooms() => roomModel.RoomsForLevel(ActiveLevel?.Id);
    private BuildingLevelViewProjection CurrentLevelProjection()
        => levelViewProjectionService.Create(document, ActiveLevel?.Id, ShowActiveLevelOnly, ShowLevelAboveUnderlay, ShowLevelBelowUnderlay);

    private Guid? LevelForHostedElement(BuildingElement host) => host.LevelId ?? ActiveLevel?.Id;
    /// <summary>
    /// An element with no level is treated as being at elevation 0.
    /// </summary>
    private double LevelElevation(Guid? levelId) => levelId is { } id ? document.GetLevel(id).ElevationMeters : 0;
    /// <summary>
    /// Throws only when both elements have levels and they differ. Otherwise it returns the first
    /// element's level, then the second's, then the active level.
    /// </summary>
    private Guid? ResolveConnectionLevel(BuildingElement first, BuildingElement second, string mixedLevelMessage)
    {
        var firstLevel = first.LevelId;
        var secondLevel = second.LevelId;
        if (firstLevel is { } firstId && secondLevel is { } secondId && firstId != secondId) throw new InvalidOperationException(mixedLevelMessage);
        return firstLevel ?? secondLevel ?? ActiveLevel?.Id;
    }
    private Guid? ResolveConnectionLevel(PlumbingConnectionTarget first, PlumbingConnectionTarget second, string mixedLevelMessage)
    {
        var firstLevel = LevelForConnectionTarget(first);
        var secondLevel = LevelForConnectionTarget(second);
        if (firstLevel is { } firstId && secondLevel is { } secondId && firstId != secondId) throw new InvalidOperationException(mixedLevelMessage);
        return firstLevel ?? secondLevel ?? ActiveLevel?.Id;
    }
    /// <summary>
    /// A null target has no level. A target whose element has been removed throws rather than
    /// returning null.
    /// </summary>
    private Guid? LevelForConnectionTarget(PlumbingConnectionTarget? target)
    {
        if (target is null) return null;
        if (!document.Contains(target.ElementId)) throw new InvalidOperationException("The selected plumbing connection no longer exists.");
        return document.Get(target.ElementId).LevelId;
    }
    /// <summary>
    /// Collects the distinct known levels. When mixedLevelMessage is null, several levels do not
    /// throw and the first one found wins. With no known levels, FirstOrDefault gives Guid.Empty,
    /// so the active level is returned.
    /// </summary>
    private Guid? ResolveCommonElementLevel(IEnumerable<BuildingElement> elements, string? mixedLevelMessage)
    {
        var known = elements.Select(element => element.LevelId).OfType<Guid>().Distinct().ToArray();
        if (known.Length > 1 && mixedLevelMessage is not null) throw new InvalidOperationException(mixedLevelMessage);
        return known.FirstOrDefault() != Guid.Empty ? known.FirstOrDefault() : ActiveLevel?.Id;
    }
    private static void AssignElementLevelIfKnown(BuildingModelDocument model, BuildingElement? element, Guid? levelId, string modifiedBy)
    {
        // Does nothing when either the element or the level is missing, so unknown levels never
        // overwrite an element's level.
        if (element is not null && levelId is { } known) model.AssignElementToLevel(element.Id, known, modifiedBy);
    }
    /// <summary>
    /// An underlay element can be selected only while LockUnderlaySelection is off.
    /// </summary>
    private bool IsElementSelectable(BuildingElement element) => !IsUnderlayElement(element.Id) || !LockUnderlaySelection;
    /// <summary>
    /// A room-label id counts only while that label is visible. Otherwise the id must belong to a
    /// document element that passes the underlay rule.
    /// </summary>
    private bool IsSelectableId(Guid id) => IsVisibleRoomLabelId(id) || (document.Contains(id) && IsElementSelectable(document.Get(id)));
    private bool IsVisibleRoomLabelId(Guid id) => roomLabels.ContainsKey(id) && VisibleRoomLabels().Any(label => label.Id == id);
    /// <summary>
    /// Skips selected ids that are no longer in the document, such as label ids or deleted
    /// elements.
    /// </summary>
    private IReadOnlyList<BuildingElement> SelectedElements() => SelectedElementIds.Where(document.Contains).Select(document.Get).ToArray();

    /// <summary>
    /// Records the world point under the cursor so that context-menu commands
    /// such as room naming act on that point.
    /// </summary>
    public void PrepareContextMenu(Point2D worldPoint)
    {
        // This point is read later by NameRoomAtContextPoint, so this call must come first.
        contextMenuWorldPoint = worldPoint;
        PointerWorld = worldPoint;
    }

    /// <summary>
    /// When no target is found, it refreshes the room model once and tries again before telling the
    /// user.
    /// </summary>
    private void NameRoomAtContextPoint()
    {
        var target = FindRoomLabelTargetAt(contextMenuWorldPoint);
        if (target is null)
        {
            roomModel.Refresh();
            target = FindRoomLabelTargetAt(contextMenuWorldPoint);
        }
        if (target is null)
        {
            ToolPrompt = "Name Room requires right-clicking inside a detected room or enclosed floor region.";
            return;
        }
        // Reuses a label only for room and wall-derived targets, matching on region id or on an
        // anchor inside the footprint. A fallback target gets a fresh random id each time, so it
        // always creates a new label.
        var existing = target.ReuseExistingLabel ? roomLabels.Values.FirstOrDefault(label => label.RoomId == target.RegionId || target.Footprint.Contains(label.Anchor)) : null;
        var current = existing?.Text ?? target.CurrentName;
        var name = roomLabelDialogService.PromptForRoomName(current);
        // A cancelled or blank dialog leaves everything unchanged.
        if (string.IsNullOrWhiteSpace(name)) return;
        // Only a target built from a detected room carries a Room to rename.
        target.Room?.Rename(name);
        var id = existing?.Id ?? Guid.NewGuid();
        // Writing under an existing id replaces that label, and moves its anchor to the new
        // right-click point.
        roomLabels[id] = new RoomLabelAnnotation(id, target.RegionId, contextMenuWorldPoint, name);
        SelectedElementIds = new HashSet<Guid> { id };
        RefreshScene();
        NotifySelectionCommands();
        ToolPrompt = $"Room label set to '{name}'.";
    }

    /// <summary>
    /// Keeps the label's anchor and RoomId. It also renames the matching room, if the model still
    /// has one.
    /// </summary>
    private void EditRoomLabel(Guid labelId)
    {
        if (!roomLabels.TryGetValue(labelId, out var label)) return;
        var name = roomLabelDialogService.PromptForRoomName(label.Text);
        if (string.IsNullOrWhiteSpace(name)) return;
        roomLabels[labelId] = label with { Text = name };
        roomModel.Rooms.FirstOrDefault(candidate => candidate.Id == label.RoomId)?.Rename(name);
        RefreshScene();
        ToolPrompt = $"Room label updated to '{name}'.";
    }

    /// <summary>
    /// In each tier the smallest containing region wins, so a room nested inside a larger region is
    /// chosen over the region around it.
    /// </summary>
    private RoomLabelTarget? FindRoomLabelTargetAt(Point2D point)
    {
        var room = VisibleRooms()
            .Where(candidate => candidate.Geometry.Footprint.Contains(point))
            .OrderBy(candidate => candidate.Area)
            .FirstOrDefault();
        if (room is not null) return new RoomLabelTarget(room.Id, room.Name, room.Geometry.Footprint, room, true);

        var wallFootprint = ActiveRoomLabelFootprints()
            .Where(candidate => candidate.Contains(point))
            .OrderBy(candidate => candidate.Area)
            .FirstOrDefault();
        // The id comes from the footprint's geometry, so the same wall loop gives the same id on
        // every call. This lets VisibleRoomLabels match saved labels back to it.
        if (wallFootprint is not null) return new RoomLabelTarget(StableRegionId(wallFootprint), "Room", wallFootprint, null, true);

        var fallbackFootprint = ActiveRoomLabelFallbackFootprints()
            .Where(candidate => candidate.Contains(point))
            .OrderBy(candidate => candidate.Area)
            .FirstOrDefault();
        return fallbackFootprint is null ? null : new RoomLabelTarget(Guid.NewGuid(), "Room", fallbackFootprint, null, false);
    }

    /// <summary>
    /// With fewer than three walls no footprints are built. Service failures of these two exception
    /// types also return an empty list.
    /// </summary>
    private IReadOnlyList<Polygon> ActiveRoomLabelFootprints()
    {
        var walls = ActiveEditableElements().OfType<Wall>().ToArray();
        if (walls.Length < 3) return Array.Empty<Polygon>();
        try { return wallDerivedFootprintService.CreateRoomLabelFootprints(walls); }
        catch (ArgumentException) { return Array.Empty<Polygon>(); }
        catch (InvalidOperationException) { return Array.Empty<Polygon>(); }
    }

    /// <summary>
    /// Combines non-underlay floor footprints with walkable footprints derived from walls. It drops
    /// near-zero areas and sorts by area, smallest first.
    /// </summary>
    private IReadOnlyList<Polygon> ActiveRoomLabelFallbackFootprints()
    {
        var footprints = VisibleLevelElements()
            .OfType<FloorElement>()
            .Where(floor => !IsUnderlayElement(floor.Id))
            .Select(floor => floor.Footprint)
            .ToList();
        var walls = ActiveEditableElements().OfType<Wall>().ToArray();
        if (walls.Length >= 3)
        {
            try { footprints.AddRange(wallDerivedFootprintService.CreateConnectedWalkableFootprints(walls)); }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
        }
        return footprints.Where(footprint => footprint.Area > 1e-9).OrderBy(footprint => footprint.Area).ToArray();
    }

    /// <summary>
    /// Rounds each vertex to six decimals, joins the values into one string, hashes it with SHA-256
    /// and keeps the first 16 bytes as the Guid. Listing the same vertices in another order or from
    /// another start vertex gives a different id.
    /// </summary>
    private static Guid StableRegionId(Polygon footprint)
    {
        var key = string.Join("|", footprint.Vertices.Select(vertex => $"{Math.Round(vertex.X, 6):F6},{Math.Round(vertex.Y, 6):F6}"));
        return new Guid(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(key))[..16]);
    }

    private void ClearSelection()
    {
        // A new set is assigned rather than clearing the old one, so the SelectedElementIds setter
        // runs.
        SelectedElementIds = new HashSet<Guid>();
        ActiveSnap = null;
        NotifySelectionCommands();
    }

    /// <summary>
    /// Asks every command that depends on the selection to re-check whether it can run. Call it
    /// after any change to the selection.
    /// </summary>
    private void NotifySelectionCommands()
    {
        ((RelayCommand)DeleteSelectionCommand).NotifyCanExecuteChanged();
        ((RelayCommand)CopySelectionCommand).NotifyCanExecuteChanged();
        ((RelayCommand)PasteSelectionCommand).NotifyCanExecuteChanged();
        ((RelayCommand<CanvasMoveRequest>)MoveSelectionCommand).NotifyCanExecuteChanged(); ((RelayCommand)ClearDimensionsCommand).NotifyCanExecuteChanged(); ((RelayCommand)ApplyWallSizeCommand).NotifyCanExecuteChanged(); ((RelayCommand)ApplyOpeningSizeCommand).NotifyCanExecuteChanged(); ((RelayCommand)RegenerateSelectedFootprintCommand).NotifyCanExecuteChanged(); ((RelayCommand)DetachSelectedFootprintCommand).NotifyCanExecuteChanged(); ((RelayCommand)RemoveNearestFootprintVertexCommand).NotifyCanExecuteChanged();
        ((RelayCommand)AttachSelectedToRiserCommand).NotifyCanExecuteChanged(); ((RelayCommand)DetachSelectedFromRiserCommand).NotifyCanExecuteChanged();
        ((RelayCommand)AttachSelectedStructuralSupportCommand).NotifyCanExecuteChanged();
        ((RelayCommand)RotateSelectedSymbolClockwiseCommand).NotifyCanExecuteChanged();
        ((RelayCommand)RotateSelectedLeftCommand).NotifyCanExecuteChanged();
        ((RelayCommand)RotateSelectedRightCommand).NotifyCanExecuteChanged();
        ((RelayCommand)FlipSelectedSymbolHorizontalCommand).NotifyCanExecuteChanged();
        ((RelayCommand)FlipSelectedSymbolVerticalCommand).NotifyCanExecuteChanged();
        ((RelayCommand)ResetSelectedSymbolTransformCommand).NotifyCanExecuteChanged();
    }

    /// <summary>
    /// True when a riser is selected along with at least one MEP element that has no connection to
    /// that riser yet.
    /// </summary>
    private bool CanRouteSelectedThroughRiser()
    {
        var selection = SelectedRiserAndMepElements();
        return selection is { Item2.Length: > 0 } && selection.Value.Item2.Any(element => !element.ConnectedElements.Any(connection => connection.TargetElementId == selection.Value.Item1.Id));
    }

    /// <summary>
    /// True when at least one selected MEP element already connects to the selected riser.
    /// </summary>
    private bool CanDetachSelectedFromRiser()
    {
        var selection = SelectedRiserAndMepElements();
        return selection is not null && selection.Value.Item2.Any(element => element.ConnectedElements.Any(connection => connection.TargetElementId == selection.Value.Item1.Id));
    }
}
