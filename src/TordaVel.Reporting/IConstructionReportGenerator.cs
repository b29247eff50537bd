/*
 * Declares the report-generator contracts: each turns a request or source data into a
 * ReportWorkbook, except the room schedule generator, which returns schedule rows for rooms.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Reporting;

public interface IConstructionReportGenerator
{
    ReportWorkbook Generate(ConstructionReportRequest request);
}

public interface IRoomScheduleGenerator
{
    IReadOnlyList<RoomScheduleRow> Create(IEnumerable<Room> rooms);
}

public interface ICutListReportGenerator
{
    ReportWorkbook Generate(Estimating.CutListOptimizationReport report);
}

public interface IHvacSystemReportGenerator
{
    ReportWorkbook Generate(HvacSystemReportRequest request);
}

public interface IStructuralAnalysisReportGenerator
{
    ReportWorkbook Generate(StructuralAnalysisReportRequest request);
}

public enum ReportUnitSystem
{
    Metric,
    Imperial
}
