/*
 * Holds immutable print settings: a colour triple, a line definition giving a width, pattern and
 * colour, and a named print style that maps every line role to one definition. Each constructor
 * checks its input and throws before any property is set, so any instance that exists has passed
 * these checks.
 */
using System.Collections.ObjectModel;

namespace TordaVel.Reporting.Blueprints;

public readonly record struct PrintColor(byte Red, byte Green, byte Blue)
{
    public static PrintColor Black => new(0, 0, 0);
}

public sealed record LineStyleDefinition
{
    public LineStyleDefinition(
        double widthMillimeters,
        BlueprintLinePattern pattern,
        PrintColor color)
    {
        // IsFinite rejects NaN and infinities, and the second test rejects zero and negatives, so
        // 0 or -0.5 throws while any positive width such as 0.01 is accepted.
        if (!double.IsFinite(widthMillimeters) || widthMillimeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(widthMillimeters));
        }

        WidthMillimeters = widthMillimeters;
        Pattern = pattern;
        Color = color;
    }

    public double WidthMillimeters { get; }
    public BlueprintLinePattern Pattern { get; }
    public PrintColor Color { get; }
}

public sealed record PrintStyle
{
    public PrintStyle(
        Guid id,
        string name,
        IReadOnlyDictionary<BlueprintLineRole, LineStyleDefinition> lines,
        PrintOutputMode outputMode = PrintOutputMode.Monochrome)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A print-style identifier is required.", nameof(id));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(lines);

        // Every defined BlueprintLineRole value must have an entry, and all missing roles are
        // reported in one message, so looking up Lines by any defined role will find a definition.
        BlueprintLineRole[] missing = Enum.GetValues<BlueprintLineRole>()
            .Where(role => !lines.ContainsKey(role))
            .ToArray();
        if (missing.Length > 0)
        {
            throw new ArgumentException(
                "Print style is missing line roles: " + string.Join(", ", missing) + ".",
                nameof(lines));
        }

        Id = id;
        Name = name.Trim();
        OutputMode = outputMode;
        // The caller's pairs are copied into a new dictionary and wrapped read-only, so later
        // changes to the passed dictionary do not reach this style.
        this.lines = new ReadOnlyDictionary<BlueprintLineRole, LineStyleDefinition>(
            lines.ToDictionary(pair => pair.Key, pair => pair.Value));
    }

    private readonly IReadOnlyDictionary<BlueprintLineRole, LineStyleDefinition> lines;

    public Guid Id { get; }
    public string Name { get; }
    public PrintOutputMode OutputMode { get; }
    public IReadOnlyDictionary<BlueprintLineRole, LineStyleDefinition> Lines => lines;
}
