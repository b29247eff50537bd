/*
 * Records a fire-resistance rating. The duration may be zero but not negative, the classification
 * is required and trimmed, and a blank standard is stored as null.
 */
namespace TordaVel.BuildingModel;

public sealed record FireRating
{
    public FireRating(TimeSpan duration, string classification, string? standard = null)
    {
        if (duration < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(duration));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(classification);

        Duration = duration;
        Classification = classification.Trim();
        Standard = string.IsNullOrWhiteSpace(standard) ? null : standard.Trim();
    }

    public TimeSpan Duration { get; }

    public string Classification { get; }

    public string? Standard { get; }
}
