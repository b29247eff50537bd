/*
 * Tests for turning report workbooks into PDF, Excel and CSV bytes, and for the table set the
 * construction report builds. ReportExportService is given one exporter per format, picks one by
 * the requested format, and refuses a format it has no exporter for. The construction tests run
 * the room document through takeoff, estimate and validation before generating the workbook. The
 * other tests build small workbooks by hand to pin down CSV quoting, Excel cell types and sheet
 * names, and PDF paging.
 */
using System.Text;
using ClosedXML.Excel;
using TordaVel.Estimating;
using TordaVel.Reporting;
using TordaVel.Validation;

namespace TordaVel.Tests.Reporting;

public class ReportExportTests
{
    /// <summary>
    /// Shared service holding the PDF, Excel and CSV exporters.
    /// </summary>
    private static readonly ReportExportService ExportService = new(
        [new PdfReportExporter(), new ExcelReportExporter(), new CsvReportExporter()]);

    [Fact]
    public void Construction_reports_export_as_pdf_excel_and_csv()
    {
        var document = ReportingModel.CreateRoomDocument();
        var rooms = ReportingModel.DetectRooms(document);
        // The catalog is every material already attached to the model's elements.
        var catalog = document.Elements.SelectMany(element => element.Materials).ToArray();
        var takeoff = new QuantityTakeoffService().Generate(document.Elements);
        var estimate = new EstimateService(new QuantityTakeoffService()).Generate(
            new EstimateRequest(document.Elements, rooms, catalog, PricingScenario.ResidentialDefault));
        var validation = new BuildingValidationEngine(BuildingValidationEngine.DefaultRules()).Validate(document, rooms);

        var workbook = new ConstructionReportGenerator().Generate(new ConstructionReportRequest(
            document.Elements, rooms, takeoff, estimate, ReportUnitSystem.Metric, catalog, [], validation));

        var pdf = ExportService.Export(workbook, ReportExportFormat.Pdf);
        var pdfText = Encoding.Latin1.GetString(pdf.Content);
        Assert.Equal(".pdf", pdf.FileExtension);
        Assert.StartsWith("%PDF", pdfText);
        Assert.Contains("Bill of Materials", pdfText);
        Assert.Contains("STUD", pdfText);

        var excel = ExportService.Export(workbook, ReportExportFormat.Excel);
        // The Excel bytes are reopened with ClosedXML to check the real workbook, which has one
        // worksheet per table.
        using (var opened = new XLWorkbook(new MemoryStream(excel.Content)))
        {
            Assert.Equal(workbook.Tables.Count, opened.Worksheets.Count);
            var costs = opened.Worksheet("Cost Estimate");
            Assert.Equal("Trade", costs.Cell(1, 1).GetString());
            Assert.Contains(costs.RowsUsed(), row => row.Cell(1).GetString() == "Project Total");
            // The last used row is the project total, compared as a double to six decimal places.
            Assert.Equal((double)estimate.ProjectTotal.Total, costs.LastRowUsed()!.Cell(8).GetDouble(), 6);
        }

        var csv = Encoding.UTF8.GetString(ExportService.Export(workbook, ReportExportFormat.Csv).Content);
        // Each CSV table starts with a line holding its name, then the header row, with CRLF line
        // endings.
        Assert.Contains("Quantity Takeoff\r\nCategory,SKU,Description,Unit,Base Quantity,Waste Quantity,Total Quantity,Source Count\r\n", csv);
        Assert.Contains("STUD", csv);
        Assert.Contains("Room Schedule", csv);
    }

