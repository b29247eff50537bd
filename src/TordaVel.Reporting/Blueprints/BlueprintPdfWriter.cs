/*
 * Turns a rendered vector document into PDF bytes held in memory. Write numbers every PDF object
 * by its position in one shared list. It reserves the catalog and page-tree slots first and fills
 * them in once all page ids are known. Each page gets one content stream from BuildContent, plus
 * the image objects that stream refers to. The nested helpers Add and Stream append objects and
 * return their one-based ids, and Assemble lays the objects out with byte offsets, the
 * cross-reference table and the trailer. Coordinates arrive in millimetres from the sheet's
 * top-left corner and leave as points from the bottom-left.
 */
using System.Globalization;
using System.Text;

namespace TordaVel.Reporting.Blueprints;

/// <summary>
/// Serializes resolution-independent drawing packages as compact vector PDF.
/// </summary>
public sealed class BlueprintPdfWriter : IBlueprintPdfWriter
{
    /// <summary>
    /// Converts millimetres to points at 72 points per inch; an A4 width of 210 mm gives 595.2756,
    /// which Format writes as 595.276.
    /// </summary>
    private const double PointsPerMillimeter = 72.0 / 25.4;
    /// <summary>
    /// When null, any page holding an image command makes Write throw.
    /// </summary>
    private readonly IBlueprintImageProvider? imageProvider;
    /// <summary>
    /// When null, the standard Helvetica Type1 font is referenced without embedding; when set, Load
    /// runs once per Write and its TrueType data is embedded.
    /// </summary>
    private readonly IBlueprintPdfFontProvider? fontProvider;

    /// <summary>
    /// Initializes a vector PDF writer.
    /// </summary>
    /// <param name="imageProvider">Optional provider for choice raster imagery.</param>
    /// <param name="fontProvider">Optional provider for embedded Unicode text.</param>
    public BlueprintPdfWriter(IBlueprintImageProvider? imageProvider = null, IBlueprintPdfFontProvider? fontProvider = null)
    {
        this.imageProvider = imageProvider;
        this.fontProvider = fontProvider;
    }

