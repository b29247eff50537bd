/*
 * Prints a chosen subset of a blueprint document on a Windows printer. PrintAsync narrows the
 * document to the requested sheets and runs preflight on that narrowed copy. It then renders the
 * copy to vector pages and shows the print dialog, and hands only the pages inside the dialog's
 * page range to BlueprintVectorPaginator. The paginator turns each page's millimetre-based drawing
 * commands into a WPF visual centred on the media, either at true scale or shrunk to the printable
 * area. All work, including the message box and the print dialog, runs synchronously, so the
 * returned task is already complete.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Printing;
using TordaVel.Core.Projects;
using TordaVel.Reporting.Blueprints;

namespace TordaVel.UI.Services;

public sealed class BlueprintWindowsPrintService : IBlueprintPrintService
{
    /// <summary>
    /// Converts millimetres to WPF device-independent units of 1/96 inch: 297 mm × 3.7795 ≈ 1122.5
    /// DIPs.
    /// </summary>
    private const double DipsPerMillimeter = 96.0 / 25.4;
    private readonly IBlueprintRenderService renderer;
    private readonly IBlueprintPreflightService preflight;

    public BlueprintWindowsPrintService(IBlueprintRenderService renderService, IBlueprintPreflightService preflightService)
    {
        renderer = renderService;
        preflight = preflightService;
    }

    public Task<BlueprintPrintResult> PrintAsync(BlueprintPrintRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // A missing or empty SheetIds list means every sheet. Otherwise sheets keep document
        // order, and ids that match no sheet are ignored.
        var sheets = request.SheetIds is { Count: > 0 }
            ? request.Document.Sheets.Where(sheet => request.SheetIds.Contains(sheet.Id)).ToArray()
            : request.Document.Sheets.ToArray();
        if (sheets.Length == 0) throw new ArgumentException("No blueprint sheets were selected.", nameof(request));
        var firstSize = sheets[0].Size;
        // One print ticket carries one media size, so every sheet must match the first within a
        // millionth of a millimetre. A mix of A1 and A3 sheets is rejected before any dialog
        // appears.
        if (sheets.Any(sheet => Math.Abs(sheet.Size.WidthMillimeters - firstSize.WidthMillimeters) > 0.000001 || Math.Abs(sheet.Size.HeightMillimeters - firstSize.HeightMillimeters) > 0.000001))
            throw new InvalidOperationException("A single Windows print job requires sheets of one physical size. Select matching sheets and retry.");
        var selectedIds = sheets.Select(sheet => sheet.Id).ToHashSet();
        // Builds a narrowed copy that keeps only the revisions and issues touching a selected
        // sheet, with their sheet lists cut down to the selection, so preflight and rendering see
        // only what is printed. Revision cloud ids and issue revision ids pass through unchanged.
        var document = new BlueprintDocument(
            request.Document.Id,
            request.Document.Name,
            sheets,
            request.Document.TitleBlocks,
            request.Document.PrintStyles,
            request.Document.StructuralGrid,
            request.Document.Revisions.Where(revision => revision.AffectedSheetIds.Any(selectedIds.Contains))
                .Select(revision => new BlueprintRevision(revision.Id, revision.Designation, revision.Date, revision.Description, revision.Author, revision.IssuedBy, revision.Status, revision.AffectedSheetIds.Where(selectedIds.Contains).ToArray(), revision.RevisionCloudAnnotationIds)).ToArray(),
            request.Document.Issues.Where(issue => issue.SheetIds.Any(selectedIds.Contains))
                .Select(issue => new BlueprintDrawingIssue(issue.Id, issue.Name, issue.IssueDate, issue.Status, issue.IssuedBy, issue.SheetIds.Where(selectedIds.Contains).ToArray(), issue.RevisionIds, issue.ReferenceNumber)).ToArray());
        // Only HasErrors stops printing; every error's code and message are joined into one
        // exception text.
        var validation = preflight.Validate(document, request.ProjectInformation ?? ProjectPublishingInformation.Empty);
        if (validation.HasErrors) throw new InvalidOperationException("Blueprint preflight failed: " + string.Join(" ", validation.Errors.Select(issue => $"[{issue.Code}] {issue.Message}")));
        // A missing element list, project record or issue date falls back to an empty list, the
        // empty publishing record and today's local date.
        var rendered = renderer.Render(new BlueprintRenderRequest(document, request.Elements ?? Array.Empty<TordaVel.BuildingModel.BuildingElement>(), request.ProjectInformation ?? ProjectPublishingInformation.Empty, request.IssueDate ?? DateOnly.FromDateTime(DateTime.Today)));
        // Fit-to-page printing needs the user's confirmation. Answering No returns a "Cancelled"
        // result with zero pages, and the print dialog is never shown.
        if (!request.PrintAtActualSize && MessageBox.Show("Fit-to-page changes the physical drawing scale. Continue with scaled printing?", "TordaVel Print Scale Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return Task.FromResult(new BlueprintPrintResult("Cancelled", 0));
        // Page ranges are offered only when rendering produced more than one page.
        var dialog = new PrintDialog { UserPageRangeEnabled = rendered.Pages.Count > 1 };
        if (!string.IsNullOrWhiteSpace(request.PrinterName))
            using (var server = new LocalPrintServer()) dialog.PrintQueue = server.GetPrintQueue(request.PrinterName);
        // Zero or negative copy counts become one.
        dialog.PrintTicket.CopyCount = Math.Max(1, request.Copies);
        dialog.PrintTicket.Collation = request.Collate ? Collation.Collated : Collation.Uncollated;
        dialog.PrintTicket.PageOrientation = firstSize.Orientation == SheetOrientation.Landscape ? PageOrientation.Landscape : PageOrientation.Portrait;
        // Media size comes from the first sheet in DIPs; a 420 × 297 mm sheet gives about 1587.4 ×
        // 1122.5.
        dialog.PrintTicket.PageMediaSize = new PageMediaSize(firstSize.WidthMillimeters * DipsPerMillimeter, firstSize.HeightMillimeters * DipsPerMillimeter);
        // Closing or cancelling the dialog returns the same "Cancelled" result as declining the
        // scale warning.
        if (dialog.ShowDialog() != true) return Task.FromResult(new BlueprintPrintResult("Cancelled", 0));
        var pages = rendered.Pages;
        if (dialog.PageRangeSelection == PageRangeSelection.UserPages)
        {
            // Clamps the user's range into the rendered pages, and a start of 0 becomes 1. With 5
            // pages and a request of 4–9, from stays 4 and to becomes 5, so Skip(3).Take(2) prints
            // pages 4 and 5.
            var from = Math.Clamp(dialog.PageRange.PageFrom, 1, pages.Count);
            var to = Math.Clamp(dialog.PageRange.PageTo, from, pages.Count);
            pages = pages.Skip(from - 1).Take(to - from + 1).ToArray();
        }
        // Reads the media size back after the dialog, since the user may have picked other paper.
        // If the ticket has no size, the sheet size is used.
        var width = dialog.PrintTicket.PageMediaSize?.Width ?? firstSize.WidthMillimeters * DipsPerMillimeter;
        var height = dialog.PrintTicket.PageMediaSize?.Height ?? firstSize.HeightMillimeters * DipsPerMillimeter;
        // Fit-to-page scaling uses the dialog's printable area; at actual size that area is
        // ignored.
        var paginator = new BlueprintVectorPaginator(pages, new Size(width, height), request.PrintAtActualSize, dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        var title = document.Name + " Blueprint Set";
        dialog.PrintDocument(paginator, title);
        // The page count is the count after range filtering, not multiplied by copies.
        return Task.FromResult(new BlueprintPrintResult(title, pages.Count));
    }
}

/// <summary>
/// Adapts a fixed list of rendered vector pages to WPF printing, drawing each page on request in
/// GetPage with nothing cached. The page count is known up front, so IsPageCountValid is a constant
/// true.
/// </summary>
internal sealed class BlueprintVectorPaginator : DocumentPaginator
{
    private const double DipsPerMillimeter = 96.0 / 25.4;
    private readonly IReadOnlyList<BlueprintVectorPage> pages;
    private readonly Size mediaSize;
    private readonly bool actualSize;
    private readonly double printableWidth;
    private readonly double printableHeight;

    public BlueprintVectorPaginator(IReadOnlyList<BlueprintVectorPage> pages, Size mediaSize, bool actualSize, double printableWidth, double printableHeight)
    { this.pages = pages; this.mediaSize = mediaSize; this.actualSize = actualSize; this.printableWidth = printableWidth; this.printableHeight = printableHeight; }

    public override bool IsPageCountValid => true;
    public override int PageCount => pages.Count;
    /// <summary>
    /// The setter is ignored, so the page size stays the media size given to the constructor.
    /// </summary>
    public override Size PageSize { get => mediaSize; set { } }
    public override IDocumentPaginatorSource? Source => null;
    public override DocumentPage GetPage(int pageNumber)
    {
        // Page numbers are zero-based, and any number outside the list yields DocumentPage.Missing
        // instead of an exception.
        if (pageNumber < 0 || pageNumber >= pages.Count) return DocumentPage.Missing;
        var page = pages[pageNumber];
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // The white fill covers the whole media first, so every command draws on top of it.
            context.DrawRectangle(Brushes.White, null, new Rect(mediaSize));
            var actualWidth = page.Size.WidthMillimeters * DipsPerMillimeter;
            var actualHeight = page.Size.HeightMillimeters * DipsPerMillimeter;
            // Scale is DIPs per sheet millimetre, and fit-to-page takes the tighter axis. For
            // example, an 841 × 594 mm sheet in a 1000 × 700 DIP printable area gives min(1.189,
            // 1.178) ≈ 1.178, against the true 3.7795.
            var scale = actualSize ? DipsPerMillimeter : Math.Min(printableWidth / page.Size.WidthMillimeters, printableHeight / page.Size.HeightMillimeters);
            var scaledWidth = page.Size.WidthMillimeters * scale;
            var scaledHeight = page.Size.HeightMillimeters * scale;
            // Centres the scaled sheet on the media. A sheet larger than the media gets a negative
            // origin and extends past the media edges.
            var originX = (mediaSize.Width - scaledWidth) / 2;
            var originY = (mediaSize.Height - scaledHeight) / 2;
            foreach (var command in page.Commands) Draw(context, command, originX, originY, scale);
            // Both the bleed and content boxes are the sheet's actual-size rectangle centred on
            // the media.
            var contentBounds = new Rect((mediaSize.Width - actualWidth) / 2, (mediaSize.Height - actualHeight) / 2, actualWidth, actualHeight);
            return new DocumentPage(visual, mediaSize, contentBounds, contentBounds);
        }
    }

    /// <summary>
    /// Draws one command in media DIPs by mapping its millimetre coordinates through origin and
    /// scale. An optional clip is pushed before drawing and popped after, so it limits only that
    /// command. Unmatched command types, and images whose file is missing, draw nothing but still
    /// pop their clip.
    /// </summary>
    private static void Draw(DrawingContext context, BlueprintVectorCommand command, double originX, double originY, double scale)
    {
        if (command.ClipBounds is { } clip) context.PushClip(new RectangleGeometry(Rect(clip, originX, originY, scale)));
        switch (command)
        {
            case BlueprintLineCommand line:
                context.DrawLine(Pen(line.Style, scale), Point(line.Start, originX, originY, scale), Point(line.End, originX, originY, scale));
                break;
            case BlueprintRectangleCommand rectangle:
                context.DrawRectangle(rectangle.Fill is { } r ? Brush(r) : null, Pen(rectangle.Style, scale), Rect(rectangle.Bounds, originX, originY, scale));
                break;
            case BlueprintCircleCommand circle:
                context.DrawEllipse(circle.Fill is { } f ? Brush(f) : null, Pen(circle.Style, scale), Point(circle.Center, originX, originY, scale), circle.RadiusMillimeters * scale, circle.RadiusMillimeters * scale);
                break;
            case BlueprintTextCommand text:
                // Text height in millimetres becomes the font size, and text that overflows its
                // bounds box is trimmed with an ellipsis. The Arial typeface and invariant culture
                // are fixed.
                var formatted = new FormattedText(text.Text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Arial"), text.TextHeightMillimeters * scale, Brush(text.Color), 1.0)
                { MaxTextWidth = text.Bounds.WidthMillimeters * scale, MaxTextHeight = text.Bounds.HeightMillimeters * scale, Trimming = TextTrimming.CharacterEllipsis };
                context.DrawText(formatted, new Point(originX + text.Bounds.XMillimeters * scale, originY + text.Bounds.YMillimeters * scale));
                break;
            // This branch is taken only when the file exists at print time; otherwise the command
            // matches no case and is skipped.
            case BlueprintImageCommand image when File.Exists(image.SourcePath):
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole file during EndInit, so the file is not held open after
                // the command is drawn.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // Relative paths resolve against the process's current directory.
                bitmap.UriSource = new Uri(Path.GetFullPath(image.SourcePath));
                bitmap.EndInit();
                context.DrawImage(bitmap, Rect(image.Bounds, originX, originY, scale));
                break;
        }
        if (command.ClipBounds is not null) context.Pop();
    }

    /// <summary>
    /// Pen width is the style width times scale, but never below 0.25 DIPs, so hairlines stay
    /// visible when fit-to-page shrinks them. WPF dash arrays count in pen thicknesses, so Center
    /// is an 8-wide dash, 2 gap, 2 dash, 2 gap. Unknown patterns fall back to solid.
    /// </summary>
    private static Pen Pen(LineStyleDefinition style, double scale) => new(Brush(style.Color), Math.Max(0.25, style.WidthMillimeters * scale))
    {
        DashStyle = style.Pattern switch
        {
            BlueprintLinePattern.Dashed => DashStyles.Dash,
            BlueprintLinePattern.Center => new DashStyle(new[] { 8.0, 2.0, 2.0, 2.0 }, 0),
            BlueprintLinePattern.Phantom => new DashStyle(new[] { 8.0, 2.0, 2.0, 2.0, 2.0, 2.0 }, 0),
            _ => DashStyles.Solid
        }
    };
    /// <summary>
    /// Colours are fully opaque; only the red, green and blue channels are read.
    /// </summary>
    private static Brush Brush(PrintColor color) => new SolidColorBrush(Color.FromRgb(color.Red, color.Green, color.Blue));
    /// <summary>
    /// Point and Rect share one mapping: media position = origin + millimetres × scale. At actual
    /// size, 10 mm lands 37.8 DIPs past the origin.
    /// </summary>
    private static Point Point(SheetPoint point, double x, double y, double scale) => new(x + point.XMillimeters * scale, y + point.YMillimeters * scale);
    private static Rect Rect(SheetRectangle rectangle, double x, double y, double scale) => new(x + rectangle.XMillimeters * scale, y + rectangle.YMillimeters * scale, rectangle.WidthMillimeters * scale, rectangle.HeightMillimeters * scale);
}
