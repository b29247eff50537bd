/*
 * Immutable records hold each HVAC system's diagnostic counts and airflow totals, and a
 * timestamped report bundles those summaries with the validation issues found.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Validation;

public sealed record HvacSystemDiagnosticSummary(
    string SystemName,
    HvacSystemKind? SystemKind,
    int DuctCount,
    int RegisterCount,
    int EquipmentCount,
    int ThermostatCount,
    int ZoneCount,
    double TotalDuctLengthMeters,
    double SupplyAirflowCfm,
    double ReturnAirflowCfm,
    double ExhaustAirflowCfm,
    double FreshAirflowCfm,
    double EquipmentAirflowCapacityCfm,
    int OpenDuctEndpointCount);

public sealed record HvacSystemAnalysisReport(
    DateTimeOffset CreatedAt,
    IReadOnlyList<HvacSystemDiagnosticSummary> Systems,
    IReadOnlyList<ValidationIssue> Issues)
{
    /// <summary>
    /// True only when at least one issue has Error severity; an empty issue list or issues of other
    /// severities alone give false.
    /// </summary>
    public bool HasErrors => Issues.Any(issue => issue.Severity == ValidationSeverity.Error);
}
