/*
 * Parses SVG markup into a symbol definition by walking the element tree once from the root,
 * carrying a combined affine transform and a layer name down to every shape. Each supported shape
 * becomes a vector primitive in metres. A single coordinate system is built from the root's
 * viewBox, width and height, or from the caller's size overrides. It fixes the
 * metres-per-user-unit scale before any shape is read, and every point passes through the element
 * transform first and that scale second. Lengths, colours, styles, path data and transforms are
 * read by small regex-driven parsers that use the invariant culture, so decimal points do not
 * depend on the machine's locale.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Persistence.Symbols;

public sealed partial class SvgSymbolImportService : ISvgSymbolImportService
{
    private static readonly XNamespace SvgNamespace = "http://www.w3.org/2000/svg";
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Reads the whole file as text and hands it to ImportString with the path recorded as the
    /// source; the token only cancels the read, since parsing then runs synchronously.
    /// </summary>
    public async Task<SymbolDefinition> ImportAsync(
        string svgPath,
        SvgSymbolImportOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(svgPath);
        var content = await File.ReadAllTextAsync(svgPath, cancellationToken).ConfigureAwait(false);
        return ImportString(content, options, svgPath);
    }

    /// <summary>
    /// Arguments are validated before parsing, so a blank name or category throws ArgumentException
    /// even for valid SVG. Each call creates a fresh Guid, so importing the same content twice
    /// gives two distinct definitions.
    /// </summary>
    public SymbolDefinition ImportString(
        string svgContent,
        SvgSymbolImportOptions options,
        string? sourcePath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(svgContent);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.Name);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.Category);

        // XDocument.Parse throws XmlException on malformed markup; only the local name of the root
        // is checked, so an svg root is accepted with or without the SVG namespace.
        var document = XDocument.Parse(svgContent, LoadOptions.None);
        var root = document.Root ?? throw new InvalidDataException("SVG document does not contain a root element.");
        if (root.Name.LocalName != "svg")
        {
            throw new InvalidDataException("The selected file is not an SVG document.");
        }

        // The coordinate system must exist before the walk because every Add method converts its
        // points to metres as it goes.
        var coordinateSystem = SvgCoordinateSystem.FromRoot(root, options);
        var primitives = new List<SymbolVectorPrimitive>();
        // The root is read like any group: its own transform and layer name apply to everything
        // below it, and "Default" stays the layer only when no container in the chain has a label
        // or id.
        ReadElement(root, coordinateSystem, SvgTransform.Identity, "Default", primitives);

        // Caller properties are copied into a case-insensitive dictionary, so SourceFormat
        // replaces a caller key of the same name in any casing.
        var properties = new Dictionary<string, string>(options.Properties, StringComparer.OrdinalIgnoreCase)
        {
            ["SourceFormat"] = "SVG"
        };
        if (!string.IsNullOrWhiteSpace(sourcePath))
        {
            properties["SourcePath"] = sourcePath!;
        }

        return new SymbolDefinition(
            Guid.NewGuid(),
            options.Name,
            options.Category,
            new SymbolDimensions(coordinateSystem.WidthMeters, coordinateSystem.DepthMeters, SymbolDefinitionUnit.Meter),
            coordinateSystem.AnchorPoint(options.InsertionAnchor),
            primitives,
            new SymbolSourceInfo("SVG", sourcePath, null),
            properties);
    }

    /// <summary>
    /// Recurses through g and nested svg elements; each level combines its own transform with the
    /// inherited one and chooses its layer. Leaf shapes take the container's layer, because a
    /// shape's own id or label is never consulted. Elements with other names are skipped together
    /// with everything inside them.
    /// </summary>
    private static void ReadElement(
        XElement element,
        SvgCoordinateSystem coordinateSystem,
        SvgTransform inheritedTransform,
        string inheritedLayer,
        ICollection<SymbolVectorPrimitive> primitives)
    {
        var layer = LayerName(element, inheritedLayer);
        // Combine puts the inherited matrix on the left, so the element's own transform reaches
        // points first and the parent's after, matching SVG nesting.
        var transform = inheritedTransform.Combine(SvgTransform.Parse(Attribute(element, "transform")));

        foreach (var child in element.Elements())
        {
            // A leaf shape's own transform applies before the container's.
            var shapeTransform = transform.Combine(SvgTransform.Parse(Attribute(child, "transform")));
            switch (child.Name.LocalName)
            {
                case "g":
                case "svg":
                    ReadElement(child, coordinateSystem, transform, layer!, primitives);
                    break;
                case "line":
                    AddLine(child, coordinateSystem, shapeTransform, layer, primitives);
                    break;
                case "rect":
                    AddRect(child, coordinateSystem, shapeTransform, layer, primitives);
                    break;
                case "circle":
                    AddCircle(child, coordinateSystem, shapeTransform, layer, primitives);
                    break;
                case "ellipse":
                    AddEllipse(child, coordinateSystem, shapeTransform, layer, primitives);
                    break;
                case "polyline":
                    AddPointList(child, SymbolPrimitiveKind.Polyline, coordinateSystem, shapeTransform, layer, primitives);
                    break;
                case "polygon":
                    AddPointList(child, SymbolPrimitiveKind.Polygon, coordinateSystem, shapeTransform, layer, primitives);
                    break;
                case "path":
                    AddPath(child, coordinateSystem, shapeTransform, layer, primitives);
                    break;
                case "text":
                    AddText(child, coordinateSystem, shapeTransform, layer, primitives);
                    break;
            }
        }
    }

    /// <summary>
    /// Both endpoints are required. The length test runs in metres after transforming and scaling,
    /// so a segment that collapses to under a nanometre is dropped.
    /// </summary>
    private static void AddLine(
        XElement element,
        SvgCoordinateSystem coordinateSystem,
        SvgTransform transform,
        string? layer,
        ICollection<SymbolVectorPrimitive> primitives)
    {
        var start = coordinateSystem.ToMeters(transform.Apply(new SvgPoint(
            RequiredDouble(element, "x1"),
            RequiredDouble(element, "y1"))));
        var end = coordinateSystem.ToMeters(transform.Apply(new SvgPoint(
            RequiredDouble(element, "x2"),
            RequiredDouble(element, "y2"))));
        if (start.DistanceTo(end) <= 0.000000001)
        {
            return;
        }

        primitives.Add(new SymbolVectorPrimitive(
            SymbolPrimitiveKind.Line,
            [start, end],
            layer,
            Style(element, coordinateSystem)));
    }

    /// <summary>
    /// Position defaults to 0 while size is required, and a zero or negative width or height drops
    /// the shape. The four corners are transformed one by one and stored as a polygon, so a rotated
    /// or skewed rectangle keeps its true outline.
    /// </summary>
    private static void AddRect(
        XElement element,
        SvgCoordinateSystem coordinateSystem,
        SvgTransform transform,
        string? layer,
        ICollection<SymbolVectorPrimitive> primitives)
    {
        var x = DoubleValue(element, "x") ?? 0;
        var y = DoubleValue(element, "y") ?? 0;
        var width = RequiredDouble(element, "width");
        var height = RequiredDouble(element, "height");
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var points = new[]
        {
            new SvgPoint(x, y),
            new SvgPoint(x + width, y),
            new SvgPoint(x + width, y + height),
            new SvgPoint(x, y + height)
        }.Select(point => coordinateSystem.ToMeters(transform.Apply(point))).ToArray();

        primitives.Add(new SymbolVectorPrimitive(
            SymbolPrimitiveKind.Polygon,
            points,
            layer,
            Style(element, coordinateSystem)));
    }

    /// <summary>
    /// The radius is scaled by the average of the two axis scales and by the transform's average
    /// scale, because a single radius cannot carry non-uniform scaling. For example, r = 10 with
    /// axis scales of 0.01 and 0.001 m per unit and no transform gives 10 × 0.0055 = 0.055 m.
    /// </summary>
    private static void AddCircle(
        XElement element,
        SvgCoordinateSystem coordinateSystem,
        SvgTransform transform,
        string? layer,
        ICollection<SymbolVectorPrimitive> primitives)
    {
        var center = coordinateSystem.ToMeters(transform.Apply(new SvgPoint(
            RequiredDouble(element, "cx"),
            RequiredDouble(element, "cy"))));
        var radius = RequiredDouble(element, "r") * coordinateSystem.AverageScaleMetersPerSvgUnit * transform.AverageScale;
        if (radius <= 0)
        {
            return;
        }

        primitives.Add(new SymbolVectorPrimitive(
            SymbolPrimitiveKind.Circle,
            [center],
            layer,
            Style(element, coordinateSystem),
            radiusMeters: radius));
    }

    /// <summary>
    /// Maps two opposite corners of the ellipse's bounding box. The minimum X and Y become the
    /// origin and the absolute differences become the size, so a mirroring transform such as
    /// scale(-1,1) still gives a positive width with the origin on the left.
    /// </summary>
    private static void AddEllipse(
        XElement element,
        SvgCoordinateSystem coordinateSystem,
        SvgTransform transform,
        string? layer,
        ICollection<SymbolVectorPrimitive> primitives)
    {
        var cx = RequiredDouble(element, "cx");
        var cy = RequiredDouble(element, "cy");
        var rx = RequiredDouble(element, "rx");
        var ry = RequiredDouble(element, "ry");
        if (rx <= 0 || ry <= 0)
        {
            return;
        }

        var min = coordinateSystem.ToMeters(transform.Apply(new SvgPoint(cx - rx, cy - ry)));
        var max = coordinateSystem.ToMeters(transform.Apply(new SvgPoint(cx + rx, cy + ry)));
        primitives.Add(new SymbolVectorPrimitive(
            SymbolPrimitiveKind.Ellipse,
            [new Point2D(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y))],
            layer,
            Style(element, coordinateSystem),
            widthMeters: Math.Abs(max.X - min.X),
            heightMeters: Math.Abs(max.Y - min.Y)));
    }

    /// <summary>
    /// A missing or empty points attribute yields no points, and any list with fewer than two
    /// points is dropped; a polygon is not closed by repeating its first point.
    /// </summary>
    private static void AddPointList(
        XElement element,
        SymbolPrimitiveKind kind,
        SvgCoordinateSystem coordinateSystem,
        SvgTransform transform,
        string? layer,
        ICollection<SymbolVectorPrimitive> primitives)
    {
        var points = ParsePoints(Attribute(element, "points"))
            .Select(point => coordinateSystem.ToMeters(transform.Apply(point)))
            .ToArray();
        if (points.Length < 2)
        {
            return;
        }

        primitives.Add(new SymbolVectorPrimitive(
            kind,
            points,
            layer,
            Style(element, coordinateSystem)));
    }

    /// <summary>
    /// Path geometry is flattened to straight segments and kept only as path data in metres, with
    /// an empty point list, so consumers of this kind must read pathData rather than the points.
    /// </summary>
    private static void AddPath(
        XElement element,
        SvgCoordinateSystem coordinateSystem,
        SvgTransform transform,
        string? layer,
        ICollection<SymbolVectorPrimitive> primitives)
    {
        var data = Attribute(element, "d");
        if (string.IsNullOrWhiteSpace(data))
        {
            return;
        }

        var moves = new List<int>();
        var points = ParsePathPoints(data, moves)
            .Select(point => coordinateSystem.ToMeters(transform.Apply(point)))
            .ToArray();
        if (points.Length < 2)
        {
            return;
        }

        primitives.Add(new SymbolVectorPrimitive(
            SymbolPrimitiveKind.Path,
            Array.Empty<Point2D>(),
            layer,
            Style(element, coordinateSystem),
            pathData: FormatPathData(points, moves)));
    }

    /// <summary>
    /// XElement.Value concatenates all descendant text, so text split across tspan children is
    /// kept, while only the outer element's x and y give the position.
    /// </summary>
    private static void AddText(
        XElement element,
        SvgCoordinateSystem coordinateSystem,
        SvgTransform transform,
        string? layer,
        ICollection<SymbolVectorPrimitive> primitives)
    {
        var text = element.Value;
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var point = coordinateSystem.ToMeters(transform.Apply(new SvgPoint(
            DoubleValue(element, "x") ?? 0,
            DoubleValue(element, "y") ?? 0)));
        primitives.Add(new SymbolVectorPrimitive(
            SymbolPrimitiveKind.Text,
            [point],
            layer,
            Style(element, coordinateSystem),
            text: text.Trim()));
    }

    /// <summary>
    /// Presentation attributes win over the style attribute, and style values win over the
    /// defaults. Stroke defaults to the string NormalizeColor gives for white, and "none" becomes a
    /// fixed colour string; a fill of "none", or no fill, means no fill. Stroke width defaults to 1
    /// user unit, is multiplied by the average metres-per-unit scale and is clamped at zero:
    /// stroke-width 2 at an average scale of 0.0055 gives 0.011 m. The element transform does not
    /// scale the width.
    /// </summary>
    private static SymbolPrimitiveStyle Style(XElement element, SvgCoordinateSystem? coordinateSystem)
    {
        var styleMap = ParseStyle(Attribute(element, "style"));
        var stroke = Attribute(element, "stroke") ?? ValueFromStyle(styleMap, "stroke") ?? "#FFFFFFFF";
        var fill = Attribute(element, "fill") ?? ValueFromStyle(styleMap, "fill");
        if (string.Equals(stroke, "none", StringComparison.OrdinalIgnoreCase))
        {
            stroke = "#00000000";
        }

        if (string.Equals(fill, "none", StringComparison.OrdinalIgnoreCase))
        {
            fill = null;
        }

        var strokeWidth = DoubleFromStyleOrAttribute(element, styleMap, "stroke-width") ?? 1.0;
        var scaledStrokeWidth = coordinateSystem is null
            ? Math.Max(0, strokeWidth)
            : Math.Max(0, strokeWidth * coordinateSystem.AverageScaleMetersPerSvgUnit);

        return new SymbolPrimitiveStyle(
            NormalizeColor(stroke) ?? "#FFFFFFFF",
            NormalizeColor(fill),
            scaledStrokeWidth);
    }

    /// <summary>
    /// An Inkscape label takes precedence over id, and both are trimmed; whitespace-only values
    /// fall through, so a container with neither keeps the inherited layer.
    /// </summary>
    private static string? LayerName(XElement element, string? inheritedLayer)
    {
        XNamespace inkscape = "http://www.inkscape.org/namespaces/inkscape";
        var label = Attribute(element, inkscape + "label");
        var id = Attribute(element, "id");
        if (!string.IsNullOrWhiteSpace(label))
        {
            return label.Trim();
        }

        if (!string.IsNullOrWhiteSpace(id))
        {
            return id.Trim();
        }

        return inheritedLayer;
    }

    private static string? Attribute(XElement element, string localName)
        => element.Attribute(localName)?.Value;

    private static string? Attribute(XElement element, XName name)
        => element.Attribute(name)?.Value;

    /// <summary>
    /// Throws InvalidDataException both when the attribute is absent and when its text does not
    /// match the length pattern, since DoubleValue returns null in either case.
    /// </summary>
    private static double RequiredDouble(XElement element, string attributeName)
    {
        var value = DoubleValue(element, attributeName);
        if (value is null)
        {
            throw new InvalidDataException($"SVG element '{element.Name.LocalName}' is missing required attribute '{attributeName}'.");
        }

        return value.Value;
    }

    /// <summary>
    /// The unit is dropped here, so x="5mm" reads as 5 user units, the same as x="5".
    /// </summary>
    private static double? DoubleValue(XElement element, string attributeName)
    {
        return ParseLength(Attribute(element, attributeName))?.Value;
    }

    /// <summary>
    /// The pattern is anchored at both ends, so the whole trimmed string must be one number
    /// followed only by letters or a percent sign. "12.5mm" gives 12.5 with unit "mm", "1e3" gives
    /// 1000 with no unit, and "12 mm" or "abc" returns null.
    /// </summary>
    private static SvgLength? ParseLength(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        var match = LengthPattern().Match(input.Trim());
        if (!match.Success)
        {
            return null;
        }

        var value = double.Parse(match.Groups["value"].Value, Invariant);
        var unit = match.Groups["unit"].Value;
        return new SvgLength(value, string.IsNullOrWhiteSpace(unit) ? null : unit);
    }

    /// <summary>
    /// Numbers are paired in order whatever commas or spaces separate them, and an odd trailing
    /// number is dropped: "0,0 10,0 10" gives two points.
    /// </summary>
    private static IReadOnlyList<SvgPoint> ParsePoints(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return Array.Empty<SvgPoint>();
        }

        var numbers = NumberPattern().Matches(input)
            .Select(match => double.Parse(match.Value, Invariant))
            .ToArray();
        var points = new List<SvgPoint>();
        for (var index = 0; index + 1 < numbers.Length; index += 2)
        {
            points.Add(new SvgPoint(numbers[index], numbers[index + 1]));
        }

        return points;
    }

    /// <summary>
    /// A command stays in force until the next letter, so repeated coordinates after one letter are
    /// read as further segments of that command. Numbers before the first command are skipped. For
    /// example, "M 0 0 h 10 v 5 z" yields (0,0), (10,0), (10,5) and, for the closing z, (0,0)
    /// again.
    /// </summary>
    private static IReadOnlyList<SvgPoint> ParsePathPoints(string input, ICollection<int> moves)
    {
        var tokens = PathTokenPattern().Matches(input).Select(match => match.Value).ToArray();
        var points = new List<SvgPoint>();
        var command = string.Empty;
        var index = 0;
        var current = new SvgPoint(0, 0);
        SvgPoint? pathStart = null;

        while (index < tokens.Length)
        {
            // Every token is either a single letter or a number, so its first character decides
            // which.
            if (char.IsLetter(tokens[index][0]))
            {
                command = tokens[index++];
                // Z appends the last move target so the closed outline ends where it started; a Z
                // before any move adds nothing.
                if (command.Equals("Z", StringComparison.OrdinalIgnoreCase) && pathStart is not null)
                {
                    points.Add(pathStart.Value);
                    current = pathStart.Value;
                }

                continue;
            }

            if (command.Length == 0)
            {
                index++;
                continue;
            }

            switch (command)
            {
                case "M":
                case "m":
                    // Returns early when fewer than two tokens remain, so a dangling single
                    // coordinate ends the parse with the points gathered so far.
                    if (index + 1 >= tokens.Length) return points;
                    current = NextPoint(tokens, ref index, current, command == "m");
                    pathStart = current;
                    moves.Add(points.Count);
                    points.Add(current);
                    // After a move, further coordinate pairs are implicit line-tos that keep the
                    // move's relative or absolute sense.
                    command = command == "m" ? "l" : "L";
                    break;
                case "L":
                case "l":
                    if (index + 1 >= tokens.Length) return points;
                    current = NextPoint(tokens, ref index, current, command == "l");
                    points.Add(current);
                    break;
                case "H":
                case "h":
                    // Horizontal and vertical commands read one number and keep the other
                    // coordinate from the current point; the lower-case forms add the number to
                    // it.
                    current = new SvgPoint(command == "h" ? current.X + double.Parse(tokens[index++], Invariant) : double.Parse(tokens[index++], Invariant), current.Y);
                    points.Add(current);
                    break;
                case "V":
                case "v":
                    current = new SvgPoint(current.X, command == "v" ? current.Y + double.Parse(tokens[index++], Invariant) : double.Parse(tokens[index++], Invariant));
                    points.Add(current);
                    break;
                case "C":
                case "c":
                case "S":
                case "s":
                case "Q":
                case "q":
                case "T":
                case "t":
                case "A":
                case "a":
                    // Curves and arcs become a straight segment to their end point; the control
                    // points, radii and flags before it are read and discarded.
                    var skip = char.ToUpperInvariant(command[0]) switch { 'C' => 4, 'S' or 'Q' => 2, 'T' => 0, _ => 5 };
                    if (index + skip + 1 >= tokens.Length) return points;
                    index += skip;
                    current = NextPoint(tokens, ref index, current, char.IsLower(command[0]));
                    points.Add(current);
                    break;
                // Only Z and z reach this branch, since no other letter is matched as a token, so
                // numbers after a close command are skipped one at a time.
                default:
                    index++;
                    break;
            }
        }

        return points;
    }

    /// <summary>
    /// Consumes two tokens and moves the shared index past them. A relative pair is an offset from
    /// the current point: current (10,5) with "l 3 -2" gives (13,3).
    /// </summary>
    private static SvgPoint NextPoint(string[] tokens, ref int index, SvgPoint current, bool relative)
    {
        var x = double.Parse(tokens[index++], Invariant);
        var y = double.Parse(tokens[index++], Invariant);
        return relative ? new SvgPoint(current.X + x, current.Y + y) : new SvgPoint(x, y);
    }

    /// <summary>
    /// Writes the flattened points back out as absolute moves, one at each subpath's start, and
    /// line-tos; the caller only gets here with at least two points, so points[0] exists.
    /// </summary>
    private static string FormatPathData(IReadOnlyList<Point2D> points, ICollection<int> moves)
    {
        var tokens = new List<string> { "M", Format(points[0].X), Format(points[0].Y) };
        for (var index = 1; index < points.Count; index++)
        {
            tokens.Add(moves.Contains(index) ? "M" : "L");
            tokens.Add(Format(points[index].X));
            tokens.Add(Format(points[index].Y));
        }

        return string.Join(' ', tokens);
    }

    /// <summary>
    /// Gives up to twelve decimal places without trailing zeros in the invariant culture: 0.5
    /// becomes "0.5" and 1/3 becomes "0.333333333333".
    /// </summary>
    private static string Format(double value) => value.ToString("0.############", Invariant);

    /// <summary>
    /// Splits on semicolons, then on the first colon only, so "fill: red; stroke:#000" gives
    /// fill=red and stroke=#000. A value that contains a colon stays whole, an entry without a
    /// colon is dropped, and a repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, string> ParseStyle(string? input)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(input))
        {
            return result;
        }

        foreach (var item in input.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = item.Split(':', 2, StringSplitOptions.TrimEntries);
            if (pair.Length == 2 && !string.IsNullOrWhiteSpace(pair[0]))
            {
                result[pair[0]] = pair[1];
            }
        }

        return result;
    }

    private static string? ValueFromStyle(IReadOnlyDictionary<string, string> style, string key)
        => style.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// The attribute is tried first; if it is missing or unparsable the style property is used. As
    /// in DoubleValue, the unit is ignored.
    /// </summary>
    private static double? DoubleFromStyleOrAttribute(
        XElement element,
        IReadOnlyDictionary<string, string> style,
        string key)
    {
        var attributeLength = ParseLength(Attribute(element, key));
        if (attributeLength is not null)
        {
            return attributeLength.Value.Value;
        }

        if (!style.TryGetValue(key, out var styleValue))
        {
            return null;
        }

        return ParseLength(styleValue)?.Value;
    }

    /// <summary>
    /// Hex strings pass through unchecked, and only the listed lower-case names are mapped.
    /// Anything else, such as "Black" or an rgb(...) form, is returned trimmed but otherwise
    /// unchanged.
    /// </summary>
    private static string? NormalizeColor(string? color)
    {
        if (string.IsNullOrWhiteSpace(color))
        {
            return null;
        }

        var value = color.Trim();
        if (value.StartsWith('#'))
        {
            return value;
        }

        return value switch
        {
            "black" => "#FF000000",
            "white" => "#FFFFFFFF",
            "red" => "#FFFF0000",
            "green" => "#FF008000",
            "blue" => "#FF0000FF",
            "orange" => "#FFFFA500",
            "yellow" => "#FFFFFF00",
            "gray" or "grey" => "#FF808080",
            _ => value
        };
    }

    private readonly record struct SvgLength(double Value, string? Unit);

    private readonly record struct SvgPoint(double X, double Y);

    /// <summary>
    /// Maps SVG user units to metres with a separate scale per axis: it subtracts the viewBox
    /// origin, then multiplies each axis by its metres per unit. With viewBox "0 0 200 100",
    /// width="2m" and height="100mm", the x scale is 0.01 and the y scale 0.001, so the point (50,
    /// 40) becomes (0.5, 0.04) m and the average scale is 0.0055.
    /// </summary>
    private sealed class SvgCoordinateSystem
    {
        private SvgCoordinateSystem(
            double viewBoxX,
            double viewBoxY,
            double viewBoxWidth,
            double viewBoxHeight,
            double widthMeters,
            double depthMeters)
        {
            ViewBoxX = viewBoxX;
            ViewBoxY = viewBoxY;
            ViewBoxWidth = viewBoxWidth;
            ViewBoxHeight = viewBoxHeight;
            WidthMeters = widthMeters;
            DepthMeters = depthMeters;
            // FromRoot rejects a non-positive view box size before construction, so both divisors
            // are positive.
            ScaleXMetersPerSvgUnit = widthMeters / viewBoxWidth;
            ScaleYMetersPerSvgUnit = depthMeters / viewBoxHeight;
            AverageScaleMetersPerSvgUnit = (ScaleXMetersPerSvgUnit + ScaleYMetersPerSvgUnit) / 2.0;
        }

        public double ViewBoxX { get; }

        public double ViewBoxY { get; }

        public double ViewBoxWidth { get; }

        public double ViewBoxHeight { get; }

        public double WidthMeters { get; }

        public double DepthMeters { get; }

        public double ScaleXMetersPerSvgUnit { get; }

        public double ScaleYMetersPerSvgUnit { get; }

        public double AverageScaleMetersPerSvgUnit { get; }

        /// <summary>
        /// The extent in user units comes from the viewBox, else from the width and height numbers
        /// with their units ignored, else it is 1. The size in metres comes from the options if
        /// given, else from width and height with their units converted. For example, width="96"
        /// with no viewBox gives 96 user units and 96 × 0.0254 / 96 = 0.0254 m.
        /// </summary>
        public static SvgCoordinateSystem FromRoot(XElement root, SvgSymbolImportOptions options)
        {
            var viewBox = ParseViewBox(Attribute(root, "viewBox"));
            var width = ParseLength(Attribute(root, "width"));
            var height = ParseLength(Attribute(root, "height"));
            var viewBoxWidth = viewBox?.Width ?? width?.Value ?? 1.0;
            var viewBoxHeight = viewBox?.Height ?? height?.Value ?? 1.0;
            if (viewBoxWidth <= 0 || viewBoxHeight <= 0)
            {
                throw new InvalidDataException("SVG viewBox, width, and height must define a positive area.");
            }

            // Without a width attribute, LengthToMeters returns the user-unit extent itself, so
            // viewBox "0 0 2 1" on its own gives a symbol 2 m wide and 1 m deep.
            var widthMeters = options.WidthMeters ?? LengthToMeters(width, viewBoxWidth);
            var depthMeters = options.DepthMeters ?? LengthToMeters(height, viewBoxHeight);
            // Catches non-positive or infinite sizes, whether they come from the options or from
            // the SVG.
            if (!double.IsFinite(widthMeters) || widthMeters <= 0 || !double.IsFinite(depthMeters) || depthMeters <= 0)
            {
                throw new InvalidDataException("SVG import dimensions must be positive.");
            }

            return new SvgCoordinateSystem(
                viewBox?.X ?? 0,
                viewBox?.Y ?? 0,
                viewBoxWidth,
                viewBoxHeight,
                widthMeters,
                depthMeters);
        }

        public Point2D ToMeters(SvgPoint point)
            => new(
                (point.X - ViewBoxX) * ScaleXMetersPerSvgUnit,
                (point.Y - ViewBoxY) * ScaleYMetersPerSvgUnit);

        /// <summary>
        /// Anchors lie in the symbol's metre frame, with y growing downward from the top-left
        /// corner, so BottomCenter is the middle of the lower edge; any other enum value throws.
        /// </summary>
        public Point2D AnchorPoint(PointAnchor anchor)
            => anchor switch
            {
                PointAnchor.Center => new Point2D(WidthMeters / 2.0, DepthMeters / 2.0),
                PointAnchor.BottomCenter => new Point2D(WidthMeters / 2.0, DepthMeters),
                PointAnchor.TopLeft => new Point2D(0, 0),
                PointAnchor.BottomLeft => new Point2D(0, DepthMeters),
                _ => throw new ArgumentOutOfRangeException(nameof(anchor))
            };

        /// <summary>
        /// Numbers may be separated by spaces or commas. Anything other than exactly four values
        /// throws rather than falling back to width and height.
        /// </summary>
        private static SvgViewBox? ParseViewBox(string? input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return null;
            }

            var values = NumberPattern().Matches(input)
                .Select(match => double.Parse(match.Value, Invariant))
                .ToArray();
            if (values.Length != 4)
            {
                throw new InvalidDataException("SVG viewBox must contain four numeric values.");
            }

            return new SvgViewBox(values[0], values[1], values[2], values[3]);
        }

        /// <summary>
        /// Known units convert to metres, and a missing unit or px uses 96 pixels per inch. Any
        /// other unit, such as pt or %, is taken as metres unchanged.
        /// </summary>
        private static double LengthToMeters(SvgLength? length, double fallbackUserUnits)
        {
            if (length is null)
            {
                return fallbackUserUnits;
            }

            return length.Value.Unit?.ToLowerInvariant() switch
            {
                "mm" => length.Value.Value / 1000.0,
                "cm" => length.Value.Value / 100.0,
                "m" => length.Value.Value,
                "in" => length.Value.Value * 0.0254,
                "ft" => length.Value.Value * 0.3048,
                "px" or "" or null => length.Value.Value * 0.0254 / 96.0,
                _ => length.Value.Value
            };
        }

        private readonly record struct SvgViewBox(double X, double Y, double Width, double Height);
    }

    /// <summary>
    /// An immutable 2D affine matrix with x' = A·x + C·y + E and y' = B·x + D·y + F, matching the
    /// order of the six values in SVG's matrix(a,b,c,d,e,f).
    /// </summary>
    private sealed class SvgTransform
    {
        private SvgTransform(double a, double b, double c, double d, double e, double f)
        {
            A = a;
            B = b;
            C = c;
            D = d;
            E = e;
            F = f;
        }

        public static SvgTransform Identity { get; } = new(1, 0, 0, 1, 0, 0);

        private double A { get; }
        private double B { get; }
        private double C { get; }
        private double D { get; }
        private double E { get; }
        private double F { get; }

        /// <summary>
        /// Averages the lengths of the two transformed unit axes, so scale(2,4) gives 3 and a pure
        /// rotation matrix gives 1.
        /// </summary>
        public double AverageScale => (Math.Sqrt(A * A + B * B) + Math.Sqrt(C * C + D * D)) / 2.0;

        /// <summary>
        /// Composes each listed function onto the right of the running result, so the last one
        /// reaches points first: "translate(10,5) scale(2)" maps (1,1) to (2,2) and then to (12,7).
        /// </summary>
        public static SvgTransform Parse(string? input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return Identity;
            }

            var result = Identity;
            foreach (Match match in TransformPattern().Matches(input))
            {
                var args = NumberPattern().Matches(match.Groups["args"].Value)
                    .Select(item => double.Parse(item.Value, Invariant))
                    .ToArray();
                // A translate with one argument moves only along x, and a scale with one argument
                // is uniform; a matrix without exactly six numbers becomes the identity.
                var next = match.Groups["name"].Value.ToLowerInvariant() switch
                {
                    "translate" => new SvgTransform(1, 0, 0, 1, args.ElementAtOrDefault(0), args.ElementAtOrDefault(1)),
                    "scale" => new SvgTransform(args.ElementAtOrDefault(0), 0, 0, args.Length > 1 ? args[1] : args.ElementAtOrDefault(0), 0, 0),
                    "matrix" when args.Length == 6 => new SvgTransform(args[0], args[1], args[2], args[3], args[4], args[5]),
                    "rotate" => Rotation(args.ElementAtOrDefault(0) * Math.PI / 180.0, args.ElementAtOrDefault(1), args.ElementAtOrDefault(2)),
                    "skewx" => new SvgTransform(1, 0, Math.Tan(args.ElementAtOrDefault(0) * Math.PI / 180.0), 1, 0, 0),
                    "skewy" => new SvgTransform(1, Math.Tan(args.ElementAtOrDefault(0) * Math.PI / 180.0), 0, 1, 0, 0),
                    _ => Identity
                };
                result = result.Combine(next);
            }

            return result;
        }

        /// <summary>
        /// Returns this × next, so the result applies next first and then this.
        /// </summary>
        public SvgTransform Combine(SvgTransform next)
            => new(
                A * next.A + C * next.B,
                B * next.A + D * next.B,
                A * next.C + C * next.D,
                B * next.C + D * next.D,
                A * next.E + C * next.F + E,
                B * next.E + D * next.F + F);

        public SvgPoint Apply(SvgPoint point)
            => new(
                A * point.X + C * point.Y + E,
                B * point.X + D * point.Y + F);

        private static SvgTransform Rotation(double radians, double cx, double cy)
        {
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);
            return new SvgTransform(cos, sin, -sin, cos, cx - cos * cx + sin * cy, cy - sin * cx - cos * cy);
        }
    }

    /// <summary>
    /// An anchored length: one number with optional sign, fraction and exponent, followed by a unit
    /// made only of letters or a percent sign.
    /// </summary>
    [GeneratedRegex(@"^(?<value>[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?)(?<unit>[a-zA-Z%]*)$")]
    private static partial Regex LengthPattern();

    /// <summary>
    /// Finds numbers anywhere in a string, so any separator works and "10-5" splits into 10 and -5;
    /// the point, viewBox and transform parsers all use it.
    /// </summary>
    [GeneratedRegex(@"[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?")]
    private static partial Regex NumberPattern();

    /// <summary>
    /// Matches either one of the M, L, H, V, Z, C, S, Q, T or A command letters in either case, or a
    /// number; all other characters between matches are ignored.
    /// </summary>
    [GeneratedRegex(@"[MmLlHhVvZzCcSsQqTtAa]|[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?")]
    private static partial Regex PathTokenPattern();

    /// <summary>
    /// Case-insensitive; the arguments are everything up to the first closing parenthesis.
    /// </summary>
    [GeneratedRegex(@"(?<name>matrix|translate|scale|rotate|skewX|skewY)\s*\((?<args>[^)]*)\)", RegexOptions.IgnoreCase)]
    private static partial Regex TransformPattern();
}
