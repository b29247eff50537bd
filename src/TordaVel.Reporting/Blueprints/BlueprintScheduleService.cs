/*
 * Turns building model data into fixed-size text tables for a drawing sheet. Create picks the
 * schedule kind and pulls rooms or elements. It sorts them, formats each value as text, and passes
 * headings and rows to PlacedBlueprintSchedule. That constructor checks the table's shape and
 * keeps its own copies. Each call yields a new schedule with a fresh identifier.
 */
using TordaVel.BuildingModel;
using TordaVel.Materials;

namespace TordaVel.Reporting.Blueprints;

public sealed record PlacedBlueprintSchedule
{
    /// <summary>
    /// Validation runs before any property is set, so a schedule with an empty id, a blank title,
    /// no columns or a ragged row is never built; with three columns, a row of two cells throws.
    /// </summary>
    public PlacedBlueprintSchedule(
        Guid id,
        BlueprintScheduleKind kind,
        string title,
        SheetRectangle bounds,
        IReadOnlyList<string> columns,
        IReadOnlyList<IReadOnlyList<string>> rows)
    {
        if (id == Guid.Empty) throw new ArgumentException("A schedule identifier is required.", nameof(id));
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(rows);
        if (columns.Count == 0) throw new ArgumentException("A schedule requires columns.", nameof(columns));
        if (rows.Any(row => row.Count != columns.Count)) throw new ArgumentException("Schedule rows must match the column count.", nameof(rows));

        Id = id;
        Kind = kind;
        Title = title.Trim();
        Bounds = bounds;
        // Copying to arrays means later changes to the caller's lists or rows do not reach the
        // schedule.
        Columns = Array.AsReadOnly(columns.ToArray());
        Rows = Array.AsReadOnly(rows.Select(row => Array.AsReadOnly(row.ToArray())).ToArray());
    }

    public Guid Id { get; }
    public BlueprintScheduleKind Kind { get; }
    public string Title { get; }
    public SheetRectangle Bounds { get; }
    public IReadOnlyList<string> Columns { get; }
    public IReadOnlyList<IReadOnlyList<string>> Rows { get; }
}

public sealed class BlueprintScheduleService : IBlueprintScheduleService
{
    public PlacedBlueprintSchedule Create(
        BlueprintScheduleKind kind,
        SheetRectangle bounds,
        IEnumerable<BuildingElement> elements,
        IEnumerable<Room> rooms)
    {
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentNullException.ThrowIfNull(rooms);

        var sourceElements = elements.ToArray();
        // Each kind fixes its title, headings, source and sort key, and any other kind value
        // throws. Numbers are formatted with the current culture, so an area of 12.5 prints as
        // 12.5 or 12,5, and 12.0 prints as 12. A material shared by several elements appears once,
        // keeping the first one found per Id, and the list is ordered by Sku.
        return kind switch
        {
            BlueprintScheduleKind.Room => Schedule(kind, "Room Schedule", bounds, ["Number", "Name", "Area m²"], rooms.OrderBy(room => room.Number).Select(room => Row(room.Number, room.Name, room.Area.ToString("0.##")))),
            BlueprintScheduleKind.Door => Schedule(kind, "Door Schedule", bounds, ["Mark", "Width m", "Height m", "Swing"], sourceElements.OfType<Door>().OrderBy(door => door.Name).Select(door => Row(door.Name, door.Width.ToString("0.###"), door.Height.ToString("0.###"), door.SwingDirection.ToString()))),
            BlueprintScheduleKind.Window => Schedule(kind, "Window Schedule", bounds, ["Mark", "Width m", "Height m", "Sill m"], sourceElements.OfType<Window>().OrderBy(window => window.Name).Select(window => Row(window.Name, window.Width.ToString("0.###"), window.Height.ToString("0.###"), window.SillHeight.ToString("0.###")))),
            BlueprintScheduleKind.Material => Schedule(kind, "Material Summary", bounds, ["SKU", "Description", "Unit"], sourceElements.SelectMany(element => element.Materials).GroupBy(material => material.Id).Select(group => group.First()).OrderBy(material => material.Sku).Select(material => Row(material.Sku, material.Description, material.Unit.ToString()))),
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
    }

    /// <summary>
    /// The lazy row query from Create is run once here, and every call gets a new Guid, so
    /// identical inputs give schedules with different Ids.
    /// </summary>
    private static PlacedBlueprintSchedule Schedule(BlueprintScheduleKind kind, string title, SheetRectangle bounds, IReadOnlyList<string> columns, IEnumerable<IReadOnlyList<string>> rows) =>
        new(Guid.NewGuid(), kind, title, bounds, columns, rows.ToArray());

    /// <summary>
    /// Returns the params array itself as the row.
    /// </summary>
    private static IReadOnlyList<string> Row(params string[] values) => values;
}
