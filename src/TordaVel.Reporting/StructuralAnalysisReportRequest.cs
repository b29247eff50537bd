using TordaVel.BuildingModel;

namespace TordaVel.Reporting;

/// <summary>
/// Describes a structural analysis report package request.
/// </summary>
public sealed record StructuralAnalysisReportRequest(
    StructuralAnalysisResult Analysis,
    IEnumerable<BuildingElement> Elements,
    ReportUnitSystem UnitSystem = ReportUnitSystem.Metric,
    string ScopeName = "Project");
