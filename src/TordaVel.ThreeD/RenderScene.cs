/*
 * Toolkit-neutral 3D scene: one triangle mesh per element, in model metres with Z up. Positions
 * are shared by index, and every three indices form one triangle.
 */
using TordaVel.Geometry;

namespace TordaVel.ThreeD;

public readonly record struct RenderColor(byte Red, byte Green, byte Blue, byte Alpha = 255);

public sealed record RenderMesh(Guid ElementId, IReadOnlyList<Point3D> Positions,
    IReadOnlyList<int> TriangleIndices, RenderColor Color)
{
    public int TriangleCount => TriangleIndices.Count / 3;
}

public sealed record RenderScene(IReadOnlyList<RenderMesh> Meshes)
{
    public bool IsEmpty => Meshes.Count == 0;
}
