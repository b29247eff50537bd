/*
 * Turns rooms into schedule rows, sorted by level number, then by level name, room number and room
 * name ignoring case, and returns them as a fixed array.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Reporting;

/// <inheritdoc />
public sealed class RoomScheduleGenerator : IRoomScheduleGenerator
{
    /// <inheritdoc />
    public IReadOnlyList<RoomScheduleRow> Create(IEnumerable<Room> rooms)
    {
        ArgumentNullException.ThrowIfNull(rooms);

        // A missing level number maps to int.MinValue, so those rooms sort ahead of every numbered
        // level.
        return rooms
            .OrderBy(room => room.LevelNumber ?? int.MinValue)
            .ThenBy(room => room.LevelName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(room => room.Number, StringComparer.OrdinalIgnoreCase)
            .ThenBy(room => room.Name, StringComparer.OrdinalIgnoreCase)
            .Select(room => new RoomScheduleRow(
                room.Id,
                room.Number,
                room.Name,
                room.Area,
                room.Perimeter,
                room.WallArea,
                room.FloorArea,
                room.CeilingArea,
                room.Volume,
                room.LevelId,
                room.LevelName))
            .ToArray();
    }
}
