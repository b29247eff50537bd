/*
 * Exercises the incremental drawing scene cache. A full Rebuild turns model elements into drawing
 * primitives, each tagged with its element id and the layer its provider chose. Later,
 * ApplyDirtyChanges redraws only what a DirtyObjectTracker recorded. The tests also cover optional
 * overlays (room labels, structural load paths), symbol placement transforms, refusal when a
 * required layer is missing, and path symbols made of several closed subpaths.
 */
using TordaVel.BuildingModel;
using TordaVel.Drawing;
using TordaVel.Geometry;

namespace TordaVel.Tests.Drawing;

public sealed class SceneCacheTests
{
    /// <summary>
    /// Gathers every primitive drawn for one element. Most assertions count or inspect these per
    /// element.
    /// </summary>
    private static IReadOnlyList<DrawingPrimitive> Of(DrawingScene scene, Guid elementId) =>
        scene.Primitives.Where(primitive => primitive.ElementId == elementId).ToArray();

    /// <summary>
    /// The room, door, floor and label all go through one Rebuild. Each element's primitive count
    /// and layer are then checked against the layer name its kind belongs on.
    /// </summary>
    [Fact]
    public void Each_element_kind_is_drawn_by_its_provider_on_its_layer()
    {
        var document = new BuildingModelDocument();
        Wall[] walls = DrawingTestModel.AddRoom(document);
        Door door = DrawingTestModel.AddDoor(document, walls[0], 2);
        FloorElement floor = DrawingTestModel.Floor(DrawingTestModel.Rectangle(6, 4));
        document.Add(floor);
        var label = new RoomLabelAnnotation(Guid.NewGuid(), Guid.NewGuid(), new Point2D(3, 2), "Kitchen");

        DrawingScene scene = new IncrementalDrawingSceneCache().Rebuild(document.Elements, DrawingTestModel.Layers, roomLabels: [label]);

        // The door splits its wall into two solid runs.
        Assert.Equal(2, Of(scene, walls[0].Id).Count);
        Assert.All(Of(scene, walls[0].Id), primitive => Assert.Equal(DrawingTestModel.Layer("Walls"), primitive.LayerId));
        Assert.Single(Of(scene, walls[1].Id));
        // Footprint, open leaf and a twelve-segment swing arc.
        Assert.Equal(14, Of(scene, door.Id).Count);
        Assert.All(Of(scene, door.Id), primitive => Assert.Equal(DrawingTestModel.Layer("Doors"), primitive.LayerId));
        // The floor gives two primitives and the room label gives exactly one text primitive. The
        // label's own id is what tags its text.
        Assert.Equal(2, Of(scene, floor.Id).Count);
        Assert.All(Of(scene, floor.Id), primitive => Assert.Equal(DrawingTestModel.Layer("Floors"), primitive.LayerId));
        var text = Assert.IsType<TextDrawingPrimitive>(Assert.Single(Of(scene, label.Id)));
        Assert.Equal("Kitchen", text.Text);
    }

    /// <summary>
    /// Apart from the roof's fill, outline and ridge, the roof and foundation also draw onto
    /// separate overlay layers, here rafters and pier locations. Counts are filtered by layer. The
    /// stair gives a single primitive on the connector layer.
    /// </summary>
    [Fact]
    public void Roofs_foundations_cabinets_and_connectors_are_drawn_with_their_overlays()
    {
        RoofElement roof = DrawingTestModel.Roof(DrawingTestModel.Rectangle(6, 4));
        FoundationElement foundation = DrawingTestModel.PierFoundation(DrawingTestModel.Rectangle(6, 4));
        CabinetElement cabinet = DrawingTestModel.Cabinet(new Point2D(1, 1));
        VerticalConnectorElement stair = DrawingTestModel.Stair(DrawingTestModel.Rectangle(1, 3), Guid.NewGuid(), Guid.NewGuid());

        DrawingScene scene = new IncrementalDrawingSceneCache().Rebuild([roof, foundation, cabinet, stair], DrawingTestModel.Layers);

        // Fill, outline and the gable ridge, plus rafters on their own layer.
        Assert.Equal(3, Of(scene, roof.Id).Count(primitive => primitive.LayerId == DrawingTestModel.Layer("Roofs")));
        Assert.Contains(Of(scene, roof.Id), primitive => primitive.LayerId == DrawingTestModel.Layer("Roof Rafters"));
        // Piers every 2 m over the 6 m by 4 m footprint: four columns of three.
        Assert.Equal(12, Of(scene, foundation.Id).Count(primitive => primitive.LayerId == DrawingTestModel.Layer("Pier Locations")));
        // Besides the piers, the foundation draws two primitives on the Foundations layer itself.
        Assert.Equal(2, Of(scene, foundation.Id).Count(primitive => primitive.LayerId == DrawingTestModel.Layer("Foundations")));
        Assert.NotEmpty(Of(scene, cabinet.Id));
        Assert.All(Of(scene, cabinet.Id), primitive => Assert.Equal(DrawingTestModel.Layer("Cabinets"), primitive.LayerId));
        Assert.Equal(DrawingTestModel.Layer("Vertical Connectors"), Assert.Single(Of(scene, stair.Id)).LayerId);
    }

