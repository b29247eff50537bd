/*
 * Lists plumbing fixture kinds, the two ends of a pipe, and the water, drain and vent system
 * kinds.
 */
namespace TordaVel.BuildingModel;

public enum PlumbingFixtureKind
{
    Sink,
    Toilet,
    Bathtub,
    Shower,
    WaterHeater,
    HoseBib,
    FloorDrain,
    Cleanout
}

public enum PlumbingPipeEndpoint
{
    Start,
    End
}

public enum PlumbingSystemKind
{
    ColdWater,
    HotWater,
    DrainWaste,
    Vent
}
