/*
 * Port names that Attach uses to join a wall body to its hosted opening.
 */
namespace TordaVel.BuildingModel;

public static class WallOpeningPorts
{
    public const string WallBody = "WallBody";

    public const string Host = "Host";
}
