/*
 * Defines the four door swing directions: left or right, in or out.
 */
namespace TordaVel.BuildingModel;

public enum DoorSwingDirection
{
    LeftIn,
    RightIn,
    LeftOut,
    RightOut
}
