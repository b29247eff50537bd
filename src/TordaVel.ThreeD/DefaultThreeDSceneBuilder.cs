/*
 * Builds one mesh per included element: its plan footprint extruded between the bottom and top of
 * its 3D bounds, or the box of its bounds when its geometry has no footprint. Floors, roofs,
 * foundations and plumbing fixtures carry absolute elevations; walls, openings and cabinets run
 * from zero, so their level's elevation lifts them into place. Electrical devices stand at their
 * placement's mounting height above their level, the height every device rule keeps.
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
                ElectricalDevice => (options.IncludeElectrical, true, new RenderColor(45, 125, 225)),
                PlumbingFixture => (options.IncludePlumbing, false, new RenderColor(80, 195, 205)),
                CabinetElement => (options.IncludeCabinets, true, new RenderColor(214, 164, 98)),
                _ => (false, false, default(RenderColor)),
            };
            if (!included) continue;
            double elevation = levelRelative && element.LevelId is { } elementLevel
                ? elevations.GetValueOrDefault(elementLevel)
                : 0d;
            var bounds = element.Geometry.Bounds;
            (double bottom, double top) = element is ElectricalDevice device
                ? (elevation + device.Placement.MountingHeightMeters, elevation + device.Placement.MountingHeightMeters + device.Placement.HeightMeters)
                : (bounds.Minimum.Z + elevation, bounds.Maximum.Z + elevation);
            Polygon? footprint = element.Geometry switch
            {
                WallGeometry geometry => geometry.Footprint,
                WallOpeningGeometry geometry => geometry.Footprint,
                PlanarElementGeometry geometry => geometry.Footprint,
                ElectricalDeviceGeometry geometry => geometry.Footprint,
                PlumbingFixtureGeometry geometry => geometry.Footprint,
                CabinetGeometry geometry => geometry.Footprint,
                _ => null,
            };
            meshes.Add(footprint is null
                ? new RenderMesh(element.Id, Box(bounds, elevation), BoxTriangles, color)
                : Extrude(element.Id, footprint, bottom, top, color));
        }

        return new RenderScene(meshes);
    }

    /// <summary>
    /// Bottom and top faces are the footprint triangulated; each edge gets its own side quad, so
    /// faces do not share positions.
    /// </summary>
    private static RenderMesh Extrude(Guid id, Polygon footprint, double bottom, double top, RenderColor color)
    {
        var ring = footprint.IsCounterClockwise ? footprint.Vertices : footprint.Vertices.Reverse().ToArray();
        int count = ring.Count;
        var positions = ring.Select(point => new Point3D(point.X, point.Y, bottom))
            .Concat(ring.Select(point => new Point3D(point.X, point.Y, top)))
            .ToList();
        var triangles = new List<int>();
        var faces = Triangulate(ring);
        for (int i = 0; i < faces.Count; i += 3)
        {
            triangles.AddRange([faces[i], faces[i + 2], faces[i + 1]]);
            triangles.AddRange([count + faces[i], count + faces[i + 1], count + faces[i + 2]]);
        }

        for (int i = 0; i < count; i++)
        {
            Point2D start = ring[i], end = ring[(i + 1) % count];
            int first = positions.Count;
            positions.AddRange([new(start.X, start.Y, bottom), new(end.X, end.Y, bottom), new(end.X, end.Y, top), new(start.X, start.Y, top)]);
            triangles.AddRange([first, first + 1, first + 2, first, first + 2, first + 3]);
        }

        return new RenderMesh(id, positions, triangles, color);
    }

    /// <summary>
    /// Ear clipping over a counter-clockwise ring: each pass cuts off the first convex corner whose
    /// triangle holds no other corner, so a non-convex footprint such as an L keeps its shape.
    /// </summary>
    private static List<int> Triangulate(IReadOnlyList<Point2D> ring)
    {
        var triangles = new List<int>();
        var remaining = Enumerable.Range(0, ring.Count).ToList();
        while (remaining.Count >= 3)
        {
            int count = remaining.Count;
            int[] Corner(int i) => [remaining[(i + count - 1) % count], remaining[i], remaining[(i + 1) % count]];
            bool IsEar(int i)
            {
                int[] corner = Corner(i);
                Point2D a = ring[corner[0]], b = ring[corner[1]], c = ring[corner[2]];
                return Cross(a, b, c) > 0 && remaining.All(k => corner.Contains(k)
                    || Cross(a, b, ring[k]) < 0 || Cross(b, c, ring[k]) < 0 || Cross(c, a, ring[k]) < 0);
            }

            // A ring left with no ear (collinear corners) is closed with the first corner.
            int ear = Enumerable.Range(0, count).FirstOrDefault(IsEar, 0);
            triangles.AddRange(Corner(ear));
            remaining.RemoveAt(ear);
        }

        return triangles;
    }

    private static double Cross(Point2D a, Point2D b, Point2D c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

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
