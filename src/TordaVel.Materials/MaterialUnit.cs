/*
 * Units in which a material quantity is counted or measured.
 */
namespace TordaVel.Materials;

public enum MaterialUnit
{
    Each,
    LinearMeter,
    SquareMeter,
    CubicMeter,
    Kilogram,
    Liter,
    Package,
    Roll,
    Sheet
}
