/*
 * Turns a vector document into plain text, with one header line per page followed by one line per
 * drawing command, so that two documents can be compared as strings. Every number goes through one
 * invariant-culture formatter and line endings are forced to "\n", so the output does not vary
 * between machines.
 */
using System.Globalization;
using System.Text;

namespace TordaVel.Reporting.Blueprints;

/// <summary>Deterministic textual representation of vector composition.</summary>
public static class BlueprintVectorSnapshot
{
    /// <summary>Serializes validated pages and commands with stable invariant text.</summary>
    public static string Create(BlueprintVectorDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var builder = new StringBuilder();
        foreach (var page in document.Pages)
        {
            builder.Append("PAGE ").Append(page.SheetNumber).Append(' ')
                .Append(Number(page.Size.WidthMillimeters)).Append('x')
                .AppendLine(Number(page.Size.HeightMillimeters));
            foreach (var command in page.Commands)
            {
                builder.AppendLine(Command(command));
            }
        }

        // AppendLine writes the platform newline, and this replacement makes Windows and Unix
        // output identical.
        return builder.ToString().Replace("\r\n", "\n", StringComparison.Ordinal);
    }

    /// <summary>
    /// Text newlines are escaped so each command stays on one line. Images keep only the file name,
    /// so the folder they came from does not change the output. Unknown command types become just
    /// their type name, with no coordinates.
    /// </summary>
    private static string Command(BlueprintVectorCommand command) =>
        command switch
        {
            BlueprintLineCommand line => $"LINE {Point(line.Start)} {Point(line.End)} {Number(line.Style.WidthMillimeters)} {line.Style.Pattern}",
            BlueprintRectangleCommand rectangle => "RECT " + Rectangle(rectangle.Bounds) + " " + Number(rectangle.Style.WidthMillimeters),
            BlueprintCircleCommand circle => "CIRCLE " + Point(circle.Center) + " R" + Number(circle.RadiusMillimeters),
            BlueprintTextCommand text =>
                $"TEXT {Rectangle(text.Bounds)} {Number(text.TextHeightMillimeters)} \"{text.Text.Replace("\n", "\\n", StringComparison.Ordinal)}\"",
            BlueprintImageCommand image =>
                $"IMAGE {Rectangle(image.Bounds)} \"{Path.GetFileName(image.SourcePath)}\"",
            _ => command.GetType().Name,
        };

    private static string Point(SheetPoint point) =>
        Number(point.XMillimeters) + "," + Number(point.YMillimeters);

    private static string Rectangle(SheetRectangle rectangle) =>
        $"{Number(rectangle.XMillimeters)},{Number(rectangle.YMillimeters)},{Number(rectangle.WidthMillimeters)},{Number(rectangle.HeightMillimeters)}";

    /// <summary>
    /// Rounds to at most three decimals and drops trailing zeros, so 12.5 gives "12.5", 3.0 gives
    /// "3" and 1.23456 gives "1.235".
    /// </summary>
    private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
