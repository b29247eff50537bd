namespace TordaVel.Geometry;

public static class GeometryTolerance
{
    /// <summary>One micrometer: lengths closer than this are the same length.</summary>
    public const double DefaultLinearMeters = 1e-6;

    public static bool NearlyEqual(double left, double right, double tolerance = DefaultLinearMeters) =>
        Math.Abs(left - right) <= tolerance;
}
