namespace TordaVel.Geometry;

/// <summary>A point in the plan, in meters. The default value is the origin.</summary>
public readonly record struct Point2D(double X, double Y)
{
    public double DistanceTo(Point2D other) => (other - this).Length;

    /// <summary>Rotates the point about the origin, counter-clockwise for a positive angle.</summary>
    public Point2D Rotate(double radians)
    {
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        return new Point2D((X * cos) - (Y * sin), (X * sin) + (Y * cos));
    }

    public static Vector2D operator -(Point2D left, Point2D right) => new(left.X - right.X, left.Y - right.Y);

    public static Point2D operator +(Point2D point, Vector2D offset) => new(point.X + offset.X, point.Y + offset.Y);

    public static Point2D operator -(Point2D point, Vector2D offset) => new(point.X - offset.X, point.Y - offset.Y);
}
