/*
 * Tests for blueprint content: drawing issues, title-block field binding, schedules, structural
 * grids and orthographic views. Each test builds its inputs from the shared ReportingModel
 * fixtures or the first standard sheet template and runs one service. It then checks the service
 * output directly, or through the text commands of a page rendered by BlueprintRenderService. The
 * Revision helper and the fixed IssueDate give the revisions here the same issuer and status, and
 * give the renders the same date, so expected strings such as "2026-03-01" stay stable.
 */
using TordaVel.Reporting.Blueprints;

namespace TordaVel.Tests.Reporting;

public class BlueprintContentTests
{
    private static readonly DateOnly IssueDate = new(2026, 3, 1);

    /// <summary>
    /// Builds a revision with a fresh id and the description "Revised " plus its designation, with
    /// a fixed author, issuer "TordaVel" and Permit status; this is why each revision-history line
    /// ends in "Revised A | TordaVel" or "Revised B | TordaVel".
    /// </summary>
    private static BlueprintRevision Revision(string designation, DateOnly date, params Guid[] sheets) =>
        new(Guid.NewGuid(), designation, date, "Revised " + designation, "JD", "TordaVel", DrawingIssueStatus.Permit, sheets);

    [Fact]
    public void Drawing_issue_keeps_each_sheet_and_revision_once_and_needs_revisions_on_its_sheets()
    {
        var document = ReportingModel.CreateSheetDocument();
        var sheet = document.Sheets[0];
        var other = Guid.NewGuid();
        var onSheet = Revision("A", IssueDate, sheet.Id);
        var elsewhere = Revision("B", IssueDate, other);
        var service = new BlueprintIssueControlService();

        // Sheet and revision ids are each passed twice to show that the issue stores each one
        // once; the revision list also holds revision B, which is placed on a sheet outside the
        // issue.
        var issue = service.CreateIssue("Permit set", IssueDate, DrawingIssueStatus.Permit, "TordaVel",
            [sheet.Id, sheet.Id], [onSheet.Id, onSheet.Id], document.Sheets, [onSheet, elsewhere], "P-1");

        Assert.Equal([sheet.Id], issue.SheetIds);
        Assert.Equal([onSheet.Id], issue.RevisionIds);
        Assert.Equal("P-1", issue.ReferenceNumber);
        // Fails because revision B lies only on a sheet that is not part of the issue.
        Assert.Throws<ArgumentException>(() => service.CreateIssue("Bid", IssueDate, DrawingIssueStatus.Bid, "TordaVel",
            [sheet.Id], [elsewhere.Id], document.Sheets, [onSheet, elsewhere]));
        // Fails because the requested sheet id is not one of the document's sheets, even with no
        // revisions requested.
        Assert.Throws<ArgumentException>(() => service.CreateIssue("Bid", IssueDate, DrawingIssueStatus.Bid, "TordaVel",
            [other], [], document.Sheets, [onSheet]));
    }

    [Fact]
    public void Title_block_binds_project_and_sheet_fields_and_the_revision_history_of_its_sheet()
    {
        var sheetId = Guid.NewGuid();
        // Revisions are given newest first, B in February and then A in January, so the expected
        // history shows that the resolver orders them by date, A before B.
        var revisions = new[] { Revision("B", new DateOnly(2026, 2, 1), sheetId), Revision("A", new DateOnly(2026, 1, 1), sheetId) };
        var document = ReportingModel.CreateSheetDocument(revisions: revisions, sheetId: sheetId);
        var context = new TitleBlockBindingContext(ReportingModel.Project, document.Sheets[0], IssueDate, DocumentRevisions: revisions);
        var resolver = new TitleBlockBindingResolver();

        var fields = resolver.ResolveAll(document.TitleBlocks[0], context);

        // The lower-case key still finds the project name, so the returned dictionary matches keys
        // without regard to case.
        Assert.Equal("Lake House", fields["projectname"]);
        Assert.Equal("1 Shore Road", fields["ProjectAddress"]);
        Assert.Equal("A-101", fields["SheetNumber"]);
        Assert.Equal("2026-03-01", fields["IssueDate"]);
        // Each history line reads designation | date | description | issuer, and the lines are
        // joined with the platform newline.
        Assert.Equal("A | 2026-01-01 | Revised A | TordaVel" + Environment.NewLine + "B | 2026-02-01 | Revised B | TordaVel", fields["RevisionHistory"]);
        // Spaces around the token are ignored, and Latest picks B, the revision with the later
        // date.
        Assert.Equal("B", resolver.Resolve(" {Revision.Latest.Designation} ", context));
        // A token naming an unknown project property is rejected rather than resolved to empty
        // text.
        Assert.Throws<ArgumentException>(() => resolver.Resolve("{Project.Unknown}", context));
    }

