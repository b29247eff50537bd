/*
 * Writes a workbook as an .xlsx file with one worksheet per table: the header in row 1 and one row
 * per report row below it. Numbers and flags are written as typed cells and everything else as its
 * text. Worksheet names are cut to Excel's 31-character limit.
 */
using ClosedXML.Excel;

namespace TordaVel.Reporting;

public sealed class ExcelReportExporter : IReportWorkbookExporter
{
    public string FileExtension => ".xlsx";
    public string ContentType => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    public byte[] Export(ReportWorkbook workbook)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        using var excel = new XLWorkbook();
        excel.Properties.Title = workbook.Title;
        foreach (var table in workbook.Tables)
        {
            var sheet = excel.Worksheets.Add(table.Name.Length > 31 ? table.Name[..31] : table.Name);
            for (var column = 0; column < table.Columns.Count; column++)
            {
                sheet.Cell(1, column + 1).Value = table.Columns[column];
            }

            for (var row = 0; row < table.Rows.Count; row++)
            {
                var cells = table.Rows[row].Cells;
                for (var column = 0; column < cells.Count; column++)
                {
                    sheet.Cell(row + 2, column + 1).Value = cells[column].Value switch
                    {
                        null => Blank.Value,
                        bool flag => flag,
                        double or float or decimal or int or long => Convert.ToDouble(cells[column].Value, System.Globalization.CultureInfo.InvariantCulture),
                        _ => cells[column].Text
                    };
                }
            }
        }

        using var stream = new MemoryStream();
        excel.SaveAs(stream);
        return stream.ToArray();
    }
}
