using TordaVel.BuildingModel;
using TordaVel.Estimating;
using TordaVel.Materials;
using TordaVel.Validation;

namespace TordaVel.Reporting;

/// <summary>
/// Describes a construction report package request. A null catalog falls back to the elements'
/// own materials and null levels to none.
/// </summary>
public sealed record ConstructionReportRequest(
    IEnumerable<BuildingElement> Elements,
    IEnumerable<Room> Rooms,
    QuantityTakeoffReport QuantityTakeoff,
    EstimateReport Estimate,
    ReportUnitSystem UnitSystem = ReportUnitSystem.Metric,
    IEnumerable<MaterialDefinition>? MaterialCatalog = null,
    IEnumerable<BuildingLevel>? Levels = null,
    ValidationReport? Validation = null,
    CabinetCostReport? CabinetCost = null);
