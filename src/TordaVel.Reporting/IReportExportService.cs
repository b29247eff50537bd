/*
 * Declares workbook export to PDF, Excel or CSV; each format exporter returns bytes plus a file
 * extension and content type.
 */
namespace TordaVel.Reporting;

public enum ReportExportFormat { Pdf, Excel, Csv }

public interface IReportExportService
{
    ReportExportResult Export(ReportWorkbook workbook, ReportExportFormat format);
}

public interface IReportWorkbookExporter
{
    string FileExtension { get; }
    string ContentType { get; }
    byte[] Export(ReportWorkbook workbook);
}
