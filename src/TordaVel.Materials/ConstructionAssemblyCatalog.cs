/*
 * Enumerations that classify construction assemblies and floor and foundation systems. Members
 * take implicit sequential values from zero, so inserting or reordering members changes their
 * numeric values.
 */
namespace TordaVel.Materials;

public enum ConstructionAssemblyType
{
    Wall,
    Door,
    Window,
    Floor,
    Roof,
    Foundation,
    Ceiling,
    Electrical,
    Plumbing,
    Hvac,
    VerticalConnector,
    ImportedSymbol,
    Cabinet
}

public enum FloorSystemType
{
    WoodFraming,
    Slab,
    RaisedFloor
}

public enum FoundationSystemType
{
    Slab,
    Basement,
    Crawlspace,
    Pier,
    StemWall
}
