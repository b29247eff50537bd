/*
 * Checks that DefaultThreeDSceneBuilder turns a two-level document into one render mesh per
 * included element, placed at the right heights, and that its wall, floor and level options leave
 * out what they exclude. Model builds a fresh document for each test from the two shared level
 * ids. The Mesh and PlanArea helpers pick out one element's mesh and measure its upward-facing
 * plan area, so tests can compare it with the element's footprint.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using TordaVel.Tests.Drawing;
using TordaVel.Tests.Estimating;
using TordaVel.ThreeD;

namespace TordaVel.Tests.ThreeD;

public sealed class ThreeDSceneBuilderTests
{
    /// <summary>
    /// Generated once per test run and shared by Model, which creates the levels with them, and by
    /// the test that passes Upper as the level filter.
    /// </summary>
    private static readonly Guid Ground = Guid.NewGuid();
    private static readonly Guid Upper = Guid.NewGuid();

    /// <summary>Four walls and a floor on the ground level (0 m), four walls on the upper level (3 m).</summary>
    private static (BuildingModelDocument Document, Wall[] GroundWalls, Wall[] UpperWalls, FloorElement Floor) Model()
    {
        var document = new BuildingModelDocument();
        document.AddLevel(new BuildingLevel(Ground, "Ground", "G", 1, 0, 3, 2.7, 2.4, 0, BuildingLevelType.Standard));
        document.AddLevel(new BuildingLevel(Upper, "Upper", "U", 2, 3, 3, 2.7, 2.4, 1, BuildingLevelType.Standard));
        Wall[] groundWalls = DrawingTestModel.AddRoom(document, Ground);
        Wall[] upperWalls = DrawingTestModel.AddRoom(document, Upper);
        // The -0.3 base sits below the ground level's 0 m, so the first test can tell a floor
        // placed at its own elevation from one placed at its level's.
        FloorElement floor = DrawingTestModel.Floor(DrawingTestModel.Rectangle(6, 4), baseElevationMeters: -0.3);
        document.Add(floor);
        document.AssignElementToLevel(floor.Id, Ground, "test");
        return (document, groundWalls, upperWalls, floor);
    }

    /// <summary>
    /// Assert.Single fails unless exactly one mesh carries the element's id, so each lookup also
    /// checks that the element is neither missing nor split over several meshes.
    /// </summary>
    private static RenderMesh Mesh(RenderScene scene, Guid elementId) => Assert.Single(scene.Meshes, mesh => mesh.ElementId == elementId);

    /// <summary>The plan area under the mesh's upward-facing triangles.</summary>
    private static double PlanArea(RenderMesh mesh) => Enumerable.Range(0, mesh.TriangleCount).Sum(triangle =>
    {
        Point3D a = mesh.Positions[mesh.TriangleIndices[3 * triangle]];
        Point3D b = mesh.Positions[mesh.TriangleIndices[3 * triangle + 1]];
        Point3D c = mesh.Positions[mesh.TriangleIndices[3 * triangle + 2]];
        // Half the plan cross product is the signed area. A counterclockwise triangle such as
        // (0,0),(1,0),(0,1) gives 1/2 and counts. Vertical side faces give 0, and clockwise bottom
        // faces go negative and are clamped, so a closed prism counts only its top face.
        return Math.Max(0, ((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X)) / 2);
    });

    [Fact]
    public void Each_included_element_is_its_footprint_extruded_at_its_level_elevation()
    {
        var (document, groundWalls, upperWalls, floor) = Model();
        FloorElement lShaped = DrawingTestModel.Floor(
            new Polygon([new(0, 0), new(6, 0), new(6, 2), new(2, 2), new(2, 6), new(0, 6)]), baseElevationMeters: 3);
        Wall diagonal = TestModel.CreateWall(new Point2D(0, 0), new Point2D(4, 4));
        document.Add(lShaped);
        document.AssignElementToLevel(lShaped.Id, Upper, "test");
        document.Add(diagonal);
        document.AssignElementToLevel(diagonal.Id, Ground, "test");
        ElectricalDevice light = DrawingTestModel.CeilingLight(new Point2D(3, 2));
        document.Add(light);
        document.AssignElementToLevel(light.Id, Upper, "test");

        RenderScene scene = new DefaultThreeDSceneBuilder().Build(document, new ThreeDSceneBuildOptions());

        // Eight room walls plus the floor, the L-shaped floor, the diagonal wall and the light
        // give 12.
        Assert.Equal(12, scene.Meshes.Count);
        RenderMesh upperWall = Mesh(scene, upperWalls[0].Id);
        Assert.Equal(3, upperWall.Positions.Min(point => point.Z), 9);
        Assert.Equal(3 + upperWalls[0].Height, upperWall.Positions.Max(point => point.Z), 9);
        Assert.Equal(0, Mesh(scene, groundWalls[0].Id).Positions.Min(point => point.Z), 9);
        // Floors carry their own elevation.
        Assert.Equal(-0.3, Mesh(scene, floor.Id).Positions.Min(point => point.Z), 9);
        RenderMesh lShapedMesh = Mesh(scene, lShaped.Id);
        // The L is a 6 by 2 strip plus a 2 by 4 leg: 12 + 8 = 20 square metres.
        Assert.Equal(20, PlanArea(lShapedMesh), 6);
        Assert.Equal(3, lShapedMesh.Positions.Min(point => point.Z), 9);
        // Electrical devices stand at their mounting height above their level.
        Assert.Equal(3 + 2.4, Mesh(scene, light.Id).Positions.Min(point => point.Z), 9);
        RenderMesh diagonalMesh = Mesh(scene, diagonal.Id);
        Assert.Equal(diagonal.Geometry.Footprint.Area, PlanArea(diagonalMesh), 6);
        // A mesh built from the diagonal footprint's axis-aligned bounds would have corners
        // outside the footprint, so this checks that the rotated outline is kept.
        Assert.All(diagonalMesh.Positions, point => Assert.True(diagonal.Geometry.Footprint.Contains(new Point2D(point.X, point.Y))));
    }

    [Fact]
    public void Layer_and_level_filters_leave_out_what_they_exclude()
    {
        var (document, _, upperWalls, floor) = Model();
        var builder = new DefaultThreeDSceneBuilder();

        RenderScene withoutWalls = builder.Build(document, new ThreeDSceneBuildOptions { IncludeWalls = false });
        RenderScene withoutFloors = builder.Build(document, new ThreeDSceneBuildOptions { IncludeFloors = false });
        RenderScene upperOnly = builder.Build(document, new ThreeDSceneBuildOptions { LevelId = Upper });

        Assert.Equal(floor.Id, Assert.Single(withoutWalls.Meshes).ElementId);
        Assert.Equal(8, withoutFloors.Meshes.Count);
        Assert.DoesNotContain(withoutFloors.Meshes, mesh => mesh.ElementId == floor.Id);
        // Upper has walls but no floor, so the level filter should yield exactly its four walls
        // and nothing from Ground.
        Assert.True(upperOnly.Meshes.Select(mesh => mesh.ElementId).ToHashSet().SetEquals(upperWalls.Select(wall => wall.Id)));
    }

    [Fact]
    public void An_empty_model_or_an_excluding_filter_gives_an_empty_scene()
    {
        var builder = new DefaultThreeDSceneBuilder();

        Assert.True(builder.Build(new BuildingModelDocument(), new ThreeDSceneBuildOptions()).IsEmpty);
        // Switching off both element kinds leaves nothing even though the model has content, the
        // same result as an empty document.
        Assert.True(builder.Build(Model().Document, new ThreeDSceneBuildOptions { IncludeWalls = false, IncludeFloors = false }).IsEmpty);
    }
}
