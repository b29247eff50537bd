/*
 * Holds a generated report as a titled, timestamped workbook of named tables. Each row keeps its
 * cells' raw values, for exporters that write typed cells, beside their invariant-culture text.
 */
using System.Globalization;

namespace TordaVel.Reporting;

public sealed record ReportWorkbook(
    string Title,
    DateTimeOffset CreatedAt,
    IReadOnlyList<ReportTable> Tables);

public sealed record ReportTable(
    string Name,
    IReadOnlyList<string> Columns,
    IReadOnlyList<ReportRow> Rows);

public sealed record ReportRow(IReadOnlyList<ReportCell> Cells)
{
    /// <summary>
    /// One cell per value, in order; a null value gives an empty cell.
    /// </summary>
    public static ReportRow FromValues(params object?[] values)
        => new(values.Select(value => new ReportCell(value)).ToArray());
}

public sealed record ReportCell(object? Value)
{
    /// <summary>
    /// Formattable values use the invariant culture, so 2.5 is written 2.5 on every machine.
    /// </summary>
    public string Text => Value switch
    {
        null => string.Empty,
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => Value.ToString() ?? string.Empty
    };
}
