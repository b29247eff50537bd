/*
 * Immutable record pairing an HVAC element's id and system reference with nullable data and
 * geometry parts for ducts, registers, equipment, thermostats and zones.
 */
using TordaVel.BuildingModel;

namespace TordaVel.UI.ViewModels;

public sealed record HvacPropertyUpdate(
    Guid ElementId,
    HvacSystemReference System,
    HvacDuctData? Duct,
    HvacDuctGeometry? DuctGeometry,
    HvacRegisterData? Register,
    HvacEquipmentData? Equipment,
    HvacThermostatData? Thermostat,
    HvacZoneData? Zone,
    HvacDeviceGeometry? DeviceGeometry,
    HvacZoneGeometry? ZoneGeometry);