    /// <inheritdoc />
    public byte[] Write(BlueprintVectorDocument document, string title, string author)
    {
        ArgumentNullException.ThrowIfNull(document);

        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        var objects = new List<byte[]>();
        // Ids 1 and 2 are reserved as empty placeholders for the catalog and page tree, because
        // their contents need the page tree id and every page id; after the page loop they are
        // overwritten at index id − 1.
        var catalog = Add(string.Empty);
        var pages = Add(string.Empty);
        // The interpolated string is built before the outer Add runs, so the font file stream and
        // descriptor take the lower ids and the font dictionary the last one; every code from 32
        // to 255 gets width 500, and text uses WinAnsiEncoding in both branches.
        var font = fontProvider is null
            ? Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>")
            : Add(fontProvider.Load() switch
            {
                var loadedFont => $"<< /Type /Font /Subtype /TrueType /BaseFont /{loadedFont.PostScriptName} " +
                                  $"/FirstChar 32 /LastChar 255 /Widths [{string.Join(' ', Enumerable.Repeat("500", 224))}] " +
                                  $"/Encoding /WinAnsiEncoding /FontDescriptor {Add($"<< /Type /FontDescriptor /FontName /{loadedFont.PostScriptName} /Flags 32 /FontBBox [-600 -300 2000 1200] /ItalicAngle 0 /Ascent 1000 /Descent -300 /CapHeight 700 /StemV 80 /FontFile2 {Stream(loadedFont.TrueTypeData, $"/Length1 {loadedFont.TrueTypeData.Length}")} 0 R >>")} 0 R >>",
            });
        var pageIds = new List<int>();

        foreach (var page in document.Pages)
        {
            // Keys compare case-insensitively, so one path in different casing yields one image
            // object; the dictionary is rebuilt for each page, so an image repeated on several
            // pages is loaded and embedded once per page.
            var imageResources = new Dictionary<string, (int Id, BlueprintRasterImage Image)>(StringComparer.OrdinalIgnoreCase);
            foreach (var image in page.Commands.OfType<BlueprintImageCommand>())
            {
                if (imageProvider is null)
                {
                    throw new InvalidOperationException("The PDF contains images but no blueprint image provider is configured.");
                }

                // Only the first command for a path loads the JPEG; its bytes are embedded
                // unchanged with DCTDecode, sized by the provider's pixel width and height.
                if (!imageResources.ContainsKey(image.SourcePath))
                {
                    var loaded = imageProvider.Load(image.SourcePath);
                    imageResources.Add(image.SourcePath, (Stream(
                        loaded.JpegData,
                        $"/Type /XObject /Subtype /Image /Width {loaded.PixelWidth} /Height {loaded.PixelHeight} " +
                        "/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode"), loaded));
                }
            }

            // BuildContent and the resource list below both name images Im1, Im2 and so on by
            // enumerating this same unchanged dictionary, so each name in the content stream
            // matches its XObject entry.
            var content = BuildContent(page, imageResources);
            // Latin-1 encodes one byte per character, matching Escape, which turns characters
            // above 255 into '?'.
            var contentId = Stream(Encoding.Latin1.GetBytes(content), string.Empty);
            var resources = imageResources.Count == 0
                ? string.Empty
                : "/XObject << " + string.Join(' ', imageResources.Select((pair, index) =>
                    $"/Im{index + 1} {pair.Value.Id} 0 R")) + " >>";
            // The MediaBox is the sheet size in points, and every page points /F1 at the single
            // shared font object.
            var width = Format(page.Size.WidthMillimeters * PointsPerMillimeter);
            var height = Format(page.Size.HeightMillimeters * PointsPerMillimeter);
            var pageId = Add($"<< /Type /Page /Parent {pages} 0 R /MediaBox [0 0 {width} {height}] " +
                             $"/Resources << /Font << /F1 {font} 0 R >> {resources} >> /Contents {contentId} 0 R >>");
            pageIds.Add(pageId);
        }

        objects[catalog - 1] = Encoding.Latin1.GetBytes($"<< /Type /Catalog /Pages {pages} 0 R >>");
        objects[pages - 1] = Encoding.Latin1.GetBytes($"<< /Type /Pages /Kids [{string.Join(' ', pageIds.Select(id => $"{id} 0 R"))}] " +
                                                      $"/Count {pageIds.Count} >>");
        // Info is added after all pages, so it takes the highest id; the creation time is UTC,
        // hence the trailing Z.
        var info = Add($"<< /Title ({Escape(title)}) /Author ({Escape(author)}) " +
                       "/Creator (TordaVel) /Producer (TordaVel Vector PDF Engine) " +
                       $"/CreationDate (D:{DateTime.UtcNow:yyyyMMddHHmmss}Z) >>");

        return Assemble(objects, catalog, info);

        // The returned id equals the list count right after appending, so object n always sits at
        // index n − 1.
        int Add(string value)
        {
            objects.Add(Encoding.Latin1.GetBytes(value));
            return objects.Count;
        }

        int Stream(byte[] value, string entries)
        {
            objects.Add(StreamObject(value, entries));
            return objects.Count;
        }
    }

