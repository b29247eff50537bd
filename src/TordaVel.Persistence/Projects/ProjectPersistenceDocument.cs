/*
 * Immutable records describe a saved project, with room labels and layer visibility defined
 * alongside the main document. The last four parameters default to null, so a document can be
 * built without levels, an active level, room labels or layer visibility. The SchemaVersion field
 * travels with each document, separate from the CurrentSchemaVersion constant. Record equality
 * compares list fields by reference, not by their contents.
 */
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Core.Projects;
using TordaVel.Materials;

namespace TordaVel.Persistence.Projects;

/// <summary>
/// Each entry pairs a layer name with its visible flag, and the record does not prevent duplicate
/// names.
/// </summary>
public sealed record PersistedLayerVisibility(string Name, bool IsVisible);

/// <summary>Room number label. RoomId refers to the room it belongs to.</summary>
public sealed record PersistedRoomLabel(Guid Id, Guid RoomId, Geometry.Point2D Anchor, string Text);

/// <summary>
/// Immutable project persistence document.
/// Runtime types such as MainViewModel, ICommand, dialogs and windows are intentionally out of scope.
/// </summary>
public sealed record ProjectPersistenceDocument(
    int SchemaVersion,
    Guid ProjectId,
    string Name,
    DateTimeOffset CreatedAt,
    DateTimeOffset ModifiedAt,
    AppSettings Settings,
    ProjectCameraState Camera,
    UndoHistorySnapshot UndoHistory,
    IReadOnlyList<MaterialDefinition> MaterialCatalog,
    IReadOnlyList<PersistedBuildingElement> Elements,
    ProjectPublishingInformation PublishingInformation,
    PersistedBlueprintPublishingState BlueprintPublishing,
    PersistedElectricalSettings ElectricalSettings,
    PersistedPlumbingSettings PlumbingSettings,
    IReadOnlyList<BuildingLevel>? Levels = null,
    Guid? ActiveLevelId = null,
    IReadOnlyList<PersistedRoomLabel>? RoomLabels = null,
    IReadOnlyList<PersistedLayerVisibility>? LayerVisibility = null)
{
    /// <summary>Current project schema version.</summary>
    public const int CurrentSchemaVersion = 14;
}
