/*
 * The plumbing analysis result: per-system summaries, per-pipe and source-to-fixture hydraulics,
 * and the issues found, stamped with the time it was made.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Validation;

public sealed record PlumbingNetworkReport(
    DateTimeOffset CreatedAt,
    IReadOnlyList<PlumbingSystemSummary> Systems,
    IReadOnlyList<PlumbingHydraulicResult> Hydraulics,
    IReadOnlyList<PlumbingFixtureHydraulicResult> FixtureHydraulics,
    IReadOnlyList<ValidationIssue> Issues);

/// <summary>
/// The best route found from one supply pipe to one fixture: pipes used, developed length, summed
/// pressure loss and the residual pressure left at the fixture.
/// </summary>
public sealed record PlumbingFixtureHydraulicResult(
    Guid FixtureId,
    string FixtureName,
    PlumbingSystemKind System,
    Guid SourcePipeId,
    int PipeCount,
    double DevelopedLengthMeters,
    double PressureLossKilopascals,
    double ResidualPressureKilopascals);
