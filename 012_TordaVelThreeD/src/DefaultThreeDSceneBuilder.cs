/*
 * Builds one box mesh per included element from its 3D bounds. Floors, roofs, foundations and
 * electrical and plumbing devices carry absolute elevations; walls, openings and cabinets run from
 * zero, so their level's elevation lifts them into place.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.ThreeD;

public sealed class DefaultThreeDSceneBuilder : IThreeDSceneBuilder
{
    /// <summary>Twelve outward-facing triangles over the corners laid out by Box.</summary>
    private static readonly int[] BoxTriangles =
    [
        0, 2, 1, 0, 3, 2, // bottom
        4, 5, 6, 4, 6, 7, // top
        0, 1, 5, 0, 5, 4, // front (minimum Y)
        1, 2, 6, 1, 6, 5, // right (maximum X)
        2, 3, 7, 2, 7, 6, // back (maximum Y)
        3, 0, 4, 3, 4, 7, // left (minimum X)
    ];

    public RenderScene Build(BuildingModelDocument document, ThreeDSceneBuildOptions options)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(options);
        var elevations = document.Levels.ToDictionary(level => level.Id, level => level.ElevationMeters);
        var meshes = new List<RenderMesh>();
        foreach (var element in document.Elements)
        {
            if (options.LevelId is { } levelId && element.LevelId != levelId) continue;
            (bool included, bool levelRelative, RenderColor color) = element switch
            {
                Wall => (options.IncludeWalls, true, new RenderColor(220, 220, 220)),
                WallOpening => (options.IncludeOpenings, true, new RenderColor(90, 160, 220)),
                FloorElement => (options.IncludeFloors, false, new RenderColor(118, 145, 105)),
                RoofElement => (options.IncludeRoofs, false, new RenderColor(165, 105, 95)),
                FoundationElement => (options.IncludeFoundations, false, new RenderColor(125, 112, 98)),
                ElectricalDevice => (options.IncludeElectrical, false, new RenderColor(45, 125, 225)),
                PlumbingFixture => (options.IncludePlumbing, false, new RenderColor(80, 195, 205)),
                CabinetElement => (options.IncludeCabinets, true, new RenderColor(214, 164, 98)),
                _ => (false, false, default(RenderColor)),
            };
            if (!included) continue;
            double elevation = levelRelative && element.LevelId is { } elementLevel
                ? elevations.GetValueOrDefault(elementLevel)
                : 0d;
            meshes.Add(new RenderMesh(element.Id, Box(element.Geometry.Bounds, elevation), BoxTriangles, color));
        }

        return new RenderScene(meshes);
    }

    private static Point3D[] Box(Bounds3D bounds, double elevation)
    {
        double bottom = bounds.Minimum.Z + elevation;
        double top = bounds.Maximum.Z + elevation;
        return
        [
            new(bounds.Minimum.X, bounds.Minimum.Y, bottom),
            new(bounds.Maximum.X, bounds.Minimum.Y, bottom),
            new(bounds.Maximum.X, bounds.Maximum.Y, bottom),
            new(bounds.Minimum.X, bounds.Maximum.Y, bottom),
            new(bounds.Minimum.X, bounds.Minimum.Y, top),
            new(bounds.Maximum.X, bounds.Minimum.Y, top),
            new(bounds.Maximum.X, bounds.Maximum.Y, top),
            new(bounds.Minimum.X, bounds.Maximum.Y, top),
        ];
    }
}
