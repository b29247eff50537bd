/*
 * Lists the kinds of building level and the kinds of vertical connector between levels.
 */
namespace TordaVel.BuildingModel;

public enum BuildingLevelType
{
    Foundation,
    Basement,
    Standard,
    Attic,
    Roof
}

public enum VerticalConnectorKind
{
    Stair,
    Shaft,
    PlumbingRiser,
    ElectricalRiser,
    MechanicalChase
}
