/*
 * Stores a stud cross-section in meters. The constructor rejects a zero, negative, NaN or infinite
 * width or depth with ArgumentOutOfRangeException naming that parameter, so stored dimensions are
 * always positive and finite.
 */
namespace TordaVel.Materials;

public sealed record StudSize
{
    public StudSize(double widthMeters, double depthMeters)
    {
        Validate(widthMeters, nameof(widthMeters));
        Validate(depthMeters, nameof(depthMeters));
        WidthMeters = widthMeters;
        DepthMeters = depthMeters;
    }

    public double WidthMeters { get; }
    public double DepthMeters { get; }

    private static void Validate(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
