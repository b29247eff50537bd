/*
 * The positioned electrical devices other than the breaker panel: outlets and switches hosted on
 * walls, and ceiling lights and fans. Each fixes its kind and category and, when no color is
 * given, takes its preset display color.
 */
namespace TordaVel.BuildingModel;

public sealed class ElectricalOutlet(
    BuildingElementDefinition definition,
    ElectricalCircuitData circuit,
    ElectricalPlacementData placement,
    ElectricalDisplayColor? displayColor = null)
    : ElectricalDevice(definition, ElectricalElementKind.Outlet, ElementCategory.ElectricalOutlet, circuit, placement,
        displayColor ?? ElectricalDisplayColor.OutletBlue);

public sealed class LightSwitch(
    BuildingElementDefinition definition,
    ElectricalCircuitData circuit,
    ElectricalPlacementData placement,
    ElectricalDisplayColor? displayColor = null)
    : ElectricalDevice(definition, ElectricalElementKind.LightSwitch, ElementCategory.LightSwitch, circuit, placement,
        displayColor ?? ElectricalDisplayColor.SwitchYellow);

public sealed class LightFixture(
    BuildingElementDefinition definition,
    ElectricalCircuitData circuit,
    ElectricalPlacementData placement,
    ElectricalDisplayColor? displayColor = null)
    : ElectricalDevice(definition, ElectricalElementKind.LightFixture, ElementCategory.LightFixture, circuit, placement,
        displayColor ?? ElectricalDisplayColor.LightOrange);

public sealed class CeilingFanFixture(
    BuildingElementDefinition definition,
    ElectricalCircuitData circuit,
    ElectricalPlacementData placement,
    ElectricalDisplayColor? displayColor = null)
    : ElectricalDevice(definition, ElectricalElementKind.CeilingFanFixture, ElementCategory.FanFixture, circuit, placement,
        displayColor ?? ElectricalDisplayColor.FanYellow);