    [Fact]
    public void Schedules_list_model_rows_and_render_as_a_table_on_the_sheet()
    {
        var document = ReportingModel.CreateRoomDocument();
        var rooms = ReportingModel.DetectRooms(document);
        var service = new BlueprintScheduleService();
        var bounds = new SheetRectangle(500, 50, 120, 40);

        var roomSchedule = service.Create(BlueprintScheduleKind.Room, bounds, document.Elements, rooms);
        var materials = service.Create(BlueprintScheduleKind.Material, bounds, document.Elements, rooms);

        Assert.Equal(["Number", "Name", "Area m²"], roomSchedule.Columns);
        Assert.Equal(rooms.Count, roomSchedule.Rows.Count);
        // The first-column SKUs come out in alphabetical order, so the material rows are grouped
        // and sorted by SKU.
        Assert.Equal(["BATT", "GWB", "OSB", "PLATE", "SIDING", "STUD"], materials.Rows.Select(row => row[0]).Distinct());
        var template = StandardBlueprintSheetTemplates.CreateAll()[0];
        // The sheet has no viewports and only the material schedule, and it is rendered with no
        // model elements, so the checked texts come from the schedule: its title, a column header
        // and a row value.
        var sheet = new BlueprintSheet(Guid.NewGuid(), "A-601", "Schedules", template.Size, template.Margins, template.TitleBlock.Id,
            template.PrintStyle.Id, schedules: [materials]);
        var page = new BlueprintRenderService(new FloorPlanProjectionService(), new TitleBlockBindingResolver()).Render(new BlueprintRenderRequest(
            new BlueprintDocument(Guid.NewGuid(), "Set", [sheet], [template.TitleBlock], [template.PrintStyle]), [], ReportingModel.Project, IssueDate)).Pages[0];
        var texts = page.Commands.OfType<BlueprintTextCommand>().Select(text => text.Text).ToArray();
        Assert.Contains("Material Summary", texts);
        Assert.Contains("SKU", texts);
        Assert.Contains("STUD", texts);
    }

