/*
 * An immutable plan vector with the arithmetic that points and segments use: length, dot and cross
 * products, normalization, rotation and scaling operators.
 */
namespace TordaVel.Geometry;

public readonly record struct Vector2D(double X, double Y)
{
    public double Length => Math.Sqrt(LengthSquared);

    public double LengthSquared => (X * X) + (Y * Y);

    public double Dot(Vector2D other) => (X * other.X) + (Y * other.Y);

    /// <summary>The z component of the 3D cross product; positive when other lies counter-clockwise.</summary>
    public double Cross(Vector2D other) => (X * other.Y) - (Y * other.X);

    /// <summary>The unit vector in the same direction; a zero vector stays zero.</summary>
    public Vector2D Normalize()
    {
        double length = Length;
        // Dividing by a length under one micrometer would blow up the components, so such vectors
        // give the zero vector instead. Example: (3,4) becomes (0.6,0.8).
        return length <= GeometryTolerance.DefaultLinearMeters ? default : this / length;
    }

    /// <summary>
    /// A quarter turn counter-clockwise, so (1,0) becomes (0,1).
    /// </summary>
    public Vector2D PerpendicularCounterClockwise() => new(-Y, X);

    public Vector2D Rotate(double radians)
    {
        // The rotation is Point2D's rotation about the origin, applied to the components.
        Point2D rotated = new Point2D(X, Y).Rotate(radians);
        return new Vector2D(rotated.X, rotated.Y);
    }

    public static Vector2D operator *(Vector2D vector, double scale) => new(vector.X * scale, vector.Y * scale);

    public static Vector2D operator *(double scale, Vector2D vector) => vector * scale;

    public static Vector2D operator /(Vector2D vector, double divisor) => new(vector.X / divisor, vector.Y / divisor);

    public static Vector2D operator +(Vector2D left, Vector2D right) => new(left.X + right.X, left.Y + right.Y);

    public static Vector2D operator -(Vector2D left, Vector2D right) => new(left.X - right.X, left.Y - right.Y);

    public static Vector2D operator -(Vector2D vector) => new(-vector.X, -vector.Y);
}
