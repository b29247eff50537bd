/*
 * Writes every table of a workbook into one CSV text: the table name, its header row and its rows,
 * with a blank line between tables. Fields holding a comma, quote or line break are quoted.
 */
using System.Text;

namespace TordaVel.Reporting;

public sealed class CsvReportExporter : IReportWorkbookExporter
{
    public string FileExtension => ".csv";
    public string ContentType => "text/csv";

    public byte[] Export(ReportWorkbook workbook)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        var builder = new StringBuilder();
        foreach (var table in workbook.Tables)
        {
            if (builder.Length > 0)
            {
                builder.Append("\r\n");
            }

            builder.Append(Field(table.Name)).Append("\r\n");
            builder.Append(string.Join(",", table.Columns.Select(Field))).Append("\r\n");
            foreach (var row in table.Rows)
            {
                builder.Append(string.Join(",", row.Cells.Select(cell => Field(cell.Text)))).Append("\r\n");
            }
        }

        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    private static string Field(string value)
        => value.IndexOfAny([',', '"', '\r', '\n']) >= 0
            ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : value;
}
