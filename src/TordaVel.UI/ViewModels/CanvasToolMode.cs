/*
 * Lists the canvas tool modes for selecting and moving, drawing building parts, electrical,
 * plumbing and HVAC items, symbols and cabinets, and editing footprints or roof supports.
 */
namespace TordaVel.UI.ViewModels;

public enum CanvasToolMode
{
    /// <summary>
    /// Members take values in declaration order starting at 0, so inserting a member shifts the
    /// value of every member after it.
    /// </summary>
    Select,
    Pan,
    Move,
    Wall,
    Door,
    Window,
    Archway,
    Floor,
    Roof,
    Foundation,
    VerticalConnector,
    ElectricalWire,
    ElectricalOutlet,
    ElectricalSwitch,
    ElectricalLight,
    ElectricalFan,
    ElectricalPanel,
    PlumbingColdWater,
    PlumbingHotWater,
    PlumbingDrainWaste,
    PlumbingVent,
    PlumbingFixture,
    HvacSupplyDuct,
    HvacReturnDuct,
    HvacExhaustDuct,
    HvacFreshAirDuct,
    HvacSupplyRegister,
    HvacReturnRegister,
    HvacAirHandler,
    HvacCondenser,
    HvacThermostat,
    HvacZone,
    Symbol,
    Cabinet,
    EditFootprint,
    PickRoofSupports
}
