/*
 * Declares how a room, door, window or material schedule is created and placed within sheet
 * bounds.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Reporting.Blueprints;

public interface IBlueprintScheduleService
{
    PlacedBlueprintSchedule Create(
        BlueprintScheduleKind kind,
        SheetRectangle bounds,
        IEnumerable<BuildingElement> elements,
        IEnumerable<Room> rooms);
}