    /// <summary>
    /// Each command is drawn inside its own q/Q save-restore pair, so its clip, colours, dash
    /// pattern and image transform never carry into the next command.
    /// </summary>
    private static string BuildContent(
        BlueprintVectorPage page,
        IReadOnlyDictionary<string, (int ObjectId, BlueprintRasterImage Image)> images)
    {
        var builder = new StringBuilder();
        // Same enumeration order as the page's /XObject list, so a path's name here matches its
        // resource entry.
        var imageNames = images.Keys.Select((path, index) => (path, name: $"Im{index + 1}")).ToDictionary(
            pair => pair.path,
            pair => pair.name,
            StringComparer.OrdinalIgnoreCase);
        foreach (var command in page.Commands)
        {
            builder.AppendLine("q");
            // re W n sets the clip to the rectangle without painting it; the y given is the
            // rectangle's bottom edge, flipped into PDF space.
            if (command.ClipBounds is { } clip)
            {
                var y = page.Size.HeightMillimeters - clip.BottomMillimeters;
                builder.Append(Format(clip.XMillimeters * PointsPerMillimeter)).Append(' ')
                    .Append(Format(y * PointsPerMillimeter)).Append(' ')
                    .Append(Format(clip.WidthMillimeters * PointsPerMillimeter)).Append(' ')
                    .Append(Format(clip.HeightMillimeters * PointsPerMillimeter)).AppendLine(" re W n");
            }

            switch (command)
            {
                case BlueprintLineCommand line:
                    SetLine(builder, line.Style);
                    Move(builder, line.Start, page.Size);
                    Line(builder, line.End, page.Size);
                    builder.AppendLine("S");
                    break;
                case BlueprintRectangleCommand rectangle:
                    SetLine(builder, rectangle.Style);
                    if (rectangle.Fill is { } fill)
                    {
                        SetFill(builder, fill);
                        Rectangle(builder, rectangle.Bounds, page.Size);
                        builder.AppendLine("B");
                    }
                    else
                    {
                        Rectangle(builder, rectangle.Bounds, page.Size);
                        builder.AppendLine("S");
                    }
                    break;
                case BlueprintCircleCommand circle:
                    SetLine(builder, circle.Style);
                    Circle(builder, circle.Center, circle.RadiusMillimeters, page.Size);
                    if (circle.Fill is { } circleFill)
                    {
                        SetFill(builder, circleFill);
                        builder.AppendLine("B");
                    }
                    else
                    {
                        builder.AppendLine("S");
                    }
                    break;
                case BlueprintTextCommand text:
                    SetFill(builder, text.Color);
                    var fontSize = text.TextHeightMillimeters * PointsPerMillimeter;
                    // In multi-line mode, carriage returns are dropped and lines split on line
                    // feeds; otherwise both become spaces so the text stays on one line.
                    var lines = text.AllowMultipleLines
                        ? text.Text.Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n')
                        : new[] { text.Text.Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal) };
                    for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
                    {
                        // Each baseline sits one text height below the previous one, the first one
                        // height below the top of the bounds. Example, on a 297 mm page with Y 10,
                        // Bottom 20 and height 4: the limit is 277, baselines 283 and 279 are
                        // drawn, and 275 stops the loop, so two lines print.
                        var lineY = page.Size.HeightMillimeters - text.Bounds.YMillimeters - (text.TextHeightMillimeters * (lineIndex + 1));
                        if (lineY < page.Size.HeightMillimeters - text.Bounds.BottomMillimeters)
                        {
                            break;
                        }

                        builder.Append("BT /F1 ").Append(Format(fontSize)).Append(" Tf ")
                            .Append(Format(text.Bounds.XMillimeters * PointsPerMillimeter)).Append(' ')
                            .Append(Format(lineY * PointsPerMillimeter)).Append(" Td (")
                            .Append(Escape(lines[lineIndex])).AppendLine(") Tj ET");
                    }
                    break;
                case BlueprintImageCommand image:
                    // The cm matrix scales the image's unit square to the bounds' size in points
                    // and moves it to the bottom-left corner before Do paints it.
                    var bottom = page.Size.HeightMillimeters - image.Bounds.BottomMillimeters;
                    builder.Append(Format(image.Bounds.WidthMillimeters * PointsPerMillimeter)).Append(" 0 0 ")
                        .Append(Format(image.Bounds.HeightMillimeters * PointsPerMillimeter)).Append(' ')
                        .Append(Format(image.Bounds.XMillimeters * PointsPerMillimeter)).Append(' ')
                        .Append(Format(bottom * PointsPerMillimeter)).Append(" cm /")
                        .Append(imageNames[image.SourcePath]).AppendLine(" Do");
                    break;
            }

            builder.AppendLine("Q");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Stroke width is in points, colour channels scale from 0–255 to 0–1 (128 becomes 0.502), and
    /// dash lengths are in points; any other pattern falls back to a solid line.
    /// </summary>
    private static void SetLine(StringBuilder builder, LineStyleDefinition style)
    {
        builder.Append(Format(style.WidthMillimeters * PointsPerMillimeter)).AppendLine(" w");
        builder.Append(Format(style.Color.Red / 255.0)).Append(' ')
            .Append(Format(style.Color.Green / 255.0)).Append(' ')
            .Append(Format(style.Color.Blue / 255.0)).AppendLine(" RG");
        builder.AppendLine(style.Pattern switch
        {
            BlueprintLinePattern.Dashed => "[6 3] 0 d",
            BlueprintLinePattern.Center => "[10 3 2 3] 0 d",
            BlueprintLinePattern.Phantom => "[10 3 2 3 2 3] 0 d",
            _ => "[] 0 d",
        });
    }

    /// <summary>
    /// Sets the non-stroking colour, which fills shapes and also colours text.
    /// </summary>
    private static void SetFill(StringBuilder builder, PrintColor color) =>
        builder.Append(Format(color.Red / 255.0)).Append(' ')
            .Append(Format(color.Green / 255.0)).Append(' ')
            .Append(Format(color.Blue / 255.0)).AppendLine(" rg");

    /// <summary>
    /// Sheet y grows downward from the top and PDF y grows upward from the bottom, hence page
    /// height minus y.
    /// </summary>
    private static void Move(StringBuilder builder, SheetPoint point, SheetSize page) =>
        builder.Append(Format(point.XMillimeters * PointsPerMillimeter)).Append(' ')
            .Append(Format((page.HeightMillimeters - point.YMillimeters) * PointsPerMillimeter)).AppendLine(" m");

    private static void Line(StringBuilder builder, SheetPoint point, SheetSize page) =>
        builder.Append(Format(point.XMillimeters * PointsPerMillimeter)).Append(' ')
            .Append(Format((page.HeightMillimeters - point.YMillimeters) * PointsPerMillimeter)).AppendLine(" l");

    /// <summary>
    /// PDF re takes the lower-left corner, so the rectangle's bottom edge is flipped; Bottom 50 mm
    /// on a 297 mm page gives 247 mm, written as 700.157.
    /// </summary>
    private static void Rectangle(StringBuilder builder, SheetRectangle rectangle, SheetSize page) =>
        builder.Append(Format(rectangle.XMillimeters * PointsPerMillimeter)).Append(' ')
            .Append(Format((page.HeightMillimeters - rectangle.BottomMillimeters) * PointsPerMillimeter)).Append(' ')
            .Append(Format(rectangle.WidthMillimeters * PointsPerMillimeter)).Append(' ')
            .Append(Format(rectangle.HeightMillimeters * PointsPerMillimeter)).AppendLine(" re");

    /// <summary>
    /// Builds a closed outline from four cubic curves, one per quarter, starting at the rightmost
    /// point and running counter-clockwise through top, left and bottom; k sets how far each
    /// control point sits along the tangent.
    /// </summary>
    private static void Circle(StringBuilder builder, SheetPoint center, double radiusMillimeters, SheetSize page)
    {
        const double control = 0.552284749831;
        var x = center.XMillimeters * PointsPerMillimeter;
        var y = (page.HeightMillimeters - center.YMillimeters) * PointsPerMillimeter;
        var radius = radiusMillimeters * PointsPerMillimeter;
        var k = radius * control;
        builder.Append(Format(x + radius)).Append(' ').Append(Format(y)).AppendLine(" m");
        builder.Append(Format(x + radius)).Append(' ').Append(Format(y + k)).Append(' ')
            .Append(Format(x + k)).Append(' ').Append(Format(y + radius)).Append(' ')
            .Append(Format(x)).Append(' ').Append(Format(y + radius)).AppendLine(" c");
        builder.Append(Format(x - k)).Append(' ').Append(Format(y + radius)).Append(' ')
            .Append(Format(x - radius)).Append(' ').Append(Format(y + k)).Append(' ')
            .Append(Format(x - radius)).Append(' ').Append(Format(y)).AppendLine(" c");
        builder.Append(Format(x - radius)).Append(' ').Append(Format(y - k)).Append(' ')
            .Append(Format(x - k)).Append(' ').Append(Format(y - radius)).Append(' ')
            .Append(Format(x)).Append(' ').Append(Format(y - radius)).AppendLine(" c");
        builder.Append(Format(x + k)).Append(' ').Append(Format(y - radius)).Append(' ')
            .Append(Format(x + radius)).Append(' ').Append(Format(y - k)).Append(' ')
            .Append(Format(x + radius)).Append(' ').Append(Format(y)).AppendLine(" c");
    }

    /// <summary>
    /// /Length must equal the exact byte count of the content, and any extra entries follow it
    /// inside the same dictionary.
    /// </summary>
    private static byte[] StreamObject(byte[] content, string dictionaryEntries)
    {
        var header = Encoding.ASCII.GetBytes($"<< /Length {content.Length} {dictionaryEntries} >>\nstream\n");
        var footer = Encoding.ASCII.GetBytes("\nendstream");
        return [.. header, .. content, .. footer];
    }

    /// <summary>
    /// The offsets list starts with a 0 for the free object 0, so entry i matches object i; each
    /// recorded offset is the position where that object's header begins.
    /// </summary>
    private static byte[] Assemble(IReadOnlyList<byte[]> objects, int catalogId, int infoId)
    {
        using var stream = new MemoryStream();
        Write(stream, "%PDF-1.7\n%âãÏÓ\n");
        var offsets = new List<long> { 0 };
        for (var index = 0; index < objects.Count; index++)
        {
            offsets.Add(stream.Position);
            Write(stream, $"{index + 1} 0 obj\n");
            stream.Write(objects[index]);
            Write(stream, "\nendobj\n");
        }

        var xrefOffset = stream.Position;
        // Each cross-reference line is a ten-digit offset, a five-digit generation and a marker,
        // 20 bytes with its newline; Size also counts object 0.
        Write(stream, $"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets.Skip(1))
        {
            Write(stream, $"{offset:0000000000} 00000 n \n");
        }

        // startxref gives the position of the xref keyword, recorded before the table was written.
        Write(stream, $"trailer\n<< /Size {objects.Count + 1} /Root {catalogId} 0 R /Info {infoId} 0 R >>\n" +
                      $"startxref\n{xrefOffset}\n%%EOF");
        return stream.ToArray();
    }

    private static void Write(Stream stream, string value) => stream.Write(Encoding.Latin1.GetBytes(value));
    /// <summary>
    /// Backslashes are doubled first, so the backslashes added before parentheses are not doubled
    /// again.
    /// </summary>
    private static string Escape(string value) => value
        .Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace("(", "\\(", StringComparison.Ordinal)
        .Replace(")", "\\)", StringComparison.Ordinal)
        .Select(character => character <= 255 ? character : '?')
        .Aggregate(new StringBuilder(), (builder, character) => builder.Append(character)).ToString();
    /// <summary>
    /// Invariant culture keeps a period as the decimal separator in every locale; at most three
    /// decimals, with trailing zeros dropped, so 12.50 becomes 12.5.
    /// </summary>
    private static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
