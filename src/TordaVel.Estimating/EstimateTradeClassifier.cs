/*
 * Maps each quantity-takeoff category to a fixed trade name, grouping framing, foundation,
 * finishes, roofing, exterior envelope, plumbing, electrical and HVAC items, and sends any
 * category without a case to Unclassified.
 */
using TordaVel.Estimating;
using TordaVel.Geometry;

namespace TordaVel.Estimating;

public static class EstimateTradeClassifier
{
    /// <summary>
    /// A category added to the enum gets its trade only once it has a case here; until then it is
    /// reported as Unclassified and does not fail.
    /// </summary>
    public static string ResolveTrade(QuantityTakeoffCategory category)
    {
        switch (category)
        {
            // Doors and windows belong to rough Carpentry with the framing members, not to Finish
            // Carpentry.
            case QuantityTakeoffCategory.Studs:
            case QuantityTakeoffCategory.Headers:
            case QuantityTakeoffCategory.Plates:
            case QuantityTakeoffCategory.Joists:
            case QuantityTakeoffCategory.Doors:
            case QuantityTakeoffCategory.Windows:
                return "Carpentry";
            // Site work such as excavation, fill and gravel is grouped with the foundation rather
            // than given a trade of its own.
            case QuantityTakeoffCategory.Concrete:
            case QuantityTakeoffCategory.Rebar:
            case QuantityTakeoffCategory.Gravel:
            case QuantityTakeoffCategory.Excavation:
            case QuantityTakeoffCategory.Fill:
            case QuantityTakeoffCategory.AnchorBolts:
            case QuantityTakeoffCategory.VaporBarrier:
                return "Foundation";
            case QuantityTakeoffCategory.Drywall:
            case QuantityTakeoffCategory.Paint:
                return "Interior Finishes";
            case QuantityTakeoffCategory.Insulation:
                return "Insulation";
            case QuantityTakeoffCategory.Roofing:
            case QuantityTakeoffCategory.Rafters:
            case QuantityTakeoffCategory.MetalRoofing:
            case QuantityTakeoffCategory.Fascia:
            case QuantityTakeoffCategory.Soffit:
            case QuantityTakeoffCategory.Ventilation:
                return "Roofing";
            case QuantityTakeoffCategory.Siding:
            case QuantityTakeoffCategory.Sealants:
            case QuantityTakeoffCategory.Flashing:
                return "Exterior Envelope";
            // Trim, flooring, cabinets and countertops form Finish Carpentry, a different trade
            // string from the Carpentry group above.
            case QuantityTakeoffCategory.Trim:
            case QuantityTakeoffCategory.Flooring:
            case QuantityTakeoffCategory.Cabinetry:
            case QuantityTakeoffCategory.Countertops:
            case QuantityTakeoffCategory.CabinetHardware:
                return "Finish Carpentry";
            // Fasteners are charged to General Conditions, not to the trade that installs them.
            case QuantityTakeoffCategory.Fasteners:
                return "General Conditions";
            case QuantityTakeoffCategory.PlumbingPipe:
            case QuantityTakeoffCategory.PlumbingFittings:
            case QuantityTakeoffCategory.PlumbingFixtures:
            case QuantityTakeoffCategory.PlumbingConnections:
                return "Plumbing";
            case QuantityTakeoffCategory.ElectricalWire:
            case QuantityTakeoffCategory.ElectricalDevices:
            case QuantityTakeoffCategory.ElectricalPanels:
            case QuantityTakeoffCategory.ElectricalCircuits:
            case QuantityTakeoffCategory.ElectricalBoxes:
            case QuantityTakeoffCategory.Conduit:
                return "Electrical";
            case QuantityTakeoffCategory.HvacSupplyRegisters:
            case QuantityTakeoffCategory.HvacReturns:
            case QuantityTakeoffCategory.HvacDuctLength:
            case QuantityTakeoffCategory.HvacDuctFittings:
            case QuantityTakeoffCategory.HvacEquipment:
            case QuantityTakeoffCategory.HvacControls:
            case QuantityTakeoffCategory.HvacSupports:
            case QuantityTakeoffCategory.HvacZones:
                return "HVAC";
            // Catches every enum value without a case, including integers cast to the enum that
            // are not defined members.
            default:
                return "Unclassified";
        }
    }
}
