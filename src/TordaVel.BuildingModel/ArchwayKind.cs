/*
 * Defines the two archway shapes: square and curved.
 */
namespace TordaVel.BuildingModel;

public enum ArchwayKind
{
    Square,
    Curved
}
