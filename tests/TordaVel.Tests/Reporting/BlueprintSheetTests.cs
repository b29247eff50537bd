/*
 * Tests for blueprint sheets from template to file: the sheet factory and template repository,
 * plan rendering, preflight checks, PDF export and writing, and JSON persistence of sheets. Render
 * sends a document through the shared Renderer with the fixed project and issue date, and asserts
 * that exactly one page comes back. The export tests write into unique temp paths, and PDF output
 * is read back as Latin-1 so that each byte maps to one character.
 */
using System.Text;
using TordaVel.BuildingModel;
using TordaVel.Reporting.Blueprints;

namespace TordaVel.Tests.Reporting;

public class BlueprintSheetTests
{
    /// <summary>
    /// One renderer, built from a floor-plan projection and a title-block resolver, is shared by
    /// the render and export tests.
    /// </summary>
    private static readonly BlueprintRenderService Renderer = new(new FloorPlanProjectionService(), new TitleBlockBindingResolver());

    private static BlueprintVectorPage Render(BlueprintDocument document, IReadOnlyCollection<BuildingElement> elements) =>
        Assert.Single(Renderer.Render(new BlueprintRenderRequest(document, elements, ReportingModel.Project, new DateOnly(2026, 3, 1))).Pages);

    [Fact]
    public async Task Sheet_factory_makes_a_sheet_from_a_standard_template()
    {
        var templates = await new InMemoryBlueprintTemplateRepository().GetSheetTemplatesAsync();
        // The repository holds two standard templates, and this test picks the ARCH D landscape
        // one.
        var template = Assert.Single(templates, candidate => candidate.Name == "Residential ARCH D Landscape");

        var sheet = new BlueprintSheetFactory().Create(template, Guid.NewGuid(), "A-101", "Floor Plan");

        Assert.Equal(2, templates.Count);
        Assert.Equal(SheetStandard.ArchD, sheet.Size.Standard);
        // ARCH D is 36 by 24 inches: 36 × 25.4 = 914.4 mm wide and 24 × 25.4 = 609.6 mm high.
        Assert.Equal((914.4, 609.6), (sheet.Size.WidthMillimeters, sheet.Size.HeightMillimeters));
        Assert.Equal(template.TitleBlock.Id, sheet.TitleBlockId);
        Assert.Equal(template.PrintStyle.Id, sheet.PrintStyleId);
    }

    [Fact]
    public async Task Saved_title_blocks_and_print_styles_replace_those_of_the_templates_using_them()
    {
        var repository = new InMemoryBlueprintTemplateRepository();
        var template = (await repository.GetSheetTemplatesAsync())[0];
        // The new title block and print style keep the template's ids and change only their names,
        // so saving them replaces the definitions the template refers to.
        var titleBlock = new TitleBlockDefinition(template.TitleBlock.Id, "Firm title block", template.TitleBlock.Bounds, template.TitleBlock.ApprovalStampRegion, template.TitleBlock.FieldBindings, template.TitleBlock.Fields);
        var printStyle = new PrintStyle(template.PrintStyle.Id, "Firm style", template.PrintStyle.Lines, template.PrintStyle.OutputMode);

        await repository.SaveTitleBlockAsync(titleBlock);
        await repository.SavePrintStyleAsync(printStyle);

        // Reading the templates again shows the saved definitions in place of the built-in ones.
        var saved = Assert.Single(await repository.GetSheetTemplatesAsync(), candidate => candidate.Id == template.Id);
        Assert.Equal("Firm title block", saved.TitleBlock.Name);
        Assert.Equal("Firm style", saved.PrintStyle.Name);
        Assert.Contains(await repository.GetTitleBlocksAsync(), block => block.Name == "Firm title block");
        Assert.Contains(await repository.GetPrintStylesAsync(), style => style.Name == "Firm style");
    }

