/*
 * Places a material may be used: interior, exterior, or both.
 */
namespace TordaVel.Materials;

public enum MaterialUseLocation
{
    Interior,
    Exterior,
    InteriorExterior
}