    [Fact]
    public void Structural_grid_letters_rows_numbers_columns_and_closes_on_the_far_edges()
    {
        // With bounds of 10 by 8 and a spacing of 4, rows sit at 0, 4 and 8 and take letters.
        // Columns at 0, 4 and 8 fall short of 10, so a closing axis is added on the far edge at 10
        // and numbered 4.
        var grid = new StructuralGridService().Generate(new StructuralGridGenerationRequest(new ModelViewBounds(0, 0, 10, 8), 4, 4));

        var rows = grid.Axes.Where(axis => axis.Direction == GridAxisDirection.Horizontal).ToArray();
        var columns = grid.Axes.Where(axis => axis.Direction == GridAxisDirection.Vertical).ToArray();
        Assert.Equal(["A", "B", "C"], rows.Select(axis => axis.Designation));
        Assert.Equal([0d, 4d, 8d], rows.Select(axis => axis.PositionMeters));
        Assert.Equal(["1", "2", "3", "4"], columns.Select(axis => axis.Designation));
        Assert.Equal([0d, 4d, 8d, 10d], columns.Select(axis => axis.PositionMeters));
        // Row axes run one metre past the 0 to 10 bounds at each end.
        Assert.Equal((-1d, 11d), (rows[0].MinimumExtentMeters, rows[0].MaximumExtentMeters));
        // A zero spacing is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => new StructuralGridService().Generate(
            new StructuralGridGenerationRequest(new ModelViewBounds(0, 0, 10, 8), 0, 4)));
    }

    [Fact]
    public void Structural_grid_renders_on_plan_views_with_spacing_in_its_unit()
    {
        var template = StandardBlueprintSheetTemplates.CreateAll()[0];
        var sheet = new BlueprintSheetFactory().Create(template, Guid.NewGuid(), "S-101", "Grid", [ReportingModel.PlanViewport(template)]);
        // Renders the grid sheet with a 6 by 4 grid, spacings 3 and 4 and the given unit; only the
        // dimension text differs between the two calls.
        BlueprintVectorPage Render(GridDimensionUnit unit) => new BlueprintRenderService(new FloorPlanProjectionService(), new TitleBlockBindingResolver())
            .Render(new BlueprintRenderRequest(
                new BlueprintDocument(Guid.NewGuid(), "Set", [sheet], [template.TitleBlock], [template.PrintStyle],
                    new StructuralGridService().Generate(new StructuralGridGenerationRequest(new ModelViewBounds(0, 0, 6, 4), 3, 4, 0.5, unit))),
                [], ReportingModel.Project, IssueDate)).Pages[0];

        var metric = Render(GridDimensionUnit.Metric).Commands.OfType<BlueprintTextCommand>().Select(text => text.Text).ToArray();
        var imperial = Render(GridDimensionUnit.Imperial).Commands.OfType<BlueprintTextCommand>().Select(text => text.Text).ToArray();

        Assert.Contains("A", metric);
        Assert.Contains("2", metric);
        Assert.Contains("3 m", metric);
        Assert.Contains("4 m", metric);
        // 3 m is 118.11 inches, that is 9 feet 10.11 inches, which is shown to the nearest eighth
        // as 10 1/8.
        Assert.Contains("9'-10 1/8\"", imperial);
    }

    [Fact]
    public void Elevation_section_and_detail_views_project_the_walls_they_show()
    {
        var walls = ReportingModel.CreateRoomDocument().Elements;
        // The one wall whose bounds start past x = 5; the detail view limits itself to this wall.
        var side = walls.OfType<TordaVel.BuildingModel.Wall>().Single(wall => wall.Geometry.Bounds.Minimum.X > 5);
        var template = StandardBlueprintSheetTemplates.CreateAll()[0];
        // Every view shares the same model bounds, sheet placement and template scale, so only the
        // view kind and the orthographic settings differ.
        DrawingViewport View(BlueprintViewKind kind, OrthographicViewSettings settings) => new(Guid.NewGuid(), kind.ToString(), kind,
            new ModelViewBounds(-1, -1, 7, 5), new SheetRectangle(50, 50, 400, 300), template.DefaultScale, orthographicSettings: settings);
        var service = new OrthographicProjectionService();

        var elevation = service.Project(walls, View(BlueprintViewKind.Elevation, new OrthographicViewSettings(OrthographicViewDirection.North)));
        // The section passes a cut position of 2; the final assertion shows that a section without
        // one is rejected.
        var section = service.Project(walls, View(BlueprintViewKind.Section, new OrthographicViewSettings(OrthographicViewDirection.North, 2)));
        // The detail looks east and lists only the side wall's id.
        var detail = service.Project(walls, View(BlueprintViewKind.Detail, new OrthographicViewSettings(OrthographicViewDirection.East, null, [side.Id])));

        // The elevation draws 16 visible lines, while the section draws half as many, 8, all as
        // cut lines.
        Assert.Equal(16, elevation.Lines.Count);
        Assert.All(elevation.Lines, line => Assert.Equal(BlueprintLineRole.VisibleObject, line.Role));
        Assert.Equal(8, section.Lines.Count);
        Assert.All(section.Lines, line => Assert.Equal(BlueprintLineRole.CutObject, line.Role));
        Assert.Equal(5, detail.Lines.Count);
        Assert.Equal(["11.1 mm", "88.9 mm"], detail.Texts.Select(text => text.Text));
        // The highest point on any elevation line is 3, checked to nine decimal places.
        Assert.Equal(3, elevation.Lines.Max(line => Math.Max(line.Start.Y, line.End.Y)), 9);
        Assert.Throws<ArgumentException>(() => service.Project(walls,
            View(BlueprintViewKind.Section, new OrthographicViewSettings(OrthographicViewDirection.North))));
    }
}
