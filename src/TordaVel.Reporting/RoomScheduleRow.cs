using TordaVel.BuildingModel;

namespace TordaVel.Reporting;

/// <summary>
/// A typed room schedule row independent of any UI control.
/// </summary>
public sealed record RoomScheduleRow(
    Guid RoomId,
    string Number,
    string Name,
    double Area,
    double Perimeter,
    double WallArea,
    double FloorArea,
    double CeilingArea,
    double Volume,
    Guid? LevelId = null,
    string LevelName = "Unassigned");
