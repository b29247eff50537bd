using TordaVel.BuildingModel;

namespace TordaVel.Reporting;

/// <summary>
/// Describes an HVAC system report request; with ActiveLevelOnly and an ActiveLevelId only that
/// level's HVAC elements are reported.
/// </summary>
public sealed record HvacSystemReportRequest(
    IEnumerable<BuildingElement> Elements,
    IEnumerable<BuildingLevel> Levels,
    ReportUnitSystem UnitSystem = ReportUnitSystem.Metric,
    Guid? ActiveLevelId = null,
    bool ActiveLevelOnly = false);
