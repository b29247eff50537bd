/*
 * Exercises symbol import from SVG and DXF into SymbolDefinitions sized in metres, plus the JSON
 * symbol library and the single-symbol package file. Import checks cover unit scaling, insertion
 * anchors, and layers taken from SVG group ids or DXF layer codes. They also cover the flip from
 * DXF's Y-up axis to the symbol's Y-down axis, rotated block inserts, SVG transforms and
 * flattening of path curves. Library tests open new repository instances on the same folder to
 * show that changes reach disk.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using TordaVel.Persistence.Symbols;

namespace TordaVel.Tests.Persistence;

public sealed class SymbolTests
{
    /// <summary>
    /// 800 mm across a viewBox 200 units wide is 4 mm per unit, so the 200 × 100 rectangle becomes
    /// 0.8 × 0.4 m; the rectangle sits in group "Casework", the circle outside any group.
    /// </summary>
    private const string Svg =
        "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"800mm\" height=\"400mm\" viewBox=\"0 0 200 100\">" +
        "<g id=\"Casework\"><rect x=\"0\" y=\"0\" width=\"200\" height=\"100\"/></g>" +
        "<circle cx=\"100\" cy=\"50\" r=\"20\"/></svg>";

    // A 1000 x 500 mm box of lines and a circle of radius 100 mm on layer "Fixtures".
    private const string Dxf =
        "0\nSECTION\n2\nHEADER\n9\n$INSUNITS\n70\n4\n0\nENDSEC\n" +
        "0\nSECTION\n2\nENTITIES\n" +
        "0\nLINE\n8\nOutline\n10\n0\n20\n0\n11\n1000\n21\n0\n" +
        "0\nLINE\n8\nOutline\n10\n1000\n20\n0\n11\n1000\n21\n500\n" +
        "0\nCIRCLE\n8\nFixtures\n10\n500\n20\n250\n40\n100\n" +
        "0\nENDSEC\n0\nEOF\n";

    [Fact]
    public async Task SvgFileIsImportedInMeters()
    {
        using var host = new PersistenceTestHost();
        var path = Path.Combine(host.Paths.RootDirectory, "sink.svg");
        await File.WriteAllTextAsync(path, Svg);

        var symbol = await new SvgSymbolImportService().ImportAsync(path, new SvgSymbolImportOptions
        {
            Name = "Sink", Category = "Plumbing", InsertionAnchor = PointAnchor.BottomCenter
        });

        Assert.Equal((0.8, 0.4), (symbol.Dimensions.WidthMeters, symbol.Dimensions.DepthMeters));
        // BottomCenter puts the anchor at half the width (0.4) and at the full depth (0.4), since
        // symbol Y grows downward.
        Assert.Equal(new Point2D(0.4, 0.4), symbol.InsertionPoint);
        // The rectangle comes through as a polygon, and primitives keep the order they have in the
        // file.
        Assert.Equal([SymbolPrimitiveKind.Polygon, SymbolPrimitiveKind.Circle], symbol.Primitives.Select(primitive => primitive.Kind));
        Assert.Equal("Casework", symbol.Primitives[0].Layer);
        Assert.Equal(("SVG", path), (symbol.Properties["SourceFormat"], symbol.Properties["SourcePath"]));
    }

    [Fact]
    public async Task DxfFileIsImportedInMeters()
    {
        using var host = new PersistenceTestHost();
        var path = Path.Combine(host.Paths.RootDirectory, "vanity.dxf");
        await File.WriteAllTextAsync(path, Dxf);

        // No anchor is given, so the checks below cover only size, layers and the Y flip.
        var symbol = await new DxfSymbolImportService().ImportAsync(path, new DxfSymbolImportOptions { Name = "Vanity", Category = "Cabinets" });

        // The lines span 0–1000 by 0–500 mm and the circle (400–600, 150–350) lies inside, so the
        // extents are 1.0 × 0.5 m.
        Assert.Equal(1.0, symbol.Dimensions.WidthMeters, 9);
        Assert.Equal(0.5, symbol.Dimensions.DepthMeters, 9);
        var circle = Assert.Single(symbol.Primitives, primitive => primitive.Kind == SymbolPrimitiveKind.Circle);
        // A radius of 100 mm becomes 0.1 m; the circle keeps the layer code "Fixtures".
        Assert.Equal(("Fixtures", 0.1), (circle.Layer, Math.Round(circle.RadiusMeters, 9)));
        // The DXF's bottom edge (y = 0, Y up) lands on the symbol's bottom edge (y = depth, Y down).
        Assert.Equal([0.5, 0.5], symbol.Primitives[0].Points.Select(point => Math.Round(point.Y, 9)));
        Assert.Equal("DXF", symbol.Source.SourceFormat);
    }

    [Fact]
    public void DxfWithoutDrawableEntitiesIsRejected()
    {
        // An ENTITIES section with nothing in it must throw InvalidDataException rather than yield
        // an empty symbol.
        Assert.Throws<InvalidDataException>(() => new DxfSymbolImportService().ImportString(
            "0\nSECTION\n2\nENTITIES\n0\nENDSEC\n0\nEOF\n", new DxfSymbolImportOptions { Name = "Empty", Category = "None" }));
    }

    [Fact]
    public async Task SymbolLibraryListsSearchesUpsertsAndDeletes()
    {
        using var host = new PersistenceTestHost();
        var library = new JsonSymbolLibraryRepository(host.Paths);
        var importer = new SvgSymbolImportService();
        // ImportString parses the markup directly, with no file on disk.
        var sink = importer.ImportString(Svg, new SvgSymbolImportOptions { Name = "Sink", Category = "Plumbing" });
        var desk = importer.ImportString(Svg, new SvgSymbolImportOptions { Name = "Desk", Category = "Furniture" });
        await library.UpsertAsync(sink);
        await library.UpsertAsync(desk);
        // Same id under a new name, so the upsert replaces the sink instead of adding a third
        // symbol.
        await library.UpsertAsync(new SymbolDefinition(
            sink.Id, "Kitchen sink", sink.Category, sink.Dimensions, sink.InsertionPoint, sink.Primitives, sink.Source, sink.Properties));

        // A new instance has to read what the first one saved, so the checks below show the
        // library is on disk.
        var reopened = new JsonSymbolLibraryRepository(host.Paths);
        Assert.Equal(2, (await reopened.ListAsync()).Count);
        // "plumbing" finds the "Plumbing" symbol, so the category filter ignores case.
        Assert.Equal("Kitchen sink", Assert.Single(await reopened.SearchAsync(new SymbolSearchCriteria { Category = "plumbing" })).Name);
        Assert.Equal(sink.Primitives.Count, (await reopened.FindAsync(sink.Id))!.Primitives.Count);

        Assert.True(await reopened.DeleteAsync(desk.Id));
        // A second delete of the same id reports false instead of throwing.
        Assert.False(await reopened.DeleteAsync(desk.Id));
        // A third instance confirms the delete was saved.
        Assert.Single(await new JsonSymbolLibraryRepository(host.Paths).ListAsync());
    }

    [Fact]
    public async Task SymbolPackageIsExportedAndImported()
    {
        using var host = new PersistenceTestHost();
        var symbol = new SvgSymbolImportService().ImportString(Svg, new SvgSymbolImportOptions { Name = "Sink", Category = "Plumbing" });
        var path = Path.Combine(host.Paths.RootDirectory, "Sink.ffsymbol");
        var packages = new JsonSymbolPackageService();

        await packages.ExportAsync(symbol, path);
        var imported = await packages.ImportAsync(path);

        Assert.Equal((symbol.Name, symbol.Category, symbol.Dimensions), (imported.Name, imported.Category, imported.Dimensions));
        // Primitives are compared by kind and point count, in order.
        Assert.Equal(symbol.Primitives.Select(primitive => (primitive.Kind, primitive.Points.Count)), imported.Primitives.Select(primitive => (primitive.Kind, primitive.Points.Count)));
    }

    [Fact]
    public void DxfRotatedInsertTurnsBlockAboutItsBasePointAndOpenPolylineNeedsNoFlag()
    {
        // Block "B" (base point 1,0) holds an LWPOLYLINE from (1,0) to (2,0) with no group 70; it is
        // inserted at the origin turned 90 degrees, next to a line from (0,0) to (1,0).
        const string dxf =
            "0\nSECTION\n2\nBLOCKS\n0\nBLOCK\n2\nB\n10\n1\n20\n0\n" +
            "0\nLWPOLYLINE\n8\nBlock\n90\n2\n10\n1\n20\n0\n10\n2\n20\n0\n0\nENDBLK\n0\nENDSEC\n" +
            "0\nSECTION\n2\nENTITIES\n0\nLINE\n10\n0\n20\n0\n11\n1\n21\n0\n" +
            "0\nINSERT\n2\nB\n10\n0\n20\n0\n50\n90\n0\nENDSEC\n0\nEOF\n";

        // Relative to the base point (1,0), the block's polyline runs (0,0)–(1,0); turned 90°
        // about the insert point it becomes a 1 m vertical segment, which with the 1 m line gives
        // a 1 × 1 m extent.
        var symbol = new DxfSymbolImportService().ImportString(dxf, new DxfSymbolImportOptions { Name = "Corner", Category = "Test" });

        Assert.Equal(1.0, symbol.Dimensions.WidthMeters, 9);
        Assert.Equal(1.0, symbol.Dimensions.DepthMeters, 9);
        // With no group 70 closed flag, the block's polyline stays an open polyline, not a
        // polygon.
        Assert.Equal(SymbolPrimitiveKind.Polyline, Assert.Single(symbol.Primitives, primitive => primitive.Layer == "Block").Kind);
    }

    [Fact]
    public void SvgShapeTransformRotateCurvesAndSubpathsAreApplied()
    {
        const string svg =
            "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 100 100\">" +
            "<g transform=\"translate(10,0)\"><line x1=\"0\" y1=\"0\" x2=\"10\" y2=\"0\" transform=\"rotate(90 5 0)\"/></g>" +
            "<path d=\"M 0 0 C 1 1 2 2 30 40 Q 5 5 50 60 M 70 0 L 80 0\"/></svg>";

        // Traced: rotate(90 5 0) turns (0,0)–(10,0) into (5,-5)–(5,5), then the group's
        // translate(10,0) shifts it to (15,-5)–(15,5).
        var symbol = new SvgSymbolImportService().ImportString(svg, new SvgSymbolImportOptions { Name = "Shapes", Category = "Test" });

        var line = Assert.Single(symbol.Primitives, primitive => primitive.Kind == SymbolPrimitiveKind.Line);
        Assert.Equal([(15d, -5d), (15d, 5d)], line.Points.Select(point => (Math.Round(point.X, 9), Math.Round(point.Y, 9))));
        // The cubic and quadratic curves reduce to straight segments to their end points, and the
        // second "M" starts a new subpath in the same path primitive.
        Assert.Equal("M 0 0 L 30 40 L 50 60 M 70 0 L 80 0", Assert.Single(symbol.Primitives, primitive => primitive.Kind == SymbolPrimitiveKind.Path).PathData);
    }
}
