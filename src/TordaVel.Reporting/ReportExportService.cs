/*
 * Picks the registered workbook exporter for a format by its file extension and wraps its bytes
 * with that extension and content type.
 */
namespace TordaVel.Reporting;

public sealed record ReportExportResult(
    ReportExportFormat Format,
    string FileExtension,
    string ContentType,
    byte[] Content);

public sealed class ReportExportService : IReportExportService
{
    private readonly IReadOnlyList<IReportWorkbookExporter> exporters;

    public ReportExportService(IEnumerable<IReportWorkbookExporter> exporters)
    {
        ArgumentNullException.ThrowIfNull(exporters);
        this.exporters = exporters.ToArray();
    }

    public ReportExportResult Export(ReportWorkbook workbook, ReportExportFormat format)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        var extension = format switch
        {
            ReportExportFormat.Pdf => ".pdf",
            ReportExportFormat.Excel => ".xlsx",
            ReportExportFormat.Csv => ".csv",
            _ => throw new ArgumentOutOfRangeException(nameof(format))
        };
        var exporter = exporters.FirstOrDefault(candidate => string.Equals(candidate.FileExtension, extension, StringComparison.OrdinalIgnoreCase))
            ?? throw new NotSupportedException($"No report exporter is registered for {format}.");
        return new ReportExportResult(format, exporter.FileExtension, exporter.ContentType, exporter.Export(workbook));
    }
}
