/*
 * Lays a workbook out as lines of text on landscape ISO A4 pages and writes them through the
 * blueprint vector PDF writer: the title and time, then per table its name, header and rows with
 * cells joined by " | ". A new page starts when the next line would pass the bottom margin.
 */
using TordaVel.Reporting.Blueprints;

namespace TordaVel.Reporting;

public sealed class PdfReportExporter : IReportWorkbookExporter
{
    private const double MarginMillimeters = 10;
    private const double TextHeightMillimeters = 2.5;
    private const double LineHeightMillimeters = 4;

    public string FileExtension => ".pdf";
    public string ContentType => "application/pdf";

    public byte[] Export(ReportWorkbook workbook)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        var lines = new List<string> { workbook.Title, $"Generated: {workbook.CreatedAt:yyyy-MM-dd HH:mm:ss zzz}" };
        foreach (var table in workbook.Tables)
        {
            lines.Add(string.Empty);
            lines.Add(table.Name);
            lines.Add(string.Join(" | ", table.Columns));
            lines.AddRange(table.Rows.Count == 0
                ? ["(no rows)"]
                : table.Rows.Select(row => string.Join(" | ", row.Cells.Select(cell => cell.Text))));
        }

        var size = SheetSize.CreateStandard(SheetStandard.IsoA4, SheetOrientation.Landscape);
        var printable = new SheetMargins(MarginMillimeters, MarginMillimeters, MarginMillimeters, MarginMillimeters).GetPrintableArea(size);
        var linesPerPage = (int)(printable.HeightMillimeters / LineHeightMillimeters);
        var pages = lines
            .Chunk(linesPerPage)
            .Select((pageLines, index) => new BlueprintVectorPage(
                Guid.NewGuid(),
                (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                size,
                pageLines
                    .Select((text, line) => (Text: text, Line: line))
                    .Where(item => item.Text.Length > 0)
                    .Select(item => (BlueprintVectorCommand)new BlueprintTextCommand(
                        item.Text,
                        new SheetRectangle(printable.XMillimeters, printable.YMillimeters + item.Line * LineHeightMillimeters, printable.WidthMillimeters, LineHeightMillimeters),
                        TextHeightMillimeters,
                        PrintColor.Black,
                        AllowMultipleLines: false,
                        ClipBounds: printable))
                    .ToArray()))
            .ToArray();
        return new BlueprintPdfWriter().Write(new BlueprintVectorDocument(pages), workbook.Title, "TordaVel");
    }
}
