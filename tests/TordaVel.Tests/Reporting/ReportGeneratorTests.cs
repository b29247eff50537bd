/*
 * Tests for report generators built on model results: the room schedule, the structural analysis
 * report, the HVAC system report and the cut-list report. Each test builds its model data, runs
 * the analysis or optimization the report is based on, and checks table names, row counts and
 * selected cells of the returned workbook.
 */
using TordaVel.BuildingModel;
using TordaVel.Estimating;
using TordaVel.Geometry;
using TordaVel.Reporting;
using TordaVel.Tests.Estimating;

namespace TordaVel.Tests.Reporting;

public class ReportGeneratorTests
{
    [Fact]
    public void Room_schedule_lists_the_detected_room_with_its_area()
    {
        var rooms = ReportingModel.DetectRooms(ReportingModel.CreateRoomDocument());

        // The room document yields one detected room, and so one schedule row.
        var row = Assert.Single(new RoomScheduleGenerator().Create(rooms));

        Assert.Equal(rooms[0].Id, row.RoomId);
        Assert.Equal(rooms[0].Area, row.Area, 9);
        // The area falls between 20 and 24 square metres, and a room with no level is listed as
        // Unassigned.
        Assert.InRange(row.Area, 20, 24);
        Assert.Equal("Unassigned", row.LevelName);
    }

    [Fact]
    public void Structural_analysis_report_summarises_the_analysis_in_four_tables()
    {
        var document = ReportingModel.CreateRoomDocument();
        var analysis = new StructuralAnalysisService().Analyze(document);

        // A project name made only of spaces gives the summary a Scope of "Project".
        var workbook = new StructuralAnalysisReportGenerator().Generate(
            new StructuralAnalysisReportRequest(analysis, document.Elements, ReportUnitSystem.Imperial, "  "));

        Assert.Equal(["Structural Summary", "Structural Findings", "Load Path Nodes", "Load Path Connections"],
            workbook.Tables.Select(table => table.Name));
        // The workbook takes its creation time from the analysis rather than from the clock.
        Assert.Equal(analysis.GeneratedAtUtc, workbook.CreatedAt);
        var summary = workbook.Tables[0].Rows.ToDictionary(row => row.Cells[0].Text, row => row.Cells[1].Text);
        Assert.Equal("Project", summary["Scope"]);
        Assert.Equal(analysis.Findings.Count.ToString(), summary["Findings"]);
        Assert.Equal(analysis.LoadPathNodes.Count, workbook.Tables[2].Rows.Count);
        // In imperial units, every non-empty eighth column of the node table is labelled ft^2.
        Assert.All(workbook.Tables[2].Rows.Where(row => row.Cells[7].Value is not null),
            row => Assert.Equal("ft^2", row.Cells[7].Text));
    }

    [Fact]
    public void Hvac_system_report_totals_airflow_per_system_and_filters_to_the_active_level()
    {
        var placement = new HvacPlacementService();
        var assembly = TestModel.HvacAssembly();
        var system = new HvacSystemReference(Guid.NewGuid(), "AHU-1", HvacSystemKind.ForcedAir);
        // Supply and return ducts on the same system, each 5 m long, carrying airflows of 1000 and
        // 600.
        var supply = placement.CreateDuct("Supply", [new Point2D(0, 0), new Point2D(5, 0)], 2.4, 2.4, HvacDuctShape.Round, 0.2, 0.2, 0.2,
            new HvacDuctData(HvacAirPathKind.Supply, HvacDuctShape.Round, new HvacAirflowData(1000)), assembly, "test", system);
        var @return = placement.CreateDuct("Return", [new Point2D(0, 1), new Point2D(5, 1)], 2.4, 2.4, HvacDuctShape.Round, 0.25, 0.25, 0.25,
            new HvacDuctData(HvacAirPathKind.Return, HvacDuctShape.Round, new HvacAirflowData(600)), assembly, "test", system);
        var document = new BuildingModelDocument();
        document.Add(supply);
        document.Add(@return);
        // Joining the two End ports gives the connectivity table its single row.
        document.Connect(supply.Id, "End", @return.Id, "End", ConnectionKind.HvacConnected, "test");

        var workbook = new HvacSystemReportGenerator().Generate(
            new HvacSystemReportRequest([supply, @return], [], ReportUnitSystem.Imperial));
        // Filtering to a new level id that no duct is on leaves every table empty.
        var filtered = new HvacSystemReportGenerator().Generate(
            new HvacSystemReportRequest([supply, @return], [], ReportUnitSystem.Metric, Guid.NewGuid(), ActiveLevelOnly: true));

        var summary = Assert.Single(workbook.Tables[0].Rows);
        Assert.Equal(["AHU-1", "ForcedAir", "2"], summary.Cells.Take(3).Select(cell => cell.Text));
        // Two 5 m ducts make 10 m, reported in feet: 10 × 3.280839895 ≈ 32.81.
        Assert.Equal(10 * 3.280839895, (double)summary.Cells[3].Value!, 6);
        Assert.Equal(1000d, summary.Cells[4].Value);
        Assert.Equal(600d, summary.Cells[5].Value);
        // The duct schedule lists both ducts.
        Assert.Equal(2, workbook.Tables[1].Rows.Count);
        Assert.Equal("HvacConnected", Assert.Single(Assert.Single(workbook.Tables, table => table.Name == "HVAC Connectivity").Rows).Cells[4].Text);
        Assert.All(filtered.Tables, table => Assert.Empty(table.Rows));
    }

    [Fact]
    public void Cut_list_report_lists_each_material_a_total_and_the_board_plans()
    {
        var document = ReportingModel.CreateRoomDocument();
        var takeoff = new QuantityTakeoffService().Generate(document.Elements);
        // The only stock is 2.4 m with zero kerf, so two 1.2 m cuts fill one board exactly.
        var profile = new CutOptimizationProfile([new StockLengthOption(2.4)], [SheetStockOption.FourByEightFeet()], KerfMeters: 0);
        var optimization = new CutListOptimizationEngine().Optimize(new CutListOptimizationRequest(
            takeoff, profile, [new LinearCutDemand("STUD", "Studs", 1.2, 2), new LinearCutDemand("STUD", "Studs", 2.2, 1)], []));

        var workbook = new CutListReportGenerator().Generate(optimization);

        Assert.Equal(["Cut List Summary", "Linear Cut Plan", "Sheet Cut Plan"], workbook.Tables.Select(table => table.Name));
        var summary = workbook.Tables[0].Rows;
        // One row per optimized material, plus a closing total row.
        Assert.Equal(optimization.Materials.Count + 1, summary.Count);
        // Two 2.4 m boards hold 1.2 + 1.2 and 2.2: the 0.2 m offcut is waste, 4.17 % of 4.8 m.
        Assert.Equal(0.2 / 4.8 * 100, (double)Assert.Single(summary, row => row.Cells[0].Text == "STUD").Cells[6].Value!, 6);
        Assert.Equal("Total", summary[^1].Cells[0].Text);
        // The total row's tenth cell carries the optimization's total savings.
        Assert.Equal(optimization.TotalSavings, summary[^1].Cells[9].Value);
        Assert.Contains(workbook.Tables[1].Rows, row => row.Cells[0].Text == "STUD" && row.Cells[3].Text == "1.2 + 1.2");
    }
}
