/*
 * Turns a room into one unfilled outline of its footprint on the given layer.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Drawing;

public sealed class RoomDrawingProvider
{
    public PolygonDrawingPrimitive Create(Room room, Guid layerId)
    {
        ArgumentNullException.ThrowIfNull(room);
        if (layerId == Guid.Empty)
        {
            throw new ArgumentException("A layer identifier is required.", nameof(layerId));
        }

        // Unlike the other providers, this passes no colour and sets only a width of 1.25.
        return new PolygonDrawingPrimitive(
            Guid.NewGuid(),
            room.Id,
            layerId,
            room.Geometry.Footprint,
            false,
            null,
            1.25);
    }
}
