/*
 * Converts symbol primitives field by field in both directions, with style conversion handed to
 * PersistedSymbolPrimitiveStyle. The save request only groups its inputs and does no conversion of
 * its own.
 */
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Core.Projects;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.Persistence.Projects;

public sealed record PersistedSymbolVectorPrimitive(
    SymbolPrimitiveKind Kind,
    IReadOnlyList<Point2D> Points,
    string Layer,
    PersistedSymbolPrimitiveStyle Style,
    double WidthMeters,
    double HeightMeters,
    double RadiusMeters,
    string Text,
    string PathData)
{
    public static PersistedSymbolVectorPrimitive FromDomain(SymbolVectorPrimitive primitive)
    {
        return new PersistedSymbolVectorPrimitive(
            primitive.Kind,
            primitive.Points.ToArray(),
            primitive.Layer,
            PersistedSymbolPrimitiveStyle.FromDomain(primitive.Style),
            primitive.WidthMeters,
            primitive.HeightMeters,
            primitive.RadiusMeters,
            primitive.Text,
            primitive.PathData);
    }

    public SymbolVectorPrimitive ToDomain()
    {
        return new SymbolVectorPrimitive(
            Kind,
            Points,
            Layer,
            Style.ToDomain(),
            WidthMeters,
            HeightMeters,
            RadiusMeters,
            Text,
            PathData);
    }
}

/// <summary>
/// Only the first seven values are required; the rest default to null when omitted. MaterialCatalog
/// is an IEnumerable, so a lazy sequence runs when it is read, not when the request is created.
/// </summary>
public sealed record ProjectSaveRequest(
    Guid ProjectId,
    string Name,
    BuildingModelDocument Document,
    AppSettings Settings,
    ProjectCameraState Camera,
    UndoHistorySnapshot UndoHistory,
    IEnumerable<MaterialDefinition> MaterialCatalog,
    DateTimeOffset? CreatedAt = null,
    ProjectPublishingInformation? PublishingInformation = null,
    PersistedBlueprintPublishingState? BlueprintPublishing = null,
    PersistedElectricalSettings? ElectricalSettings = null,
    PersistedPlumbingSettings? PlumbingSettings = null,
    Guid? ActiveLevelId = null,
    IReadOnlyList<PersistedRoomLabel>? RoomLabels = null,
    IReadOnlyList<PersistedLayerVisibility>? LayerVisibility = null);
