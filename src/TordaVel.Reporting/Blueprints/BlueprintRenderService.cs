/*
 * Builds one printable vector page for each drawing sheet, in sheet order. Each page collects its
 * draw commands in one list, and the list's order is the order they were added. First come the
 * printable-area frame, the title block frame and the approval stamp region. Then, for each
 * viewport, come its frame, its projected model lines and texts, an optional north arrow and
 * title, and for plan views the structural grid. Sheet annotations and schedules follow, and bound
 * title block fields come last. Model coordinates in meters pass through a per-viewport transform
 * into sheet millimeters, and every other position is given directly in sheet millimeters.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Reporting.Blueprints;

/// <summary>
/// Holds only the three injected services, and every page builds its own command list, so no
/// drawing state carries over between pages or calls.
/// </summary>
public sealed class BlueprintRenderService : IBlueprintRenderService
{
    /// <summary>
    /// Used by RenderViewport for floor, foundation and roof plans; it supplies lines only.
    /// </summary>
    private readonly IFloorPlanProjectionService floorPlanProjectionService;
    /// <summary>
    /// Turns each title block field's binding string into the value printed in that field.
    /// </summary>
    private readonly ITitleBlockBindingResolver titleBlockBindingResolver;
    /// <summary>
    /// Used by RenderViewport for every non-plan view kind, and it is the only source of projected
    /// view text.
    /// </summary>
    private readonly IOrthographicProjectionService orthographicProjectionService;

    /// <summary>
    /// Chains to the full constructor with a new OrthographicProjectionService, so the null checks
    /// for the other two services still run there.
    /// </summary>
    public BlueprintRenderService(
        IFloorPlanProjectionService floorPlanProjectionService,
        ITitleBlockBindingResolver titleBlockBindingResolver)
        : this(
            floorPlanProjectionService,
            titleBlockBindingResolver,
            new OrthographicProjectionService())
    {
    }

    public BlueprintRenderService(
        IFloorPlanProjectionService floorPlanProjectionService,
        ITitleBlockBindingResolver titleBlockBindingResolver,
        IOrthographicProjectionService orthographicProjectionService)
    {
        // Each service is checked once here, so the render methods can call them without null
        // checks.
        this.floorPlanProjectionService = floorPlanProjectionService ?? throw new ArgumentNullException(nameof(floorPlanProjectionService));
        this.titleBlockBindingResolver = titleBlockBindingResolver ?? throw new ArgumentNullException(nameof(titleBlockBindingResolver));
        this.orthographicProjectionService = orthographicProjectionService ?? throw new ArgumentNullException(nameof(orthographicProjectionService));
    }

    public BlueprintVectorDocument Render(BlueprintRenderRequest request)
    {
        // Sheets, title blocks and print styles are read from request.Document later without their
        // own checks, so only these four references are validated up front.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Document);
        ArgumentNullException.ThrowIfNull(request.Elements);
        ArgumentNullException.ThrowIfNull(request.ProjectInformation);
        // ToArray renders every sheet immediately, so an exception on any sheet escapes Render and
        // no partial document is returned.
        return new BlueprintVectorDocument(request.Document.Sheets.Select(sheet => RenderPage(request, sheet)).ToArray().AsReadOnly());
    }

    private BlueprintVectorPage RenderPage(BlueprintRenderRequest request, BlueprintSheet sheet)
    {
        // Single throws unless exactly one title block has the sheet's id, and the same holds for
        // the print style below, so a duplicate or a missing id aborts the render.
        var titleBlock = request.Document.TitleBlocks.Single(block => block.Id == sheet.TitleBlockId);
        var printStyle = request.Document.PrintStyles.Single(style => style.Id == sheet.PrintStyleId);
        var commands = new List<BlueprintVectorCommand>();
        var visibleLine = printStyle.Lines[BlueprintLineRole.VisibleObject];
        // The outer frame is the printable area that the sheet margins leave inside the sheet
        // size, drawn with the visible-object line style.
        commands.Add(new BlueprintRectangleCommand(sheet.Margins.GetPrintableArea(sheet.Size), visibleLine));
        commands.Add(new BlueprintRectangleCommand(titleBlock.Bounds, visibleLine));
        commands.Add(new BlueprintRectangleCommand(titleBlock.ApprovalStampRegion, printStyle.Lines[BlueprintLineRole.Annotation]));
        foreach (var viewport in sheet.Viewports)
        {
            // Each viewport's frame is added before its contents, so its projected lines come
            // after it in the command list.
            commands.Add(new BlueprintRectangleCommand(viewport.SheetBounds, printStyle.Lines[BlueprintLineRole.SecondarySurface]));
            RenderViewport(request.Elements, viewport, printStyle, commands);
            // The `is ... or ... or ...` pattern binds as one pattern, so this reads as
            // ShowGridAxes && (the view is a floor, foundation or roof plan); elevations
            // and other views never get grid lines.
            if (viewport.ShowGridAxes && viewport.ViewKind is BlueprintViewKind.FloorPlan
                or BlueprintViewKind.FoundationPlan or BlueprintViewKind.RoofPlan)
            {
                RenderStructuralGrid(request.Document.StructuralGrid, viewport, printStyle, commands);
            }
        }
        // Annotations, schedules and title block fields are added after all viewports, and the
        // title block fields are added last of all.
        RenderAnnotations(sheet, printStyle, commands);
        RenderSchedules(sheet, printStyle, commands);
        RenderTitleBlock(request, sheet, titleBlock, commands);
        return new BlueprintVectorPage(
            sheet.Id,
            sheet.Number,
            sheet.Size,
            Array.AsReadOnly(commands.ToArray()));
    }

    /// <summary>
    /// Dispatches on the annotation's runtime type. A type with no case here falls out of the
    /// switch and draws nothing, and every case except hatching uses the annotation line style.
    /// </summary>
    private static void RenderAnnotations(
        BlueprintSheet sheet,
        PrintStyle printStyle,
        ICollection<BlueprintVectorCommand> commands)
    {
        var style = printStyle.Lines[BlueprintLineRole.Annotation];
        foreach (var annotation in sheet.Annotations)
        {
            switch (annotation)
            {
                case TextNoteAnnotation note:
                    commands.Add(new BlueprintTextCommand(
                        note.Text,
                        note.Bounds,
                        note.TextHeightMillimeters,
                        style.Color));
                    break;

                // Leader text has a fixed 2.5 mm height. The leader line runs from the anchor to
                // the text box corner at its X edge and its BottomMillimeters edge.
                case LeaderAnnotation leader:
                    commands.Add(new BlueprintTextCommand(
                        leader.Text,
                        leader.Bounds,
                        2.5,
                        style.Color));
                    commands.Add(new BlueprintLineCommand(
                        leader.Anchor,
                        new SheetPoint(
                            leader.Bounds.XMillimeters,
                            leader.Bounds.BottomMillimeters),
                        style));
                    break;

                // Circle centre is 4 mm in from both origin edges with radius 3.5 mm, so it spans
                // 0.5 to 7.5 mm horizontally. The key's 7×4 mm box starts at 0.5 mm and spans 2 to
                // 6 mm vertically, which centres it on the circle.
                case KeynoteAnnotation keynote:
                    commands.Add(new BlueprintCircleCommand(
                        new SheetPoint(
                            keynote.Bounds.XMillimeters + 4d,
                            keynote.Bounds.YMillimeters + 4d),
                        3.5,
                        style));
                    commands.Add(new BlueprintTextCommand(
                        keynote.Key,
                        new SheetRectangle(
                            keynote.Bounds.XMillimeters + 0.5d,
                            keynote.Bounds.YMillimeters + 2d,
                            7d,
                            4d),
                        2.5,
                        style.Color,
                        AllowMultipleLines: false));
                    // Description text starts 9 mm in, leaving 1.5 mm after the circle. Its width
                    // is clamped to at least 1 mm, so a 40 mm box gives 31 mm and a 6 mm box gives
                    // 1 mm instead of a negative width.
                    commands.Add(new BlueprintTextCommand(
                        keynote.Text,
                        new SheetRectangle(
                            keynote.Bounds.XMillimeters + 9d,
                            keynote.Bounds.YMillimeters,
                            Math.Max(1d, keynote.Bounds.WidthMillimeters - 9d),
                            keynote.Bounds.HeightMillimeters),
                        2.5,
                        style.Color));
                    break;

                case ElementTagAnnotation tag:
                    commands.Add(new BlueprintRectangleCommand(tag.Bounds, style));
                    commands.Add(new BlueprintTextCommand(
                        tag.Tag,
                        tag.Bounds,
                        2.5,
                        style.Color,
                        AllowMultipleLines: false));
                    break;

                // Circle is centred in the bounds with radius half the shorter side, so it fits
                // inside; a 20×12 mm box gives radius 6 mm.
                case ViewReferenceAnnotation viewReference:
                    commands.Add(new BlueprintCircleCommand(
                        new SheetPoint(
                            viewReference.Bounds.XMillimeters + viewReference.Bounds.WidthMillimeters / 2d,
                            viewReference.Bounds.YMillimeters + viewReference.Bounds.HeightMillimeters / 2d),
                        Math.Min(
                            viewReference.Bounds.WidthMillimeters,
                            viewReference.Bounds.HeightMillimeters) / 2d,
                        style));
                    // Two lines of text: the reference kind and label, then the target sheet
                    // number.
                    commands.Add(new BlueprintTextCommand(
                        $"{viewReference.Kind}: {viewReference.Label}\n{viewReference.TargetSheetNumber}",
                        viewReference.Bounds,
                        2.2,
                        style.Color));
                    break;

                case ScaleBarAnnotation scaleBar:
                    RenderScaleBar(scaleBar, style, commands);
                    break;

                case MaterialHatchAnnotation hatch:
                    RenderHatch(hatch, printStyle.Lines[BlueprintLineRole.SecondarySurface], commands);
                    break;

                case RevisionCloudAnnotation cloud:
                    RenderRevisionCloud(cloud, style, commands);
                    break;
            }
        }
    }

    /// <summary>
    /// Draws radius-4 circles every 8 mm along all four edges, each clipped to the bounds so only
    /// the inner arcs show. The first centre sits 4 mm from the start corner. Example: X=0 and
    /// width 30 gives centres at 4, 12, 20 and 28; 36 fails the test and stops the loop.
    /// </summary>
    private static void RenderRevisionCloud(
        RevisionCloudAnnotation cloud,
        LineStyleDefinition style,
        ICollection<BlueprintVectorCommand> commands)
    {
        const double radius = 4d;
        double x = cloud.Bounds.XMillimeters + radius;
        while (x < cloud.Bounds.RightMillimeters)
        {
            commands.Add(new BlueprintCircleCommand(
                new SheetPoint(x, cloud.Bounds.YMillimeters),
                radius,
                style,
                ClipBounds: cloud.Bounds));
            commands.Add(new BlueprintCircleCommand(
                new SheetPoint(x, cloud.Bounds.BottomMillimeters),
                radius,
                style,
                ClipBounds: cloud.Bounds));
            x += radius * 2d;
        }

        // Side edges repeat the same spacing down from the top. A box shorter than 4 mm gets no
        // side circles, and likewise a box narrower than 4 mm gets none on the top and bottom
        // edges.
        double y = cloud.Bounds.YMillimeters + radius;
        while (y < cloud.Bounds.BottomMillimeters)
        {
            commands.Add(new BlueprintCircleCommand(
                new SheetPoint(cloud.Bounds.XMillimeters, y),
                radius,
                style,
                ClipBounds: cloud.Bounds));
            commands.Add(new BlueprintCircleCommand(
                new SheetPoint(cloud.Bounds.RightMillimeters, y),
                radius,
                style,
                ClipBounds: cloud.Bounds));
            y += radius * 2d;
        }

        // Label sits at the top-left corner, at most 25 mm wide and never wider than the cloud.
        commands.Add(new BlueprintTextCommand(
            "REV " + cloud.RevisionDesignation,
            new SheetRectangle(
                cloud.Bounds.XMillimeters,
                cloud.Bounds.YMillimeters,
                Math.Min(25d, cloud.Bounds.WidthMillimeters),
                4d),
            2d,
            style.Color));
    }

    /// <summary>
    /// Draws a horizontal line through the middle of the bounds and five 4 mm ticks at 0, ¼, ½, ¾
    /// and the full width. Example: 40 mm wide gives ticks every 10 mm.
    /// </summary>
    private static void RenderScaleBar(
        ScaleBarAnnotation scaleBar,
        LineStyleDefinition style,
        ICollection<BlueprintVectorCommand> commands)
    {
        double y = scaleBar.Bounds.YMillimeters + scaleBar.Bounds.HeightMillimeters / 2d;
        double step = scaleBar.Bounds.WidthMillimeters / 4d;
        commands.Add(new BlueprintLineCommand(
            new SheetPoint(scaleBar.Bounds.XMillimeters, y),
            new SheetPoint(scaleBar.Bounds.RightMillimeters, y),
            style));
        for (int segment = 0; segment <= 4; segment++)
        {
            double x = scaleBar.Bounds.XMillimeters + step * segment;
            commands.Add(new BlueprintLineCommand(
                new SheetPoint(x, y - 2d),
                new SheetPoint(x, y + 2d),
                style));
        }
        // Labels show 0, half and the full represented distance with up to two decimals, so 10 m
        // prints "0     5 m     10 m". The spacing comes from literal spaces, not from the tick
        // positions.
        commands.Add(new BlueprintTextCommand(
            $"0     {scaleBar.RepresentedMeters / 2d:0.##} m     {scaleBar.RepresentedMeters:0.##} m",
            scaleBar.Bounds,
            2d,
            style.Color,
            AllowMultipleLines: false));
    }

    /// <summary>
    /// Direction is the unit vector at AngleDegrees, and the normal is that vector turned 90°.
    /// Every point in the bounds lies within half the diagonal of the centre, so lines offset up to
    /// ±diagonal along the normal, each running ±diagonal along the direction, cover the box.
    /// Clipping to the bounds then trims them.
    /// </summary>
    private static void RenderHatch(
        MaterialHatchAnnotation hatch,
        LineStyleDefinition style,
        ICollection<BlueprintVectorCommand> commands)
    {
        double radians = hatch.AngleDegrees * Math.PI / 180d;
        double directionX = Math.Cos(radians);
        double directionY = Math.Sin(radians);
        double normalX = -directionY;
        double normalY = directionX;
        double centerX = hatch.Bounds.XMillimeters + hatch.Bounds.WidthMillimeters / 2d;
        double centerY = hatch.Bounds.YMillimeters + hatch.Bounds.HeightMillimeters / 2d;
        double extent = Math.Sqrt(
            hatch.Bounds.WidthMillimeters * hatch.Bounds.WidthMillimeters +
            hatch.Bounds.HeightMillimeters * hatch.Bounds.HeightMillimeters);

        // SpacingMillimeters must be positive for offset to advance. Example: a 30×40 mm box gives
        // an extent of 50 mm, and 5 mm spacing gives offsets −50 to 50, which makes 21 lines.
        for (double offset = -extent; offset <= extent; offset += hatch.SpacingMillimeters)
        {
            double baseX = centerX + normalX * offset;
            double baseY = centerY + normalY * offset;
            commands.Add(new BlueprintLineCommand(
                new SheetPoint(baseX - directionX * extent, baseY - directionY * extent),
                new SheetPoint(baseX + directionX * extent, baseY + directionY * extent),
                style,
                hatch.Bounds));
        }
    }

    private static void RenderSchedules(
        BlueprintSheet sheet,
        PrintStyle printStyle,
        ICollection<BlueprintVectorCommand> commands)
    {
        var style = printStyle.Lines[BlueprintLineRole.Annotation];
        foreach (var schedule in sheet.Schedules)
        {
            commands.Add(new BlueprintRectangleCommand(schedule.Bounds, style));
            // Two extra rows hold the title and the column headers, and all rows share the height
            // equally: 3 data rows in 50 mm gives 5 rows of 10 mm.
            int rowCount = schedule.Rows.Count + 2;
            double rowHeight = schedule.Bounds.HeightMillimeters / rowCount;
            double columnWidth = schedule.Bounds.WidthMillimeters / schedule.Columns.Count;
            // Rules go between every pair of rows; the outer rectangle already draws the top and
            // bottom edges.
            for (int row = 1; row < rowCount; row++)
            {
                double y = schedule.Bounds.YMillimeters + rowHeight * row;
                commands.Add(new BlueprintLineCommand(
                    new SheetPoint(schedule.Bounds.XMillimeters, y),
                    new SheetPoint(schedule.Bounds.RightMillimeters, y),
                    style));
            }
            // Column dividers start one row down, so the title row stays one undivided band across
            // the full width.
            for (int column = 1; column < schedule.Columns.Count; column++)
            {
                double x = schedule.Bounds.XMillimeters + columnWidth * column;
                commands.Add(new BlueprintLineCommand(
                    new SheetPoint(x, schedule.Bounds.YMillimeters + rowHeight),
                    new SheetPoint(x, schedule.Bounds.BottomMillimeters),
                    style));
            }
            // Places a cell's text 1 mm in from its column's left edge, with width clamped to at
            // least 1 mm, in the given row band.
            void AddCell(string text, int column, int row) =>
                commands.Add(new BlueprintTextCommand(
                    text,
                    new SheetRectangle(
                        schedule.Bounds.XMillimeters + columnWidth * column + 1d,
                        schedule.Bounds.YMillimeters + rowHeight * row,
                        Math.Max(1d, columnWidth - 2d),
                        rowHeight),
                    2d,
                    style.Color,
                    AllowMultipleLines: false));
            commands.Add(new BlueprintTextCommand(
                schedule.Title,
                new SheetRectangle(
                    schedule.Bounds.XMillimeters,
                    schedule.Bounds.YMillimeters,
                    schedule.Bounds.WidthMillimeters,
                    rowHeight),
                2.8,
                style.Color,
                AllowMultipleLines: false));
            // Headers fill row 1, and data row r fills row r+2 below the title and header rows.
            for (int column = 0; column < schedule.Columns.Count; column++)
            {
                AddCell(schedule.Columns[column], column, 1);
            }
            for (int row = 0; row < schedule.Rows.Count; row++)
            {
                for (int column = 0; column < schedule.Columns.Count; column++)
                {
                    // Each data row must have at least as many entries as there are columns, or
                    // indexing throws; any extra entries are never drawn.
                    AddCell(schedule.Rows[row][column], column, row + 2);
                }
            }
        }
    }

    /// <summary>
    /// Only visible axes inside the viewport's model range (edges included) are drawn. Horizontal
    /// axes are tested against Y and vertical axes against X, and each line spans the whole model
    /// bounds in the other direction.
    /// </summary>
    private static void RenderStructuralGrid(
        StructuralGridSystem grid,
        DrawingViewport viewport,
        PrintStyle printStyle,
        ICollection<BlueprintVectorCommand> commands)
    {
        if (grid.Axes.Count == 0)
        {
            return;
        }
        var transform = new BlueprintViewportTransform(viewport);
        var style = printStyle.Lines[BlueprintLineRole.GridAxis];
        foreach (var axis in grid.Axes.Where(axis => axis.IsVisible))
        {
            bool horizontal = axis.Direction == GridAxisDirection.Horizontal;
            bool inView = horizontal
                ? axis.PositionMeters >= viewport.ModelBounds.MinimumY && axis.PositionMeters <= viewport.ModelBounds.MaximumY
                : axis.PositionMeters >= viewport.ModelBounds.MinimumX && axis.PositionMeters <= viewport.ModelBounds.MaximumX;
            if (!inView)
            {
                continue;
            }
            var start = horizontal
                ? new Point2D(viewport.ModelBounds.MinimumX, axis.PositionMeters)
                : new Point2D(axis.PositionMeters, viewport.ModelBounds.MinimumY);
            var end = horizontal
                ? new Point2D(viewport.ModelBounds.MaximumX, axis.PositionMeters)
                : new Point2D(axis.PositionMeters, viewport.ModelBounds.MaximumY);
            var sheetStart = transform.ModelToSheet(start);
            var sheetEnd = transform.ModelToSheet(end);
            // The transformed line is clipped to the viewport's sheet frame, while the bubbles
            // below are drawn unclipped at the line ends.
            commands.Add(new BlueprintLineCommand(sheetStart, sheetEnd, style, viewport.SheetBounds));
            if (axis.ShowStartBubble)
            {
                RenderGridBubble(sheetStart, axis.Designation, style, commands);
            }
            if (axis.ShowEndBubble)
            {
                RenderGridBubble(sheetEnd, axis.Designation, style, commands);
            }
        }
        if (grid.ShowSpacingDimensions)
        {
            // Spacing labels are added after all axis lines and bubbles.
            RenderGridSpacingDimensions(grid, viewport, transform, printStyle, commands);
        }
    }

    /// <summary>
    /// Draws a 3.5 mm circle with a 7×4 mm text box centred on the point. The text is always black,
    /// whatever colour the grid style uses.
    /// </summary>
    private static void RenderGridBubble(
        SheetPoint center,
        string designation,
        LineStyleDefinition style,
        ICollection<BlueprintVectorCommand> commands)
    {
        commands.Add(new BlueprintCircleCommand(center, 3.5d, style));
        commands.Add(new BlueprintTextCommand(
            designation,
            new SheetRectangle(
                center.XMillimeters - 3.5d,
                center.YMillimeters - 2d,
                7d,
                4d),
            2.5d,
            PrintColor.Black,
            AllowMultipleLines: false));
    }

    private static void RenderGridSpacingDimensions(
        StructuralGridSystem grid,
        DrawingViewport viewport,
        BlueprintViewportTransform transform,
        PrintStyle printStyle,
        ICollection<BlueprintVectorCommand> commands)
    {
        // Each direction's visible axes are sorted by position, including axes outside the view,
        // so each label measures the true spacing between neighbours in the full grid.
        foreach (var direction in Enum.GetValues<GridAxisDirection>())
        {
            var visibleAxes = grid.Axes
                .Where(axis => axis.IsVisible && axis.Direction == direction)
                .OrderBy(axis => axis.PositionMeters)
                .ToArray();
            for (int index = 1; index < visibleAxes.Length; index++)
            {
                var previous = visibleAxes[index - 1];
                var current = visibleAxes[index];
                // A pair is skipped only when it lies wholly outside the viewport range. A pair
                // that straddles the edge is still labelled, with its label midpoint possibly
                // outside the range.
                if (direction == GridAxisDirection.Horizontal &&
                    (current.PositionMeters < viewport.ModelBounds.MinimumY ||
                     previous.PositionMeters > viewport.ModelBounds.MaximumY))
                {
                    continue;
                }
                if (direction == GridAxisDirection.Vertical &&
                    (current.PositionMeters < viewport.ModelBounds.MinimumX ||
                     previous.PositionMeters > viewport.ModelBounds.MaximumX))
                {
                    continue;
                }
                // Label sits at the midpoint between the two axes, on the viewport's minimum X
                // edge for horizontal axes or minimum Y edge for vertical ones. Axes at 0 and 6 m
                // give "6 m" at 3 m.
                double middle = (previous.PositionMeters + current.PositionMeters) / 2d;
                var labelModel = direction == GridAxisDirection.Horizontal
                    ? new Point2D(viewport.ModelBounds.MinimumX, middle)
                    : new Point2D(middle, viewport.ModelBounds.MinimumY);
                var label = transform.ModelToSheet(labelModel);
                commands.Add(new BlueprintTextCommand(
                    FormatDistance(
                        current.PositionMeters - previous.PositionMeters,
                        grid.DimensionUnit),
                    new SheetRectangle(
                        label.XMillimeters - 12d,
                        label.YMillimeters - 2d,
                        24d,
                        4d),
                    2d,
                    printStyle.Lines[BlueprintLineRole.Dimension].Color,
                    AllowMultipleLines: false));
            }
        }
    }

    /// <summary>
    /// Meters print with up to three decimals, such as "6.25 m"; every other unit prints as feet
    /// and inches to the nearest sixteenth of an inch.
    /// </summary>
    private static string FormatDistance(double meters, GridDimensionUnit unit)
    {
        if (unit is GridDimensionUnit.Metric)
        {
            return $"{meters:0.###} m";
        }
        // 0.0254 m per inch and 16 sixteenths per inch; 192 below is 12×16, the sixteenths per
        // foot. Example: 3 m is 1889.76 sixteenths, which rounds to 1890, giving 9 feet with 162
        // left over, 10 inches and 2/16, so the result is 9'-10 1/8".
        long sixteenths = (long)Math.Round(
            meters / 0.0254 * 16d,
            MidpointRounding.AwayFromZero);
        long feet = sixteenths / 192L;
        long remainder = sixteenths % 192L;
        long inches = remainder / 16L;
        long fractionNumerator = remainder % 16L;
        string fraction = fractionNumerator == 0L
            ? string.Empty
            : " " + Reduce(fractionNumerator, 16L);
        return $"{feet}'-{inches}{fraction}\"";
    }

    /// <summary>
    /// Euclid's algorithm leaves the greatest common divisor in left, and both parts are divided by
    /// it: 12/16 has divisor 4 and becomes "3/4". It is only called with a nonzero numerator.
    /// </summary>
    private static string Reduce(long numerator, long denominator)
    {
        long left = numerator;
        long right = denominator;
        while (right != 0L)
        {
            long old = right;
            right = left % right;
            left = old;
        }
        return $"{numerator / left}/{denominator / left}";
    }

    private void RenderViewport(
        IReadOnlyCollection<BuildingElement> elements,
        DrawingViewport viewport,
        PrintStyle printStyle,
        ICollection<BlueprintVectorCommand> commands)
    {
        var transform = new BlueprintViewportTransform(viewport);
        IReadOnlyList<FloorPlanLine> lines;
        IReadOnlyList<OrthographicProjectionText> texts;
        // Plan views take line work from the floor plan service and carry no projected texts;
        // every other view kind gets both lines and texts from the orthographic service.
        if (viewport.ViewKind is BlueprintViewKind.FloorPlan
            or BlueprintViewKind.FoundationPlan
            or BlueprintViewKind.RoofPlan)
        {
            lines = floorPlanProjectionService.Project(elements, viewport).Lines;
            texts = Array.Empty<OrthographicProjectionText>();
        }
        else
        {
            var projection = orthographicProjectionService.Project(elements, viewport);
            lines = projection.Lines;
            texts = projection.Texts;
        }
        foreach (var input in lines)
        {
            // Each line takes the print style entry for its role and is clipped to the viewport
            // frame, so model geometry beyond the view never draws outside it.
            commands.Add(new BlueprintLineCommand(
                transform.ModelToSheet(input.Start),
                transform.ModelToSheet(input.End),
                printStyle.Lines[input.Role],
                viewport.SheetBounds));
        }
        foreach (var text in texts)
        {
            var position = transform.ModelToSheet(text.Position);
            // The 20×4 mm text box is centred horizontally on the projected point and spans from 4
            // mm before the point's Y up to it.
            commands.Add(new BlueprintTextCommand(
                text.Text,
                new SheetRectangle(
                    position.XMillimeters - 10d,
                    position.YMillimeters - 4d,
                    20d,
                    4d),
                2d,
                printStyle.Lines[text.Role].Color,
                AllowMultipleLines: false,
                ClipBounds: viewport.SheetBounds));
        }
        // Same pattern binding as the grid test: the arrow requires ShowNorthArrow and a plan view
        // kind.
        if (viewport.ShowNorthArrow && viewport.ViewKind is BlueprintViewKind.FloorPlan
            or BlueprintViewKind.FoundationPlan
            or BlueprintViewKind.RoofPlan)
        {
            RenderNorthArrow(viewport, printStyle.Lines[BlueprintLineRole.Annotation], commands);
        }
        if (viewport.ShowViewportTitle)
        {
            // Title and scale name sit in a 5 mm band 7 mm above the frame's bottom edge, 2 mm in
            // from each side, with width at least 1 mm.
            commands.Add(new BlueprintTextCommand(
                viewport.Title + "  " + viewport.Scale.DisplayName,
                new SheetRectangle(
                    viewport.SheetBounds.XMillimeters + 2d,
                    viewport.SheetBounds.BottomMillimeters - 7d,
                    Math.Max(1d, viewport.SheetBounds.WidthMillimeters - 4d),
                    5d),
                2.5d,
                PrintColor.Black,
                AllowMultipleLines: false,
                ClipBounds: viewport.SheetBounds));
        }
    }

    private void RenderTitleBlock(
        BlueprintRenderRequest request,
        BlueprintSheet sheet,
        TitleBlockDefinition titleBlock,
        ICollection<BlueprintVectorCommand> commands)
    {
        // The first viewport is passed as context and is null when the sheet has none. Revisions
        // come from the whole document, not from the sheet.
        var context = new TitleBlockBindingContext(
            request.ProjectInformation,
            sheet,
            request.IssueDate,
            sheet.Viewports.FirstOrDefault(),
            request.Document.Revisions);
        foreach (var field in titleBlock.Fields)
        {
            string value = titleBlockBindingResolver.Resolve(field.Binding, context);
            // Empty or whitespace values produce no command, so unbound fields leave their area
            // blank.
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }
            // Only these two exact binding strings draw an image, and the resolved value is passed
            // as the image's path; all other fields print as black text.
            if (field.Binding is "{Project.SignatureImagePath}" or "{Project.SealImagePath}")
            {
                commands.Add(new BlueprintImageCommand(value, field.Bounds));
            }
            else
            {
                commands.Add(new BlueprintTextCommand(
                    value,
                    field.Bounds,
                    field.TextHeightMillimeters,
                    PrintColor.Black,
                    field.AllowMultipleLines));
            }
        }
    }

    /// <summary>
    /// Draws a 10 mm line from a point 10 mm in from the viewport's right edge and 15 mm from its
    /// YMillimeters edge. Rotation 0 gives dx 0 and dy −10, pointing toward smaller Y, while 90°
    /// gives dx −10 and dy near 0, pointing left.
    /// </summary>
    private static void RenderNorthArrow(
        DrawingViewport viewport,
        LineStyleDefinition style,
        ICollection<BlueprintVectorCommand> commands)
    {
        var origin = new SheetPoint(
            viewport.SheetBounds.RightMillimeters - 10d,
            viewport.SheetBounds.YMillimeters + 15d);
        double radians = viewport.RotationDegrees * Math.PI / 180d;
        double dx = -Math.Sin(radians) * 10d;
        double dy = -Math.Cos(radians) * 10d;
        var tip = new SheetPoint(origin.XMillimeters + dx, origin.YMillimeters + dy);
        commands.Add(new BlueprintLineCommand(origin, tip, style, viewport.SheetBounds));
        // "N" sits in a 6×4 mm box starting 1 mm past the origin toward larger Y, on the side away
        // from the arrow tip at zero rotation.
        commands.Add(new BlueprintTextCommand(
            "N",
            new SheetRectangle(origin.XMillimeters - 3d, origin.YMillimeters + 1d, 6d, 4d),
            2.5d,
            PrintColor.Black,
            AllowMultipleLines: false,
            ClipBounds: viewport.SheetBounds));
    }

}
