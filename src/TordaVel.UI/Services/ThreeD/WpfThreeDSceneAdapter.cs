using System.Windows.Media;
using System.Windows.Media.Media3D;
using TordaVel.ThreeD;

namespace TordaVel.UI.Services.ThreeD;

/// <summary>
/// A converted scene: one frozen model group plus the counts and bounds the viewer shows and
/// frames.
/// </summary>
public sealed record WpfThreeDScene(Model3DGroup Model, int MeshCount, int TriangleCount, Rect3D Bounds);

/// <summary>
/// Turns the toolkit-neutral scene into WPF geometry. Model metres map one to one onto WPF units,
/// Z up, and each mesh gets a diffuse material in its own colour.
/// </summary>
public sealed class WpfThreeDSceneAdapter : IWpfThreeDSceneAdapter
{
    public WpfThreeDScene Convert(RenderScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        var group = new Model3DGroup();
        var triangles = 0;
        foreach (var mesh in scene.Meshes)
        {
            var geometry = new MeshGeometry3D
            {
                Positions = new Point3DCollection(mesh.Positions.Select(point => new Point3D(point.X, point.Y, point.Z))),
                TriangleIndices = new Int32Collection(mesh.TriangleIndices),
            };
            var brush = new SolidColorBrush(Color.FromArgb(mesh.Color.Alpha, mesh.Color.Red, mesh.Color.Green, mesh.Color.Blue));
            var material = new DiffuseMaterial(brush);
            // Both faces are painted, so an open or inward-facing mesh still shows from inside.
            group.Children.Add(new GeometryModel3D(geometry, material) { BackMaterial = material });
            triangles += mesh.TriangleCount;
        }

        // Bounds are read before freezing; an empty group gives Rect3D.Empty.
        var bounds = group.Bounds;
        group.Freeze();
        return new WpfThreeDScene(group, scene.Meshes.Count, triangles, bounds);
    }
}
