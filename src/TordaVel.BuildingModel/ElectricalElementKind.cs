/*
 * Lists electrical element kinds: wires, outlets, switches, fixtures and the breaker panel.
 */
namespace TordaVel.BuildingModel;

public enum ElectricalElementKind
{
    Wire,
    Outlet,
    LightSwitch,
    LightFixture,
    CeilingFanFixture,
    BreakerPanel
}