    [Fact]
    public void Construction_workbook_keeps_its_table_order_and_category_tables_only_count_their_elements()
    {
        var document = ReportingModel.CreateRoomDocument();
        var takeoff = new QuantityTakeoffService().Generate(document.Elements);
        var estimate = new EstimateService(new QuantityTakeoffService()).Generate(
            new EstimateRequest(document.Elements, [], [], PricingScenario.ResidentialDefault));

        // Rooms and catalog are empty here, so only the element-driven tables have content to
        // show.
        var workbook = new ConstructionReportGenerator().Generate(
            new ConstructionReportRequest(document.Elements, [], takeoff, estimate));

        Assert.Equal(
            ["Story Summary", "Bill of Materials", "Quantity Takeoff", "Room Schedule", "Door Schedule", "Window Schedule",
             "Cost Estimate", "Foundation Report", "Roof Report", "Floor Report", "Plumbing System Report",
             "Plumbing Fixture Schedule", "Plumbing Material Report", "Level Quantity Takeoff", "Level Cost Summary",
             "Prefab Cabinet Cost Summary", "HVAC System Summary", "HVAC Duct Schedule", "HVAC Terminal and Equipment Schedule",
             "HVAC Zone Schedule", "HVAC Connectivity", "Model Validation", "Material Summary"],
            workbook.Tables.Select(table => table.Name));
        // Walls feed none of the foundation, roof, floor or plumbing categories.
        Assert.All(
            workbook.Tables.Where(table => table.Name is "Foundation Report" or "Roof Report" or "Floor Report" or "Plumbing Material Report"),
            table => Assert.Empty(table.Rows));
        var story = Assert.Single(workbook.Tables[0].Rows);
        // The room document's elements fall under a single Unassigned story row.
        Assert.Equal(["Unassigned", "Unassigned", "", "", "", "0", "0", "4", "4"], story.Cells.Take(9).Select(cell => cell.Text));
    }

    [Fact]
    public void Csv_quotes_fields_with_separators_and_cells_use_the_invariant_culture()
    {
        // The first value holds a comma and quotes; the second row holds a null and a boolean.
        var workbook = new ReportWorkbook("T", DateTimeOffset.UnixEpoch,
            [new ReportTable("Notes", ["Name", "Value"], [ReportRow.FromValues("a, \"b\"", 2.5), ReportRow.FromValues(null, true)])]);

        var csv = Encoding.UTF8.GetString(new CsvReportExporter().Export(workbook));

        // The comma forces quoting and each inner quote is doubled; null becomes an empty field,
        // true is written as True, and 2.5 keeps a dot as its decimal separator.
        Assert.Equal("Notes\r\nName,Value\r\n\"a, \"\"b\"\"\",2.5\r\n,True\r\n", csv);
    }

    [Fact]
    public void Excel_writes_numbers_as_numbers_and_cuts_long_sheet_names()
    {
        var workbook = new ReportWorkbook("T", DateTimeOffset.UnixEpoch,
            [new ReportTable("HVAC Terminal and Equipment Schedule", ["Name", "CFM"], [ReportRow.FromValues("AHU-1", 1200m)])]);

        using var opened = new XLWorkbook(new MemoryStream(new ExcelReportExporter().Export(workbook)));

        var sheet = Assert.Single(opened.Worksheets);
        // Excel limits sheet names to 31 characters, so the 36-character table name is cut after
        // "Sch".
        Assert.Equal("HVAC Terminal and Equipment Sch", sheet.Name);
        // The decimal 1200 is stored as a numeric cell that reads back as a double.
        Assert.Equal(1200d, sheet.Cell(2, 2).GetDouble());
    }

    [Fact]
    public void Pdf_starts_a_new_page_when_a_table_runs_past_the_bottom_margin()
    {
        // 200 single-cell rows, far more than one page can hold.
        var rows = Enumerable.Range(1, 200).Select(index => ReportRow.FromValues($"Row {index}")).ToArray();
        var workbook = new ReportWorkbook("Long", DateTimeOffset.UnixEpoch, [new ReportTable("Rows", ["Name"], rows)]);

        var pdf = Encoding.Latin1.GetString(new PdfReportExporter().Export(workbook));

        // The page tree counts five pages, and the last row still appears.
        Assert.Contains("/Count 5", pdf);
        Assert.Contains("(Row 200) Tj", pdf);
    }

    [Fact]
    public void Export_service_refuses_a_format_without_an_exporter()
    {
        // Only a CSV exporter is registered, so a PDF request fails.
        var service = new ReportExportService([new CsvReportExporter()]);
        var workbook = new ReportWorkbook("T", DateTimeOffset.UnixEpoch, []);

        Assert.Throws<NotSupportedException>(() => service.Export(workbook, ReportExportFormat.Pdf));
    }
}
