/*
 * Immutable set of drafting sizes and a unit format, with all lengths in metres. The constructor
 * validates every size before storing anything. As a result, an instance never holds a non-finite
 * or negative size, and text height, arrow size and default offset are never zero. Because it is a
 * record and UnitFormat is a record too, two styles with the same values compare equal.
 */
namespace TordaVel.Drawing;

/// <summary>Controls drafting presentation while metric coordinates remain authoritative.</summary>
public sealed record DimensionStyle
{
    /// <summary>
    /// Shared preset whose sizes equal the constructor defaults, with a 1/16-inch architectural
    /// format. DimensionGenerator.CreateWall takes its 0.45 m offset when no offset is passed.
    /// </summary>
    public static DimensionStyle ArchitecturalDefault { get; } = new(
        "Architectural 1/16\"",
        new DimensionUnitFormat(DimensionUnitSystem.Architectural, 16),
        textHeightMeters: 0.1d,
        arrowSizeMeters: 0.075d,
        extensionGapMeters: 0.04d,
        extensionOvershootMeters: 0.06d,
        defaultOffsetMeters: 0.45d);

    public DimensionStyle(string name, DimensionUnitFormat unitFormat,
        double textHeightMeters = 0.1, double arrowSizeMeters = 0.075,
        double extensionGapMeters = 0.04, double extensionOvershootMeters = 0.06,
        double defaultOffsetMeters = 0.45)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (!double.IsFinite(textHeightMeters) || textHeightMeters <= 0)
            throw new ArgumentOutOfRangeException(nameof(textHeightMeters));
        if (!double.IsFinite(arrowSizeMeters) || arrowSizeMeters <= 0)
            throw new ArgumentOutOfRangeException(nameof(arrowSizeMeters));
        // Gap and overshoot may be zero, unlike the other sizes, which must be strictly positive.
        if (!double.IsFinite(extensionGapMeters) || extensionGapMeters < 0)
            throw new ArgumentOutOfRangeException(nameof(extensionGapMeters));
        if (!double.IsFinite(extensionOvershootMeters) || extensionOvershootMeters < 0)
            throw new ArgumentOutOfRangeException(nameof(extensionOvershootMeters));
        if (!double.IsFinite(defaultOffsetMeters) || defaultOffsetMeters <= 0)
            throw new ArgumentOutOfRangeException(nameof(defaultOffsetMeters));
        // Name is trimmed only after the null-or-whitespace check. unitFormat is checked for null
        // only after all the size checks, so a bad size is reported first.
        Name = name.Trim();
        UnitFormat = unitFormat ?? throw new ArgumentNullException(nameof(unitFormat));
        TextHeightMeters = textHeightMeters;
        ArrowSizeMeters = arrowSizeMeters;
        ExtensionGapMeters = extensionGapMeters;
        ExtensionOvershootMeters = extensionOvershootMeters;
        DefaultOffsetMeters = defaultOffsetMeters;
    }

    public string Name { get; }
    public DimensionUnitFormat UnitFormat { get; }
    public double TextHeightMeters { get; }
    public double ArrowSizeMeters { get; }
    public double ExtensionGapMeters { get; }
    public double ExtensionOvershootMeters { get; }
    public double DefaultOffsetMeters { get; }
}
