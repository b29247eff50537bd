/*
 * Maps each vertical connector kind to a fill colour and returns its footprint polygon as a single
 * primitive tied to the connector's id.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Drawing;

public sealed class VerticalConnectorDrawingProvider
{
    public IReadOnlyList<DrawingPrimitive> Create(VerticalConnectorElement connector, Guid layerId)
    {
        ArgumentNullException.ThrowIfNull(connector);
        // An empty layer id is rejected, so every primitive belongs to a real layer.
        if (layerId == Guid.Empty) throw new ArgumentException("A layer identifier is required.", nameof(layerId));

        // Any kind not listed falls back to the last colour instead of throwing.
        DrawingColor color = connector.ConnectorKind switch
        {
            VerticalConnectorKind.Stair => new DrawingColor(190, 125, 235, 150),
            VerticalConnectorKind.MechanicalChase => new DrawingColor(145, 105, 205, 140),
            VerticalConnectorKind.Shaft => new DrawingColor(70, 190, 205, 150),
            VerticalConnectorKind.PlumbingRiser => new DrawingColor(80, 145, 240, 150),
            VerticalConnectorKind.ElectricalRiser => new DrawingColor(165, 175, 185, 150),
            _ => new DrawingColor(175, 125, 215, 150)
        };
        return
        [
            new PolygonDrawingPrimitive(Guid.NewGuid(), connector.Id, layerId, connector.Footprint, true, color, 2d)
        ];
    }
}