    /// <summary>
    /// A toilet, a ceiling light and a three-point duct each land only on their discipline's layer.
    /// The duct is checked by primitive type: its three points give two line segments and three
    /// circles.
    /// </summary>
    [Fact]
    public void Plumbing_electrical_and_hvac_elements_are_drawn_on_their_layers()
    {
        PlumbingFixture toilet = DrawingTestModel.Toilet(new Point2D(1, 1));
        ElectricalDevice light = DrawingTestModel.CeilingLight(new Point2D(3, 2));
        DuctRun duct = DrawingTestModel.FreshAirDuct(new Point2D(0, 3), new Point2D(2, 3), new Point2D(2, 5));

        DrawingScene scene = new IncrementalDrawingSceneCache().Rebuild([toilet, light, duct], DrawingTestModel.Layers);

        // The outline and the water-closet mark.
        Assert.Equal(2, Of(scene, toilet.Id).Count);
        Assert.All(Of(scene, toilet.Id), primitive => Assert.Equal(DrawingTestModel.Layer("Plumbing Fixtures"), primitive.LayerId));
        Assert.NotEmpty(Of(scene, light.Id));
        Assert.All(Of(scene, light.Id), primitive => Assert.Equal(DrawingTestModel.Layer("Electrical"), primitive.LayerId));
        // Two duct segments and a dot at each of the flexible duct's three points.
        Assert.Equal(2, Of(scene, duct.Id).OfType<LineDrawingPrimitive>().Count());
        Assert.Equal(3, Of(scene, duct.Id).OfType<CircleDrawingPrimitive>().Count());
        Assert.All(Of(scene, duct.Id), primitive => Assert.Equal(DrawingTestModel.Layer("HVAC - Fresh Air Ducts"), primitive.LayerId));
    }

    [Fact]
    public void Symbols_are_drawn_scaled_mirrored_rotated_and_moved_to_their_placement()
    {
        // The placement puts the symbol's local origin at (10,0), turns it a quarter turn, scales
        // it by 2 on both axes and mirrors it in X.
        SymbolElement symbol = DrawingTestModel.LineSymbol(new SymbolPlacement(new Point2D(10, 0), Math.PI / 2, 2, 2, MirrorX: true, MirrorY: false));

        DrawingScene scene = new IncrementalDrawingSceneCache().Rebuild([symbol], DrawingTestModel.Layers);

        // (1,0) scales to (2,0), mirrors to (-2,0), turns a quarter to (0,-2) and moves to (10,-2).
        var line = Assert.IsType<LineDrawingPrimitive>(Assert.Single(Of(scene, symbol.Id)));
        Assert.Equal(DrawingTestModel.Layer("Symbols"), line.LayerId);
        Assert.Equal(10, line.Segment.End.X, 9);
        Assert.Equal(-2, line.Segment.End.Y, 9);
        // The start point stays exactly at the placement point, so the transform leaves the
        // symbol's origin where it is before moving it.
        Assert.Equal(new Point2D(10, 0), line.Segment.Start);
    }

    /// <summary>
    /// A roof is connected as SupportedBy a foundation, and the analysis result is passed to
    /// Rebuild. This makes the load-path overlay draw one circle per element plus a joining line.
    /// </summary>
    [Fact]
    public void The_load_path_overlay_joins_supported_elements_at_their_plan_centers()
    {
        var document = new BuildingModelDocument();
        FoundationElement foundation = DrawingTestModel.PierFoundation(DrawingTestModel.Rectangle(6, 4));
        RoofElement roof = DrawingTestModel.Roof(new Polygon([new Point2D(0, 6), new Point2D(6, 6), new Point2D(6, 10), new Point2D(0, 10)]));
        document.Add(foundation);
        document.Add(roof);
        document.Connect(roof.Id, "Support", foundation.Id, "Top", ConnectionKind.SupportedBy, "test");
        StructuralAnalysisResult analysis = new StructuralAnalysisService().Analyze(document);

        DrawingScene scene = new IncrementalDrawingSceneCache().Rebuild(document.Elements, DrawingTestModel.Layers, structuralAnalysisResult: analysis);

        var overlay = scene.Primitives.Where(primitive => primitive.LayerId == DrawingTestModel.Layer("Structural Load Paths")).ToArray();
        Assert.Equal(2, overlay.OfType<CircleDrawingPrimitive>().Count());
        // A roof bearing on a foundation is drawn in the bearing colour from the roof's center to the foundation's.
        var bearing = overlay.OfType<LineDrawingPrimitive>().Single(line => line.Segment.Start == new Point2D(3, 8));
        Assert.Equal(new Point2D(3, 2), bearing.Segment.End);
        Assert.Equal(new DrawingColor(105, 235, 190, 220), bearing.ColorOverride);
    }

