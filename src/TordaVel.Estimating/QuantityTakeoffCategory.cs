/*
 * Lists the trade categories that quantity takeoff sorts material counts into, covering framing,
 * foundation, envelope, finishes, plumbing, electrical, HVAC and cabinetry.
 */
using TordaVel.BuildingModel;
using TordaVel.Materials;

namespace TordaVel.Estimating;

/// <summary>
/// Members take default integer values in declaration order, so inserting or reordering one shifts
/// the value of every member after it.
/// </summary>
public enum QuantityTakeoffCategory
{
    Studs,
    Headers,
    Plates,
    Joists,
    Concrete,
    Rebar,
    Gravel,
    Excavation,
    Fill,
    AnchorBolts,
    VaporBarrier,
    Drywall,
    Insulation,
    Roofing,
    Rafters,
    MetalRoofing,
    Siding,
    Trim,
    Fascia,
    Soffit,
    Ventilation,
    Paint,
    Flooring,
    Doors,
    Windows,
    Fasteners,
    Sealants,
    Flashing,
    PlumbingPipe,
    PlumbingFittings,
    PlumbingFixtures,
    PlumbingConnections,
    ElectricalWire,
    ElectricalDevices,
    ElectricalPanels,
    ElectricalCircuits,
    ElectricalBoxes,
    Conduit,
    HvacSupplyRegisters,
    HvacReturns,
    HvacDuctLength,
    HvacDuctFittings,
    HvacEquipment,
    HvacControls,
    HvacSupports,
    HvacZones,
    Cabinetry,
    Countertops,
    CabinetHardware,
    /// <summary>
    /// Catch-all category for quantities that fit none of the named trades.
    /// </summary>
    Other,
}