    [Fact]
    public void Plan_viewport_of_a_small_model_renders_walls_as_cut_lines_and_binds_the_title_block()
    {
        var walls = ReportingModel.CreateRoomDocument().Elements;
        var document = ReportingModel.CreateSheetDocument(template => [ReportingModel.PlanViewport(template)]);

        var page = Render(document, walls);

        var viewport = document.Sheets[0].Viewports[0];
        // Wall cut lines are picked out by their 0.70 mm pen width.
        var wallLines = page.Commands.OfType<BlueprintLineCommand>().Where(line => line.Style.WidthMillimeters == 0.70).ToArray();
        Assert.Equal(16, wallLines.Length);
        // Every wall line is clipped to the viewport's sheet rectangle.
        Assert.All(wallLines, line => Assert.Equal(viewport.SheetBounds, line.ClipBounds));
        var texts = page.Commands.OfType<BlueprintTextCommand>().Select(text => text.Text).ToArray();
        Assert.Contains("Lake House", texts);
        Assert.Contains("A-101", texts);
        Assert.Contains("2026-03-01", texts);
        Assert.Contains("N", texts);
        // The viewport title is written with two spaces before its scale.
        Assert.Contains("Floor Plan  1/4\" = 1'-0\"", texts);
    }

    [Fact]
    public void Plan_projection_takes_floor_foundation_and_roof_plans_only()
    {
        var walls = ReportingModel.CreateRoomDocument().Elements;
        var template = StandardBlueprintSheetTemplates.CreateAll()[0];
        // Only the elevation gets orthographic settings, because it needs a view direction.
        DrawingViewport Viewport(BlueprintViewKind kind) => new(Guid.NewGuid(), "View", kind, new ModelViewBounds(-1, -1, 7, 5),
            new SheetRectangle(50, 50, 400, 300), template.DefaultScale,
            orthographicSettings: kind == BlueprintViewKind.Elevation ? new OrthographicViewSettings(OrthographicViewDirection.North) : null);

        // A roof plan is projected like a floor plan, with the walls drawn as cut lines.
        var roof = new FloorPlanProjectionService().Project(walls, Viewport(BlueprintViewKind.RoofPlan));

        Assert.Equal(16, roof.Lines.Count);
        Assert.All(roof.Lines, line => Assert.Equal(BlueprintLineRole.CutObject, line.Role));
        // Elevations are refused by the floor-plan projector.
        Assert.Throws<ArgumentException>(() => new FloorPlanProjectionService().Project(walls, Viewport(BlueprintViewKind.Elevation)));
    }

