/*
 * Draws a scaled preview of one blueprint sheet inside a WPF element. The sheet is centred on a
 * dark background as a white page, and the bound template and properties are assembled into a
 * one-sheet document. That document goes through the reporting render service, which yields vector
 * commands in sheet millimetres. OnRender converts each command to screen units with one uniform
 * scale and page origin, computed once per pass. Each property is registered with AffectsRender,
 * so changing any of them re-runs the whole pipeline.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using TordaVel.BuildingModel;
using TordaVel.Core.Projects;
using TordaVel.Reporting.Blueprints;
namespace TordaVel.UI.Controls;

/// <summary>Renders a blueprint sheet model without reloading or mutating the project model.</summary>
public sealed class BlueprintSheetPreview : FrameworkElement
{
    public static readonly DependencyProperty SheetProperty = DependencyProperty.Register(
        nameof(Sheet), typeof(BlueprintSheet), typeof(BlueprintSheetPreview),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TemplateProperty = DependencyProperty.Register(
        nameof(Template), typeof(BlueprintSheetTemplate), typeof(BlueprintSheetPreview),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ModelElementsProperty = DependencyProperty.Register(
        nameof(ModelElements), typeof(IReadOnlyCollection<BuildingElement>), typeof(BlueprintSheetPreview),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Unlike most properties here, this one and StructuralGrid default to an Empty instance rather
    /// than null.
    /// </summary>
    public static readonly DependencyProperty ProjectInformationProperty = DependencyProperty.Register(
        nameof(ProjectInformation), typeof(ProjectPublishingInformation), typeof(BlueprintSheetPreview),
        new FrameworkPropertyMetadata(ProjectPublishingInformation.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PrintStyleProperty = DependencyProperty.Register(
        nameof(PrintStyle), typeof(PrintStyle), typeof(BlueprintSheetPreview),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StructuralGridProperty = DependencyProperty.Register(
        nameof(StructuralGrid), typeof(StructuralGridSystem), typeof(BlueprintSheetPreview),
        new FrameworkPropertyMetadata(StructuralGridSystem.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty RevisionsProperty = DependencyProperty.Register(
        nameof(Revisions), typeof(IReadOnlyList<BlueprintRevision>), typeof(BlueprintSheetPreview),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty IssuesProperty = DependencyProperty.Register(
        nameof(Issues), typeof(IReadOnlyList<BlueprintDrawingIssue>), typeof(BlueprintSheetPreview),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public BlueprintSheet? Sheet
    {
        get => (BlueprintSheet?)GetValue(SheetProperty);
        set => SetValue(SheetProperty, value);
    }

    public BlueprintSheetTemplate? Template
    {
        get => (BlueprintSheetTemplate?)GetValue(TemplateProperty);
        set => SetValue(TemplateProperty, value);
    }

    public IReadOnlyCollection<BuildingElement>? ModelElements
    {
        get => (IReadOnlyCollection<BuildingElement>?)GetValue(ModelElementsProperty);
        set => SetValue(ModelElementsProperty, value);
    }

    public ProjectPublishingInformation? ProjectInformation
    {
        get => (ProjectPublishingInformation?)GetValue(ProjectInformationProperty);
        set => SetValue(ProjectInformationProperty, value);
    }

    public PrintStyle? PrintStyle
    {
        get => (PrintStyle?)GetValue(PrintStyleProperty);
        set => SetValue(PrintStyleProperty, value);
    }

    public StructuralGridSystem? StructuralGrid
    {
        get => (StructuralGridSystem?)GetValue(StructuralGridProperty);
        set => SetValue(StructuralGridProperty, value);
    }

    public IReadOnlyList<BlueprintRevision>? Revisions
    {
        get => (IReadOnlyList<BlueprintRevision>?)GetValue(RevisionsProperty);
        set => SetValue(RevisionsProperty, value);
    }

    public IReadOnlyList<BlueprintDrawingIssue>? Issues
    {
        get => (IReadOnlyList<BlueprintDrawingIssue>?)GetValue(IssuesProperty);
        set => SetValue(IssuesProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // The dark backdrop is painted before any early return, so a missing sheet or zero size
        // still leaves the area filled.
        drawingContext.DrawRectangle(
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 22, 27)), null, new Rect(RenderSize));
        BlueprintSheet? sheet = Sheet;
        if (sheet is null || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        // Leaves 36 pixels of total margin (18 per side) and picks the tighter axis so the whole
        // page fits. For a 1000×700 control and a 420×297 mm sheet this gives min(964/420,
        // 664/297), about 2.236 pixels per millimetre.
        double scale = Math.Min((ActualWidth - 36) / sheet.Size.WidthMillimeters,
            (ActualHeight - 36) / sheet.Size.HeightMillimeters);
        // A zero sheet dimension gives an infinite or NaN scale, and a control under 36 pixels
        // gives a negative one; any of these skips drawing.
        if (!double.IsFinite(scale) || scale <= 0)
        {
            return;
        }

        double width = sheet.Size.WidthMillimeters * scale;
        double height = sheet.Size.HeightMillimeters * scale;
        // Centres the page. With the example above the width is about 939 pixels, so originX is
        // about 30 and originY is 18.
        double originX = (ActualWidth - width) / 2;
        double originY = (ActualHeight - height) / 2;
        Rect page = new(originX, originY, width, height);
        // The blank page is drawn before the template check, so a sheet without a template or
        // model elements still shows its outline.
        drawingContext.DrawRectangle(Brushes.White, new Pen(Brushes.Gray, 1), page);
        BlueprintSheetTemplate? template = Template;
        if (template is null || ModelElements is null)
        {
            return;
        }

        // A style set on the control takes precedence over the template's own style. The one shown
        // is handed on under the sheet's print-style id, and the template's title block under the
        // sheet's title-block id, so the sheet references both.
        PrintStyle shown = PrintStyle ?? template.PrintStyle;
        PrintStyle style = new(sheet.PrintStyleId, shown.Name, shown.Lines, shown.OutputMode);
        TitleBlockDefinition block = template.TitleBlock;
        TitleBlockDefinition titleBlock = new(sheet.TitleBlockId, block.Name, block.Bounds, block.ApprovalStampRegion,
            block.FieldBindings, block.Fields);
        // As in the PDF export, only the revisions and issues that name this sheet are kept, and
        // their sheet lists are cut down to it.
        BlueprintRevision[] revisions = (Revisions ?? [])
            .Where(revision => revision.AffectedSheetIds.Contains(sheet.Id))
            .Select(revision => new BlueprintRevision(revision.Id, revision.Designation, revision.Date, revision.Description,
                revision.Author, revision.IssuedBy, revision.Status, [sheet.Id], revision.RevisionCloudAnnotationIds))
            .ToArray();
        // Each kept issue's revision ids are also limited to revisions kept above, so no issue
        // points at a revision absent from the document.
        BlueprintDrawingIssue[] issues = (Issues ?? [])
            .Where(issue => issue.SheetIds.Contains(sheet.Id))
            .Select(issue => new BlueprintDrawingIssue(issue.Id, issue.Name, issue.IssueDate, issue.Status, issue.IssuedBy, [sheet.Id],
                issue.RevisionIds.Where(revisionId => revisions.Any(revision => revision.Id == revisionId)).ToArray(), issue.ReferenceNumber))
            .ToArray();
        // A fresh id and a one-sheet document are built on every render, and none of it is stored
        // on the control.
        BlueprintDocument document = new(
            Guid.NewGuid(), "Preview", [sheet], [titleBlock], [style],
            StructuralGrid, revisions, issues);
        BlueprintRenderService renderer = new(
            new FloorPlanProjectionService(), new TitleBlockBindingResolver());
        // Today's date is passed each time, so date-bound title-block fields follow the current
        // day.
        BlueprintVectorDocument result = renderer.Render(new BlueprintRenderRequest(
            document, ModelElements, ProjectInformation, DateOnly.FromDateTime(DateTime.Today)));
        // Only the first page's commands are drawn, and each is mapped with the same origin and
        // scale as the white page.
        foreach (BlueprintVectorCommand command in result.Pages[0].Commands)
        {
            DrawCommand(drawingContext, command, originX, originY, scale);
        }
    }

    /// <summary>
    /// Translates one vector command from sheet millimetres into drawing calls. Command types not
    /// matched below draw nothing, but their clip is still pushed and popped.
    /// </summary>
    private static void DrawCommand(
        DrawingContext context, BlueprintVectorCommand command, double originX, double originY, double screenScale)
    {
        // The clip is pushed before drawing and popped after on the same condition, which keeps
        // the DrawingContext push/pop stack balanced.
        if (command.ClipBounds is not null)
        {
            context.PushClip(new RectangleGeometry(ToScreen(
                command.ClipBounds, originX, originY, screenScale)));
        }

        switch (command)
        {
            case BlueprintLineCommand line:
                context.DrawLine(CreatePen(line.Style, screenScale),
                    ToScreen(line.Start, originX, originY, screenScale),
                    ToScreen(line.End, originX, originY, screenScale));
                break;
            case BlueprintRectangleCommand rectangle:
                context.DrawRectangle(rectangle.Fill is { } fill ? Brush(fill) : null,
                    CreatePen(rectangle.Style, screenScale),
                    ToScreen(rectangle.Bounds, originX, originY, screenScale));
                break;
            case BlueprintCircleCommand circle:
                context.DrawEllipse(circle.Fill is { } circleFill ? Brush(circleFill) : null,
                    CreatePen(circle.Style, screenScale),
                    ToScreen(circle.Center, originX, originY, screenScale),
                    circle.RadiusMillimeters * screenScale, circle.RadiusMillimeters * screenScale);
                break;
            case BlueprintTextCommand text:
                FormattedText formatted = new(
                    text.Text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), Math.Max(5, text.TextHeightMillimeters * screenScale),
                    Brush(text.Color), 1)
                {
                    MaxTextWidth = Math.Max(1, text.Bounds.WidthMillimeters * screenScale),
                    MaxTextHeight = Math.Max(1, text.Bounds.HeightMillimeters * screenScale),
                    Trimming = TextTrimming.CharacterEllipsis
                };
                // Text is anchored at the top-left corner of its bounds, matching WPF's top-left
                // text origin.
                context.DrawText(formatted, new(
                    originX + text.Bounds.XMillimeters * screenScale,
                    originY + text.Bounds.YMillimeters * screenScale));
                break;
        }

        if (command.ClipBounds is not null)
        {
            context.Pop();
        }
    }

    /// <summary>
    /// Pen width has a floor of 0.35 pixels so thin lines remain visible at small scales. A 0.25 mm
    /// line at 2.236 pixels per millimetre gives about 0.56 pixels, above the floor.
    /// </summary>
    private static Pen CreatePen(LineStyleDefinition style, double screenScale) => new(
        Brush(style.Color), Math.Max(0.35, style.WidthMillimeters * screenScale))
    {
        DashStyle = style.Pattern switch
        {
            BlueprintLinePattern.Dashed => DashStyles.Dash,
            BlueprintLinePattern.Center => new DashStyle([8, 2, 2, 2], 0),
            BlueprintLinePattern.Phantom => new DashStyle([8, 2, 2, 2, 2, 2], 0),
            _ => DashStyles.Solid
        }
    };

    /// <summary>
    /// Only red, green and blue are read, so every brush is fully opaque, and a new brush is
    /// created per call.
    /// </summary>
    private static Brush Brush(PrintColor color) => new SolidColorBrush(
        System.Windows.Media.Color.FromRgb(color.Red, color.Green, color.Blue));

    /// <summary>
    /// Sheet Y is added without flipping, so sheet coordinates run downward from the top-left like
    /// screen coordinates. With origin (30, 18) and scale 2 a point at (10, 5) mm lands at (50,
    /// 28).
    /// </summary>
    private static Point ToScreen(SheetPoint point, double originX, double originY, double scale) =>
        new(originX + point.XMillimeters * scale, originY + point.YMillimeters * scale);

    /// <summary>
    /// Width and height are only scaled, not offset, because the origin applies to the corner
    /// alone.
    /// </summary>
    private static Rect ToScreen(SheetRectangle region, double originX, double originY, double scale) =>
        new(originX + region.XMillimeters * scale, originY + region.YMillimeters * scale,
            region.WidthMillimeters * scale, region.HeightMillimeters * scale);
}
