/*
 * Describes paper sheets and the margins that shrink them to a printable area. SheetSize reorders
 * any width and height pair to match the requested orientation and trims the name. CreateStandard
 * supplies fixed millimetre dimensions for the listed ANSI, ARCH and ISO sizes. Custom has no
 * table entry and must go through the constructor. SheetMargins validates four non-negative
 * margins and subtracts them from a SheetSize to give the printable rectangle, placed at the left
 * and top margin offsets.
 */
namespace TordaVel.Reporting.Blueprints;

public sealed record SheetSize
{
    public SheetSize(
        SheetStandard standard,
        string name,
        double widthMillimeters,
        double heightMillimeters,
        SheetOrientation orientation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (!double.IsFinite(widthMillimeters) || widthMillimeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(widthMillimeters));
        }

        if (!double.IsFinite(heightMillimeters) || heightMillimeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(heightMillimeters));
        }

        Standard = standard;
        Name = name.Trim();
        Orientation = orientation;
        // Orientation decides the axes regardless of argument order: portrait puts the shorter
        // side in width and landscape puts the longer side there, so (297, 210) and (210, 297)
        // give the same sheet. For example, ISO A4 landscape becomes 297 wide by 210 high.
        WidthMillimeters = orientation == SheetOrientation.Portrait
            ? Math.Min(widthMillimeters, heightMillimeters)
            : Math.Max(widthMillimeters, heightMillimeters);
        HeightMillimeters = orientation == SheetOrientation.Portrait
            ? Math.Max(widthMillimeters, heightMillimeters)
            : Math.Min(widthMillimeters, heightMillimeters);
    }

    public SheetStandard Standard { get; }
    public string Name { get; }
    public double WidthMillimeters { get; }
    public double HeightMillimeters { get; }
    public SheetOrientation Orientation { get; }

    /// <summary>
    /// Landscape is the default, so callers who want portrait must pass it. The table lists each
    /// size short side first, and the constructor reorders it.
    /// </summary>
    public static SheetSize CreateStandard(SheetStandard standard, SheetOrientation orientation = SheetOrientation.Landscape)
    {
        var (name, width, height) = standard switch
        {
            SheetStandard.AnsiA => ("ANSI A", 215.9, 279.4),
            SheetStandard.AnsiB => ("ANSI B", 279.4, 431.8),
            SheetStandard.AnsiC => ("ANSI C", 431.8, 558.8),
            SheetStandard.AnsiD => ("ANSI D", 558.8, 863.6),
            SheetStandard.AnsiE => ("ANSI E", 863.6, 1117.6),
            SheetStandard.ArchA => ("ARCH A", 228.6, 304.8),
            SheetStandard.ArchB => ("ARCH B", 304.8, 457.2),
            SheetStandard.ArchC => ("ARCH C", 457.2, 609.6),
            SheetStandard.ArchD => ("ARCH D", 609.6, 914.4),
            SheetStandard.ArchE => ("ARCH E", 914.4, 1219.2),
            SheetStandard.IsoA4 => ("ISO A4", 210, 297),
            SheetStandard.IsoA3 => ("ISO A3", 297, 420),
            SheetStandard.IsoA2 => ("ISO A2", 420, 594),
            SheetStandard.IsoA1 => ("ISO A1", 594, 841),
            SheetStandard.IsoA0 => ("ISO A0", 841, 1189),
            SheetStandard.Custom => throw new ArgumentException("Custom sheets require explicit dimensions.", nameof(standard)),
            _ => throw new ArgumentOutOfRangeException(nameof(standard))
        };
        return new SheetSize(standard, name, width, height, orientation);
    }
}

public sealed record SheetMargins
{
    public SheetMargins(double leftMillimeters, double topMillimeters, double rightMillimeters, double bottomMillimeters)
    {
        LeftMillimeters = RequireNonNegative(leftMillimeters, nameof(leftMillimeters));
        TopMillimeters = RequireNonNegative(topMillimeters, nameof(topMillimeters));
        RightMillimeters = RequireNonNegative(rightMillimeters, nameof(rightMillimeters));
        BottomMillimeters = RequireNonNegative(bottomMillimeters, nameof(bottomMillimeters));
    }

    public double LeftMillimeters { get; }
    public double TopMillimeters { get; }
    public double RightMillimeters { get; }
    public double BottomMillimeters { get; }

    public SheetRectangle GetPrintableArea(SheetSize size)
    {
        ArgumentNullException.ThrowIfNull(size);
        // Margins are only checked one at a time, so their sum can still exceed the sheet, and
        // this subtraction is where that is caught. For example, ISO A3 landscape (420 × 297) with
        // 10 mm on every side gives a 400 × 277 rectangle at (10, 10).
        double printableWidth = size.WidthMillimeters - LeftMillimeters - RightMillimeters;
        double printableHeight = size.HeightMillimeters - TopMillimeters - BottomMillimeters;
        // A zero or negative result throws InvalidOperationException here rather than reaching
        // SheetRectangle, which would reject it with an argument error.
        if (printableWidth <= 0 || printableHeight <= 0)
        {
            throw new InvalidOperationException("Sheet margins consume the entire sheet.");
        }

        return new SheetRectangle(LeftMillimeters, TopMillimeters, printableWidth, printableHeight);
    }

    private static double RequireNonNegative(double value, string name)
    {
        if (!double.IsFinite(value) || value < 0)
        {
            throw new ArgumentOutOfRangeException(name);
        }
        return value;
    }
}
