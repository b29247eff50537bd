/*
 * Publishes a blueprint document, or a chosen subset of its sheets, as a PDF file. ExportAsync
 * narrows the document to the selected sheets and trims revisions and issues to match. It then
 * runs a preflight check on that subset, renders it through the render service and hands the
 * result to the PDF writer. The bytes go to a temporary file beside the destination, which is then
 * moved over it, and the temporary file is removed if any step fails.
 */
using System.Linq;
using TordaVel.BuildingModel;
using TordaVel.Core.Projects;
using TordaVel.Geometry;

namespace TordaVel.Reporting.Blueprints;

/// <summary>
/// Publishes a complete or subset blueprint document as a vector PDF package.
/// </summary>
public sealed class BlueprintPdfExportService : IBlueprintExportService
{
    private readonly IBlueprintRenderService renderService;
    private readonly IBlueprintPdfWriter pdfWriter;
    /// <summary>
    /// When null, a new BlueprintPreflightService is created for each export.
    /// </summary>
    private readonly IBlueprintPreflightService? preflightService;

    /// <summary>
    /// Initializes a blueprint PDF publisher.
    /// </summary>
    /// <param name="renderService">Drawing renderer.</param>
    /// <param name="pdfWriter">Vector PDF serializer.</param>
    /// <param name="preflightService">Document completeness gate.</param>
    public BlueprintPdfExportService(
        IBlueprintRenderService renderService,
        IBlueprintPdfWriter pdfWriter,
        IBlueprintPreflightService? preflightService = null)
    {
        this.renderService = renderService;
        this.pdfWriter = pdfWriter;
        this.preflightService = preflightService;
    }

    /// <inheritdoc />
    public async Task<BlueprintExportResult> ExportAsync(
        BlueprintExportRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Format != BlueprintExportFormat.Pdf)
        {
            throw new NotSupportedException($"Blueprint format '{request.Format}' is not supported.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(request.DestinationPath);

        // A null or empty SheetIds list selects every sheet; otherwise sheets keep document order,
        // and ids that match no sheet are skipped.
        var selected = request.SheetIds is { Count: > 0 }
            ? request.Document.Sheets.Where(sheet => request.SheetIds.Contains(sheet.Id)).ToArray()
            : request.Document.Sheets.ToArray();
        // Also reached when the document has no sheets at all.
        if (selected.Length == 0)
        {
            throw new ArgumentException("No blueprint sheets were selected.", nameof(request));
        }
        // Hash set for the membership tests in the revision and issue filters below.
        var selectedIds = selected.Select(sheet => sheet.Id).ToHashSet();
        // A revision is kept only if it touched a selected sheet, and its sheet list is cut to
        // selected sheets; for example, R1 affecting A1 and A2 with only A2 selected survives
        // listing A2. Issues follow the same rule, and their revision ids are cut to revisions
        // that pass that test.
        var selectedDocument = new BlueprintDocument(
            request.Document.Id,
            request.Document.Name,
            selected,
            request.Document.TitleBlocks,
            request.Document.PrintStyles,
            request.Document.StructuralGrid,
            // A sheet subset must carry only the transmittal context that
            // actually applies to that subset. Preserving unrelated history
            // or disciplines would make a publish tell contradictory stories.
            request.Document.Revisions
                .Where(revision => revision.AffectedSheetIds.Any(selectedIds.Contains))
                .Select(revision => new BlueprintRevision(
                    revision.Id,
                    revision.Designation,
                    revision.Date,
                    revision.Description,
                    revision.Author,
                    revision.IssuedBy,
                    revision.Status,
                    revision.AffectedSheetIds.Where(selectedIds.Contains).ToArray(),
                    revision.RevisionCloudAnnotationIds))
                .ToArray(),
            request.Document.Issues
                .Where(issue => issue.SheetIds.Any(selectedIds.Contains))
                .Select(issue => new BlueprintDrawingIssue(
                    issue.Id,
                    issue.Name,
                    issue.IssueDate,
                    issue.Status,
                    issue.IssuedBy,
                    issue.SheetIds.Where(selectedIds.Contains).ToArray(),
                    issue.RevisionIds.Where(revisionId => request.Document.Revisions.Any(revision =>
                        revision.Id == revisionId && revision.AffectedSheetIds.Any(selectedIds.Contains))).ToArray(),
                    issue.ReferenceNumber))
                .ToArray());

        var project = request.ProjectInformation ?? ProjectPublishingInformation.Empty;
        // Preflight checks the trimmed subset, and any error stops the export before rendering or
        // writing; the message joins every error as [code] message.
        var gate = (preflightService ?? new BlueprintPreflightService()).Validate(selectedDocument, project);
        if (gate.HasErrors)
        {
            throw new InvalidOperationException(
                "Blueprint preflight failed: " + string.Join(" ", gate.Errors.Select(issue =>
                    $"[{issue.Code}] {issue.Message}")));
        }

        // Missing elements render as an empty list, and a missing issue date falls back to today's
        // local date.
        var rendered = renderService.Render(new BlueprintRenderRequest(
            selectedDocument,
            request.Elements ?? Array.Empty<BuildingElement>(),
            project,
            request.IssueDate ?? DateOnly.FromDateTime(DateTime.Today)));
        // The document name becomes the PDF title, and the firm name, or TordaVel, becomes its
        // author.
        var bytes = pdfWriter.Write(rendered, selectedDocument.Name, request.ProjectInformation?.FirmName ?? "TordaVel");
        var destination = Path.GetFullPath(request.DestinationPath);
        // Creates the destination folder when it does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Writing to a sibling file first means a failed or cancelled write never leaves partial
        // bytes at the destination path.
        var temporary = destination + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, cancellationToken).ConfigureAwait(false);
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // A file is found here only when the write, a cancellation or the move failed; after a
            // successful move, nothing remains at the temporary path.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }

        // Reports the full destination path, the number of sheets published and the file size in
        // bytes.
        return new BlueprintExportResult(destination, selected.Length, bytes.LongLength);
    }
}
