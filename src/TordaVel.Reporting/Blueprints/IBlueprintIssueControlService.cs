/*
 * Declares the contracts for issuing and outputting blueprint sets: recording a drawing issue,
 * loading raster images and a PDF font, and writing a vector document to PDF bytes. It also covers
 * preflight checks against project information and asynchronous export and printing.
 */
namespace TordaVel.Reporting.Blueprints;

public interface IBlueprintIssueControlService
{
    /// <summary>
    /// The chosen sheet and revision ids come together with the available sheets and revisions they
    /// refer to, and referenceNumber may be omitted.
    /// </summary>
    BlueprintDrawingIssue CreateIssue(
        string name,
        DateOnly issueDate,
        DrawingIssueStatus status,
        string issuedBy,
        IEnumerable<Guid> sheetIds,
        IEnumerable<Guid> revisionIds,
        IReadOnlyCollection<BlueprintSheet> availableSheets,
        IReadOnlyCollection<BlueprintRevision> availableRevisions,
        string referenceNumber = "");
}

public interface IBlueprintImageProvider
{
    BlueprintRasterImage Load(string path);
}

public interface IBlueprintPdfFontProvider
{
    BlueprintPdfFont Load();
}

public interface IBlueprintPdfWriter
{
    byte[] Write(BlueprintVectorDocument document, string title, string author);
}

public interface IBlueprintPreflightService
{
    BlueprintPreflightReport Validate(
        BlueprintDocument document,
        TordaVel.Core.Projects.ProjectPublishingInformation projectInformation);
}

public interface IBlueprintExportService
{
    Task<BlueprintExportResult> ExportAsync(BlueprintExportRequest request, CancellationToken cancellationToken = default);
}

public interface IBlueprintPrintService
{
    Task<BlueprintPrintResult> PrintAsync(BlueprintPrintRequest request, CancellationToken cancellationToken = default);
}
