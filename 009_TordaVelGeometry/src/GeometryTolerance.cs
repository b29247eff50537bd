namespace TordaVel.Geometry;

public static class GeometryTolerance
{
    public static bool NearlyEqual(double left, double right, double tolerance = GeometryTolerances.DefaultLinearMeters) =>
        Math.Abs(left - right) <= tolerance;
}

public static class GeometryTolerances
{
    /// <summary>One micrometer: lengths closer than this are the same length.</summary>
    public const double DefaultLinearMeters = 1e-6;
}