    /// <summary>
    /// The tracker is created after the first Rebuild, so it sees only the later move and delete.
    /// ApplyDirtyChanges then drops the deleted door's primitives and redraws the moved wall.
    /// </summary>
    [Fact]
    public void Dirty_changes_redraw_moved_elements_and_drop_deleted_ones()
    {
        var document = new BuildingModelDocument();
        Wall[] walls = DrawingTestModel.AddRoom(document);
        Door door = DrawingTestModel.AddDoor(document, walls[0], 2);
        var cache = new IncrementalDrawingSceneCache();
        cache.Rebuild(document.Elements, DrawingTestModel.Layers);
        var tracker = new DirtyObjectTracker(document);

        walls[2].Move(new Vector2D(0, 1), "test");
        document.Delete(door.Id, "test");
        DrawingScene scene = cache.ApplyDirtyChanges(document, tracker.DirtyElements);

        Assert.Empty(Of(scene, door.Id));
        // Moving the wall up by 1 puts its single primitive's top edge at 5 plus half the wall
        // thickness. The returned scene is the same object the cache exposes as Scene.
        Assert.Equal(5 + walls[2].Thickness / 2, Of(scene, walls[2].Id).Single().Bounds.Maximum.Y, 9);
        Assert.Same(scene, cache.Scene);
    }

    /// <summary>
    /// The room's walls need the Walls layer. Rebuilding with that layer removed throws
    /// InvalidOperationException instead of drawing them elsewhere.
    /// </summary>
    [Fact]
    public void A_missing_required_layer_stops_the_rebuild()
    {
        var document = new BuildingModelDocument();
        DrawingTestModel.AddRoom(document);

        Assert.Throws<InvalidOperationException>(() => new IncrementalDrawingSceneCache().Rebuild(
            document.Elements, DrawingTestModel.Layers.Where(layer => layer.Name != "Walls").ToArray()));
    }

    /// <summary>
    /// The delete and both moves come before a new level is added. The deleted door must still
    /// disappear from the redrawn scene.
    /// </summary>
    [Fact]
    public void Dirty_changes_still_drop_a_deleted_element_after_a_level_is_added()
    {
        var document = new BuildingModelDocument();
        Wall[] walls = DrawingTestModel.AddRoom(document);
        Door door = DrawingTestModel.AddDoor(document, walls[0], 2);
        var cache = new IncrementalDrawingSceneCache();
        cache.Rebuild(document.Elements, DrawingTestModel.Layers);
        var tracker = new DirtyObjectTracker(document);
        BoundingBox before = ElementBounds.PlanBounds(walls[2]);

        document.Delete(door.Id, "test");
        walls[2].Move(new Vector2D(0, 1), "test");
        walls[2].Move(new Vector2D(0, 1), "test");
        document.AddLevel(new BuildingLevel(Guid.NewGuid(), "Level 2", "L2", 2, 3, 3, 2.7, 2.4, 1, BuildingLevelType.Standard));
        DrawingScene scene = cache.ApplyDirtyChanges(document, tracker.DirtyElements);

        Assert.Empty(Of(scene, door.Id));
        // The wall's plan bounds from before either move are still among the dirty bounds, so the
        // old area gets repainted too.
        Assert.Contains(before, tracker.DirtyBounds);
    }

    /// <summary>
    /// The path string holds two triangles, each closed with Z. The provider is called directly,
    /// without the cache.
    /// </summary>
    [Fact]
    public void A_path_with_two_closed_subpaths_draws_two_separate_outlines()
    {
        SymbolElement symbol = DrawingTestModel.PathSymbol("M 0 0 L 1 0 L 1 1 Z M 3 0 L 4 0 L 4 1 Z");

        var lines = new SymbolDrawingProvider().Create(symbol, DrawingTestModel.Layer("Symbols")).Cast<LineDrawingPrimitive>().ToArray();

        // Three sides per triangle; the second one closes back to (3,0), and nothing joins the two.
        Assert.Equal(6, lines.Length);
        Assert.Contains(lines, line => line.Segment.Start == new Point2D(4, 1) && line.Segment.End == new Point2D(3, 0));
        // Every segment stays on one side of x = 2, so no line bridges from the first triangle to
        // the second.
        Assert.DoesNotContain(lines, line => line.Segment.Start.X < 2 != line.Segment.End.X < 2);
    }
}
