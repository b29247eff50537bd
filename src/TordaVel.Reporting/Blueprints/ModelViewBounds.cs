/*
 * Holds the axis-aligned extent of a model view in metres. Every value must be finite and each
 * maximum must be strictly larger than its minimum, so width and height are always positive.
 */
namespace TordaVel.Reporting.Blueprints;

public sealed record ModelViewBounds
{
    public ModelViewBounds(double minimumX, double minimumY, double maximumX, double maximumY)
    {
        if (!double.IsFinite(minimumX)) { throw new ArgumentOutOfRangeException(nameof(minimumX)); }
        if (!double.IsFinite(minimumY)) { throw new ArgumentOutOfRangeException(nameof(minimumY)); }
        if (!double.IsFinite(maximumX) || maximumX <= minimumX)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumX));
        }
        if (!double.IsFinite(maximumY) || maximumY <= minimumY)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumY));
        }

        MinimumX = minimumX;
        MinimumY = minimumY;
        MaximumX = maximumX;
        MaximumY = maximumY;
    }

    public double MinimumX { get; }
    public double MinimumY { get; }
    public double MaximumX { get; }
    public double MaximumY { get; }
    /// <summary>
    /// Extents are derived from the corners. For example, bounds from (2, 1) to (14, 9) give 12 m
    /// by 8 m, which is 240 mm by 160 mm at 1:50.
    /// </summary>
    public double WidthMeters => MaximumX - MinimumX;
    public double HeightMeters => MaximumY - MinimumY;
}
