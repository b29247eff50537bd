/*
 * The category tables of the construction workbook: each narrows the takeoff to the categories
 * the quantity takeoff gives its element kind and to the ids of those elements, through
 * CategoryReport.
 */
using TordaVel.Estimating;

namespace TordaVel.Reporting;

public sealed partial class ConstructionReportGenerator
{
    private static ReportTable FoundationReport(QuantityTakeoffReport takeoff, IReadOnlySet<Guid> elementIds, ReportUnitSystem unitSystem)
        => CategoryReport("Foundation Report", takeoff, elementIds, unitSystem,
        [
            QuantityTakeoffCategory.Concrete, QuantityTakeoffCategory.Rebar, QuantityTakeoffCategory.Gravel,
            QuantityTakeoffCategory.Excavation, QuantityTakeoffCategory.Fill, QuantityTakeoffCategory.AnchorBolts,
            QuantityTakeoffCategory.VaporBarrier
        ]);

    private static ReportTable RoofReport(QuantityTakeoffReport takeoff, IReadOnlySet<Guid> elementIds, ReportUnitSystem unitSystem)
        => CategoryReport("Roof Report", takeoff, elementIds, unitSystem,
        [
            QuantityTakeoffCategory.Rafters, QuantityTakeoffCategory.Roofing, QuantityTakeoffCategory.MetalRoofing,
            QuantityTakeoffCategory.Flashing, QuantityTakeoffCategory.Fascia, QuantityTakeoffCategory.Soffit,
            QuantityTakeoffCategory.Ventilation, QuantityTakeoffCategory.Fasteners
        ]);

    private static ReportTable FloorReport(QuantityTakeoffReport takeoff, IReadOnlySet<Guid> elementIds, ReportUnitSystem unitSystem)
        => CategoryReport("Floor Report", takeoff, elementIds, unitSystem,
        [
            QuantityTakeoffCategory.Joists, QuantityTakeoffCategory.Flooring, QuantityTakeoffCategory.Fasteners,
            QuantityTakeoffCategory.Sealants, QuantityTakeoffCategory.Concrete, QuantityTakeoffCategory.Rebar
        ]);

    private static ReportTable PlumbingMaterialReport(QuantityTakeoffReport takeoff, IReadOnlySet<Guid> elementIds, ReportUnitSystem unitSystem)
        => CategoryReport("Plumbing Material Report", takeoff, elementIds, unitSystem,
        [
            QuantityTakeoffCategory.PlumbingPipe, QuantityTakeoffCategory.PlumbingFittings,
            QuantityTakeoffCategory.PlumbingFixtures, QuantityTakeoffCategory.PlumbingConnections
        ]);
}
