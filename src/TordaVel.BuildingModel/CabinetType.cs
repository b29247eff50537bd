/*
 * Lists the cabinet types, from base and wall cabinets through to vanities and islands.
 */
namespace TordaVel.BuildingModel;

public enum CabinetType
{
    Base,
    Wall,
    Tall,
    SinkBase,
    DrawerBase,
    Corner,
    Pantry,
    Vanity,
    Island
}
