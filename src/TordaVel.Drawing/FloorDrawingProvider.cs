/*
 * Draws a floor as two primitives over the same footprint: a faint filled shape with alpha 42, and
 * an unfilled, nearly opaque edge with alpha 210 and a heavier stroke. Both are tied to the
 * floor's id on one layer.
 */
namespace TordaVel.Drawing;

using TordaVel.BuildingModel;

/// <summary>Creates shared 2D drafting primitives for a floor model.</summary>
public sealed class FloorDrawingProvider
{
    /// <summary>Creates floor plan, filled footprint, and edge primitives.</summary>
    public IReadOnlyList<DrawingPrimitive> Create(FloorElement floor, Guid layerId)
    {
        ArgumentNullException.ThrowIfNull(floor);
        ValidateLayer(layerId);
        // The fill is listed before the outline, so the edge follows the fill in list order.
        return
        [
            new PolygonDrawingPrimitive(
                Guid.NewGuid(),
                floor.Id,
                layerId,
                floor.Footprint,
                true,
                new DrawingColor(176, 150, 104, 42),
                0.1),
            new PolygonDrawingPrimitive(
                Guid.NewGuid(),
                floor.Id,
                layerId,
                floor.Footprint,
                false,
                new DrawingColor(205, 176, 118, 210),
                1.4)
        ];
    }

    private static void ValidateLayer(Guid layerId)
    {
        // An empty layer id is rejected, matching the check in both electrical providers.
        if (layerId == Guid.Empty)
        {
            throw new ArgumentException("A layer identifier is required.", nameof(layerId));
        }
    }
}
