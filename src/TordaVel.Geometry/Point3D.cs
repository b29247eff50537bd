/*
 * Model-space points and axis-aligned boxes with Z up, with center, extents and volume; IGeometry
 * exposes such a box for any shape that has one.
 */
namespace TordaVel.Geometry;

public readonly record struct Point3D(double X, double Y, double Z);

/// <summary>An axis-aligned box in model space; Z is up.</summary>
public sealed record Bounds3D(Point3D Minimum, Point3D Maximum)
{
    public Point3D Center => new(
        (Minimum.X + Maximum.X) / 2,
        (Minimum.Y + Maximum.Y) / 2,
        (Minimum.Z + Maximum.Z) / 2);

    public double Width => Maximum.X - Minimum.X;

    public double Depth => Maximum.Y - Minimum.Y;

    public double Height => Maximum.Z - Minimum.Z;

    /// <summary>
    /// The volume of the box itself, from its X, Y and Z extents.
    /// </summary>
    public double Volume => Width * Depth * Height;
}

public interface IGeometry
{
    Bounds3D Bounds { get; }
}