    [Fact]
    public void Preflight_reports_clipped_viewports_empty_schedules_and_missing_images()
    {
        var template = StandardBlueprintSheetTemplates.CreateAll()[0];
        // A 100 by 100 model area drawn into a 100 by 100 mm viewport at the template scale does
        // not fit, which raises the clipped-viewport issue.
        var tooSmall = new DrawingViewport(Guid.NewGuid(), "Site", BlueprintViewKind.FloorPlan, new ModelViewBounds(0, 0, 100, 100),
            new SheetRectangle(50, 50, 100, 100), template.DefaultScale);
        // A door schedule built from no elements and no rooms has no rows.
        var schedule = new BlueprintScheduleService().Create(BlueprintScheduleKind.Door, new SheetRectangle(500, 50, 100, 40), [], []);
        var sheet = new BlueprintSheet(Guid.NewGuid(), "A-101", "Site", template.Size, template.Margins, template.TitleBlock.Id,
            template.PrintStyle.Id, [tooSmall], schedules: [schedule]);
        var document = new BlueprintDocument(Guid.NewGuid(), "Set", [sheet], [template.TitleBlock], [template.PrintStyle]);

        // The signature path names a fresh temp file that does not exist.
        var report = new BlueprintPreflightService().Validate(document,
            ReportingModel.Project with { SignatureImagePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg") });

        // Issues are reported in this order: viewport, then schedule, then image.
        Assert.Equal(
            ["BLUEPRINT-VIEWPORT-CLIPPED", "BLUEPRINT-SCHEDULE-EMPTY", "BLUEPRINT-IMAGE-MISSING"],
            report.Issues.Select(issue => issue.Code));
        Assert.True(report.HasErrors);
        // Only the missing image counts as an error; the other two issues are reported but are not
        // errors.
        Assert.Equal("BLUEPRINT-IMAGE-MISSING", Assert.Single(report.Errors).Code);
        Assert.Equal(sheet.Id, report.Issues[0].SheetId);
    }

    [Fact]
    public async Task Pdf_export_writes_the_rendered_sheet_to_a_file_with_the_built_in_font()
    {
        var walls = ReportingModel.CreateRoomDocument().Elements;
        var document = ReportingModel.CreateSheetDocument(template => [ReportingModel.PlanViewport(template)]);
        // The test never creates this folder, so the successful export has to create it.
        var folder = Path.Combine(Path.GetTempPath(), "tordavel-" + Guid.NewGuid());
        var path = Path.Combine(folder, "set.pdf");
        var exporter = new BlueprintPdfExportService(Renderer, new BlueprintPdfWriter());
        try
        {
            var result = await exporter.ExportAsync(new BlueprintExportRequest(
                document, path, BlueprintExportFormat.Pdf, Elements: walls, ProjectInformation: ReportingModel.Project));

            // Latin-1 maps each byte to one character, so the string length equals the file's byte
            // count.
            var pdf = Encoding.Latin1.GetString(await File.ReadAllBytesAsync(path));
            Assert.Equal((path, 1), (result.OutputPath, result.SheetCount));
            Assert.Equal(pdf.Length, result.FileSizeBytes);
            Assert.StartsWith("%PDF-1.7", pdf);
            Assert.Contains("/BaseFont /Helvetica", pdf);
            Assert.Contains("(Lake House) Tj", pdf);
            Assert.EndsWith("%%EOF", pdf);
            // No temporary file named after the output is left behind.
            Assert.False(File.Exists(path + ".tmp"));
        }
        finally
        {
            // Removes the folder and the PDF even when an assertion fails.
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task Pdf_export_stops_on_a_preflight_error_before_writing()
    {
        var document = ReportingModel.CreateSheetDocument();
        var path = Path.Combine(Path.GetTempPath(), "tordavel-" + Guid.NewGuid() + ".pdf");
        // The seal image points to a missing file, which preflight reports as an error.
        var project = ReportingModel.Project with { SealImagePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg") };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new BlueprintPdfExportService(Renderer, new BlueprintPdfWriter())
            .ExportAsync(new BlueprintExportRequest(document, path, BlueprintExportFormat.Pdf, ProjectInformation: project)));

        Assert.Contains("[BLUEPRINT-IMAGE-MISSING]", error.Message);
        // The error stops the export before any file is written.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Sheet_with_annotations_survives_a_json_round_trip_as_projects_save_it()
    {
        // Property names are written in camelCase and read back without regard to case.
        var options = new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };
        var template = StandardBlueprintSheetTemplates.CreateAll()[0];
        var leader = new LeaderAnnotation(Guid.NewGuid(), new SheetRectangle(200, 200, 20, 10), "Note", new SheetPoint(190, 185));
        var sheet = new BlueprintSheet(Guid.NewGuid(), "A-101", "Plan", template.Size, template.Margins, template.TitleBlock.Id,
            template.PrintStyle.Id, [ReportingModel.PlanViewport(template)], annotations: [leader]);

        var restored = System.Text.Json.JsonSerializer.Deserialize<BlueprintSheet>(System.Text.Json.JsonSerializer.Serialize(sheet, options), options)!;

        // The annotation comes back as its concrete LeaderAnnotation type and equal to the
        // original, so the annotation type survives the round trip.
        Assert.Equal(leader, Assert.IsType<LeaderAnnotation>(Assert.Single(restored.Annotations)));
        Assert.Equal(sheet.Size, restored.Size);
        Assert.Equal(BlueprintViewKind.FloorPlan, Assert.Single(restored.Viewports).ViewKind);
    }

    [Fact]
    public void Pdf_writer_breaks_text_on_line_feeds_unless_the_command_stays_on_one_line()
    {
        var size = SheetSize.CreateStandard(SheetStandard.IsoA4);
        var bounds = new SheetRectangle(10, 10, 100, 20);
        // Both text commands share one box: the first may break at line feeds, and the second is
        // marked as single-line.
        var page = new BlueprintVectorPage(Guid.NewGuid(), "1", size,
        [
            new BlueprintTextCommand("Section A\nA-501", bounds, 4, PrintColor.Black),
            new BlueprintTextCommand("Key\nNote", bounds, 4, PrintColor.Black, AllowMultipleLines: false)
        ]);

        var pdf = Encoding.Latin1.GetString(new BlueprintPdfWriter().Write(new BlueprintVectorDocument([page]), "T", "A"));

        // Each line of the first text becomes its own Tj operator, while the single-line text has
        // its line feed replaced by a space.
        Assert.Contains("(Section A) Tj", pdf);
        Assert.Contains("(A-501) Tj", pdf);
        Assert.Contains("(Key Note) Tj", pdf);
    }
}
