/*
 * Enumerations naming the supported roof shapes and roof covering kinds.
 */
namespace TordaVel.Materials;

public enum RoofSystemType
{
    Gable,
    Hip,
    Shed,
    Flat
}

public enum RoofCoveringType
{
    Shingles,
    Metal
}
