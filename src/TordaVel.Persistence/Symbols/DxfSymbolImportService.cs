/*
 * Turns a 2D DXF drawing into a SymbolDefinition whose vector primitives fit a metre-sized box
 * with its origin at the top-left and Y pointing down. DxfDocument.Parse first splits the text
 * into group-code/value pairs and collects the header unit code, the top-level entities and the
 * named blocks. AddEntity then walks every entity and converts lines, circles, arcs, polylines and
 * text into primitives, with INSERT references expanding block contents under a combined
 * DxfTransform. NormalizePrimitives then moves and scales the result to the requested or measured
 * size, and ImportString adds the anchor, source info and properties.
 */
using System.Globalization;
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Persistence.Symbols;

public sealed class DxfSymbolImportService : IDxfSymbolImportService
{
    /// <summary>
    /// Numbers and group codes are parsed with the invariant culture, so a decimal point is read
    /// the same way on every machine locale.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Number of segments used for a full 360-degree arc; shorter arcs get a proportional share,
    /// with a floor of four.
    /// </summary>
    private const int ArcSegments = 24;
    /// <summary>
    /// Stroke thickness given to every imported primitive, because no line weight is read from the
    /// DXF.
    /// </summary>
    private const double DefaultStrokeMeters = 0.01;

    /// <summary>
    /// Reads the whole file as text, then hands it to ImportString with the path recorded as the
    /// source; the token only cancels the file read.
    /// </summary>
    public async Task<SymbolDefinition> ImportAsync(
        string dxfPath,
        DxfSymbolImportOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dxfPath);
        string content = await File.ReadAllTextAsync(dxfPath, cancellationToken).ConfigureAwait(false);
        return ImportString(content, options, dxfPath);
    }

    /// <summary>
    /// Every listed argument check runs before any parsing, so a blank name or category fails
    /// without touching the DXF content.
    /// </summary>
    public SymbolDefinition ImportString(string dxfContent, DxfSymbolImportOptions options, string? sourcePath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dxfContent);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.Name);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.Category);

        DxfDocument document = DxfDocument.Parse(dxfContent);
        // Coordinates and radii are multiplied by this factor as they are read, so everything
        // after this point works in metres.
        double unitScale = UnitScaleMeters(document.InsertUnits);
        var primitives = new List<SymbolVectorPrimitive>();
        foreach (DxfEntity entity in document.Entities)
        {
            // Each top-level entity starts with the identity transform and depth zero; only INSERT
            // entities raise the depth.
            AddEntity(entity, document, unitScale, DxfTransform.Identity, primitives, recursionDepth: 0);
        }
        // Unsupported entity types are skipped silently, so a file holding only such entities ends
        // up here instead of producing an empty symbol.
        if (primitives.Count == 0)
            throw new InvalidDataException("DXF import did not find supported 2D entities.");

        NormalizedSymbol normalized = NormalizePrimitives(primitives, options);
        // Caller properties are copied into a case-insensitive dictionary, and SourceFormat is set
        // afterwards, so it overwrites any caller value with that key.
        var properties = new Dictionary<string, string>(options.Properties, StringComparer.OrdinalIgnoreCase)
        {
            ["SourceFormat"] = "DXF",
        };
        if (!string.IsNullOrWhiteSpace(sourcePath))
            properties["SourcePath"] = sourcePath;

        return new SymbolDefinition(
            Guid.NewGuid(),
            options.Name,
            options.Category,
            new SymbolDimensions(
                normalized.WidthMeters,
                normalized.DepthMeters,
                SymbolDefinitionUnit.Meter),
            AnchorPoint(
                normalized.WidthMeters,
                normalized.DepthMeters,
                options.InsertionAnchor),
            normalized.Primitives,
            new SymbolSourceInfo("DXF", sourcePath),
            properties);
    }

    /// <summary>
    /// Converts one entity to zero or one primitive, or recurses into a block for INSERT. Points
    /// pass through the accumulated transform, and degenerate shapes are dropped instead of
    /// throwing. Required coordinates that are missing throw from Double.
    /// </summary>
    private static void AddEntity(
        DxfEntity entity,
        DxfDocument document,
        double unitScale,
        DxfTransform transform,
        ICollection<SymbolVectorPrimitive> primitives,
        int recursionDepth)
    {
        string layer = Layer(entity);
        // Every primitive gets the same fixed style; the entity's colour is not read.
        var style = new SymbolPrimitiveStyle("#FFFFFFFF", strokeThicknessMeters: DefaultStrokeMeters);
        switch (entity.Type)
        {
            case "LINE":
                Point2D start = transform.Apply(Point(entity, 10, 20, unitScale));
                Point2D end = transform.Apply(Point(entity, 11, 21, unitScale));
                // A zero-length line, after transformation, is discarded; 1e-9 m is the tolerance.
                if (start.DistanceTo(end) > 1e-9)
                    primitives.Add(new SymbolVectorPrimitive(SymbolPrimitiveKind.Line, [start, end], layer, style));
                break;
            case "CIRCLE":
                Point2D center = transform.Apply(Point(entity, 10, 20, unitScale));
                // The radius is scaled by the mean of the absolute X and Y scales so the shape
                // stays a circle; for example, radius 1 under scales 2 and 1 becomes 1.5.
                double circleRadius = Math.Abs(Double(entity, 40) * unitScale * transform.AverageScale);
                if (circleRadius > 1e-9)
                    primitives.Add(new SymbolVectorPrimitive(
                        SymbolPrimitiveKind.Circle,
                        [center],
                        layer,
                        style,
                        radiusMeters: circleRadius));
                break;
            case "ARC":
                // The arc is flattened into points in its own coordinates first, and each point is
                // transformed afterwards, so a scaled or rotated insert moves the whole polyline.
                Point2D[] arcPoints = ArcPoints(entity, unitScale).Select(transform.Apply).ToArray();
                if (arcPoints.Length >= 2)
                    primitives.Add(new SymbolVectorPrimitive(SymbolPrimitiveKind.Polyline, arcPoints, layer, style));
                break;
            case "LWPOLYLINE":
                AddPolyline(entity, unitScale, transform, layer, style, primitives);
                break;
            case "POLYLINE":
                AddPolylineVertices(entity, unitScale, transform, layer, style, primitives);
                break;
            case "TEXT":
            case "MTEXT":
                // Only the first code-1 value is used; text that is empty or whitespace produces
                // nothing.
                string? text = Text(entity);
                if (!string.IsNullOrWhiteSpace(text))
                    primitives.Add(new SymbolVectorPrimitive(
                        SymbolPrimitiveKind.Text,
                        [transform.Apply(Point(entity, 10, 20, unitScale))],
                        layer,
                        style,
                        text: text));
                break;
            case "INSERT":
                ExpandInsert(entity, document, unitScale, transform, primitives, recursionDepth);
                break;
        }
    }

    /// <summary>
    /// Reads an LWPOLYLINE, whose vertices are stored as repeated 10 and 20 codes in file order.
    /// The nth X is paired with the nth Y, and extra values on the longer list are ignored. Fewer
    /// than two paired vertices add nothing.
    /// </summary>
    private static void AddPolyline(
        DxfEntity entity,
        double unitScale,
        DxfTransform transform,
        string layer,
        SymbolPrimitiveStyle style,
        ICollection<SymbolVectorPrimitive> primitives)
    {
        double[] xs = entity.Values(10).Select(value => ParseDouble(value) * unitScale).ToArray();
        double[] ys = entity.Values(20).Select(value => ParseDouble(value) * unitScale).ToArray();
        int count = Math.Min(xs.Length, ys.Length);
        if (count < 2)
            return;
        List<Point2D> points = Enumerable.Range(0, count)
            .Select(index => transform.Apply(new Point2D(xs[index], ys[index])))
            .ToList();
        // Group 70 holds flags; an odd value (bit 1 set) makes it a closed Polygon, while a
        // missing value counts as 0 and stays an open Polyline. For example, 1 gives Polygon and
        // 128 gives Polyline.
        bool closed = (int)Math.Round(OptionalDouble(entity, 70) ?? 0) % 2 == 1;
        primitives.Add(new SymbolVectorPrimitive(
            closed ? SymbolPrimitiveKind.Polygon : SymbolPrimitiveKind.Polyline,
            points,
            layer,
            style));
    }

    /// <summary>
    /// Reads an old-style POLYLINE whose points come from the VERTEX entities that ReadEntity
    /// attached; a vertex without codes 10 and 20 throws.
    /// </summary>
    private static void AddPolylineVertices(
        DxfEntity entity,
        double unitScale,
        DxfTransform transform,
        string layer,
        SymbolPrimitiveStyle style,
        ICollection<SymbolVectorPrimitive> primitives)
    {
        Point2D[] points = entity.Vertices
            .Select(vertex => transform.Apply(Point(vertex, 10, 20, unitScale)))
            .ToArray();
        if (points.Length < 2)
            return;
        bool closed = (int)Math.Round(OptionalDouble(entity, 70) ?? 0) % 2 == 1;
        primitives.Add(new SymbolVectorPrimitive(
            closed ? SymbolPrimitiveKind.Polygon : SymbolPrimitiveKind.Polyline,
            points,
            layer,
            style));
    }

    /// <summary>
    /// Expands an INSERT by finding the named block and re-running AddEntity on its entities with
    /// the insert's transform combined into the current one. A missing or unknown block name is
    /// ignored.
    /// </summary>
    private static void ExpandInsert(
        DxfEntity entity,
        DxfDocument document,
        double unitScale,
        DxfTransform transform,
        ICollection<SymbolVectorPrimitive> primitives,
        int recursionDepth)
    {
        // Top-level entities run at depth 0, so blocks nested up to six levels deep expand and
        // deeper ones are dropped; this also stops a block that inserts itself from recursing
        // forever.
        if (recursionDepth >= 6)
            return;
        string? name = Value(entity, 2);
        if (string.IsNullOrWhiteSpace(name) || !document.Blocks.TryGetValue(name, out DxfBlock? block))
            return;
        Point2D translation = Point(entity, 10, 20, unitScale);
        double scaleX = OptionalDouble(entity, 41) ?? 1;
        // When only X scale (41) is given, Y scale follows it, so a single value scales uniformly;
        // rotation (50) is in degrees.
        double scaleY = OptionalDouble(entity, 42) ?? scaleX;
        double rotation = (OptionalDouble(entity, 50) ?? 0) * Math.PI / 180;
        // The block base point is scaled and rotated like block content and then subtracted, so it
        // lands exactly on the insertion point. Example with unit scale 1: base (1,0), scale 2, no
        // rotation and insertion (10,5) give offset (2,0) and translation (8,5), and block point
        // (1,0) maps to (10,5).
        Point2D baseOffset = new Point2D(
            block.BasePoint.X * unitScale * scaleX,
            block.BasePoint.Y * unitScale * scaleY).Rotate(rotation);
        DxfTransform insertTransform = transform.Combine(new DxfTransform(
            translation.X - baseOffset.X,
            translation.Y - baseOffset.Y,
            scaleX,
            scaleY,
            rotation));
        foreach (DxfEntity child in block.Entities)
        {
            AddEntity(child, document, unitScale, insertTransform, primitives, recursionDepth + 1);
        }
    }

    /// <summary>
    /// Samples the arc counter-clockwise from its start angle (50) to its end angle (51), in
    /// degrees, returning segments+1 points that include both ends. A near-zero radius returns no
    /// points, and AddEntity then drops the arc.
    /// </summary>
    private static IReadOnlyList<Point2D> ArcPoints(DxfEntity entity, double unitScale)
    {
        Point2D center = Point(entity, 10, 20, unitScale);
        double radius = Math.Abs(Double(entity, 40) * unitScale);
        if (radius <= 1e-9)
            return Array.Empty<Point2D>();
        double start = Double(entity, 50);
        double end = Double(entity, 51);
        // An end angle below the start wraps through 360; for example, 350 to 10 becomes 350 to
        // 370, a 20-degree span.
        if (end < start)
            end += 360;
        // The span is at least one degree, so equal start and end angles give a tiny arc.
        double span = Math.Max(1, end - start);
        // For example, a 90-degree span gives ceil(24*90/360)=6 segments, while the 20-degree span
        // above gives 2, which is raised to the minimum of 4.
        int segments = Math.Clamp((int)Math.Ceiling(ArcSegments * span / 360), 4, ArcSegments);
        return Enumerable.Range(0, segments + 1)
            .Select(index =>
            {
                double angle = (start + (span * index / segments)) * Math.PI / 180;
                return new Point2D(
                    center.X + Math.Cos(angle) * radius,
                    center.Y + Math.Sin(angle) * radius);
            })
            .ToArray();
    }

    /// <summary>
    /// Fits all primitives into the symbol frame. The union of their bounds is scaled independently
    /// on each axis to the requested width and depth, or kept at its natural size when a value is
    /// absent. ImportString guarantees a non-empty list, so Aggregate has input.
    /// </summary>
    private static NormalizedSymbol NormalizePrimitives(
        IReadOnlyCollection<SymbolVectorPrimitive> primitives,
        DxfSymbolImportOptions options)
    {
        BoundingBox bounds = primitives
            .Select(BoundsOf)
            .Aggregate((left, right) => left.Union(right));
        // The 1e-9 floor keeps the scale division finite when the drawing has no extent on an
        // axis, such as a single vertical line.
        double rawWidth = Math.Max(bounds.Width, 1e-9);
        double rawDepth = Math.Max(bounds.Height, 1e-9);
        double width = options.WidthMeters ?? rawWidth;
        double depth = options.DepthMeters ?? rawDepth;
        if (!double.IsFinite(width) || width <= 0)
            throw new ArgumentException("WidthMeters must be a positive number.");
        if (!double.IsFinite(depth) || depth <= 0)
            throw new ArgumentException("DepthMeters must be a positive number.");
        // For example, bounds from (2,1) to (6,4) with WidthMeters 2 and no DepthMeters give
        // scaleX 0.5 and scaleY 1.
        double scaleX = width / rawWidth;
        double scaleY = depth / rawDepth;
        // DXF's Y axis points up while the symbol frame's points down from the top-left corner, so
        // Y is measured down from the drawing's top edge.
        SymbolVectorPrimitive[] normalized = primitives
            .Select(primitive => TransformPrimitive(primitive, new Point2D(bounds.Minimum.X, bounds.Maximum.Y), scaleX, scaleY))
            .ToArray();
        return new NormalizedSymbol(normalized, width, depth);
    }

    /// <summary>
    /// Maps a point to the top-left frame. With the example origin (2,4) and scales 0.5 and 1,
    /// point (6,1) becomes (2,3). Radius uses the mean of the two absolute scales, the same rule
    /// DxfTransform.AverageScale applies to circles.
    /// </summary>
    private static SymbolVectorPrimitive TransformPrimitive(
        SymbolVectorPrimitive primitive,
        Point2D origin,
        double scaleX,
        double scaleY)
    {
        Point2D[] points = primitive.Points
            .Select(point => new Point2D((point.X - origin.X) * scaleX, (origin.Y - point.Y) * scaleY))
            .ToArray();
        double geometricScale = (Math.Abs(scaleX) + Math.Abs(scaleY)) / 2;
        return new SymbolVectorPrimitive(
            primitive.Kind,
            points,
            primitive.Layer,
            primitive.Style,
            primitive.WidthMeters * scaleX,
            primitive.HeightMeters * scaleY,
            primitive.RadiusMeters * geometricScale,
            primitive.Text,
            primitive.PathData);
    }

    /// <summary>
    /// Every primitive built here has at least one point, so Min and Max have input. A circle adds
    /// the corners of its enclosing square; text counts only as its insertion point.
    /// </summary>
    private static BoundingBox BoundsOf(SymbolVectorPrimitive primitive)
    {
        var points = primitive.Points.ToList();
        if (primitive.Kind == SymbolPrimitiveKind.Circle && primitive.Points.Count > 0)
        {
            Point2D center = primitive.Points[0];
            points.Add(new Point2D(center.X - primitive.RadiusMeters, center.Y - primitive.RadiusMeters));
            points.Add(new Point2D(center.X + primitive.RadiusMeters, center.Y + primitive.RadiusMeters));
        }
        return new BoundingBox(
            new Point2D(points.Min(point => point.X), points.Min(point => point.Y)),
            new Point2D(points.Max(point => point.X), points.Max(point => point.Y)));
    }

    /// <summary>
    /// Anchors are in the Y-down frame, so the bottom edge has Y equal to depth; any anchor not
    /// listed falls back to the centre.
    /// </summary>
    private static Point2D AnchorPoint(double width, double depth, PointAnchor anchor) => anchor switch
    {
        PointAnchor.BottomCenter => new Point2D(width / 2, depth),
        PointAnchor.TopLeft => new Point2D(0, 0),
        PointAnchor.BottomLeft => new Point2D(0, depth),
        _ => new Point2D(width / 2, depth / 2)
    };

    private static Point2D Point(DxfEntity entity, int xCode, int yCode, double unitScale) =>
        new(Double(entity, xCode) * unitScale, Double(entity, yCode) * unitScale);

    /// <summary>
    /// Group 8 is the layer name; entities without one are put on "Default".
    /// </summary>
    private static string Layer(DxfEntity entity) => Value(entity, 8) ?? "Default";

    /// <summary>
    /// The MTEXT paragraph marker \P becomes the platform newline.
    /// </summary>
    private static string? Text(DxfEntity entity) => Value(entity, 1)?.Replace(@"\P", Environment.NewLine, StringComparison.Ordinal);

    /// <summary>
    /// Used for values the entity type requires; a missing code throws with the entity type and
    /// code in the message.
    /// </summary>
    private static double Double(DxfEntity entity, int code) =>
        OptionalDouble(entity, code)
        ?? throw new InvalidDataException($"DXF {entity.Type} entity is missing group code {code}.");

    /// <summary>
    /// Returns null only when the code is absent; a present but unparsable value still throws.
    /// </summary>
    private static double? OptionalDouble(DxfEntity entity, int code)
    {
        string? value = Value(entity, code);
        return value is null ? null : ParseDouble(value);
    }

    /// <summary>
    /// Takes the first occurrence only, in file order.
    /// </summary>
    private static string? Value(DxfEntity entity, int code) =>
        entity.Values(code).FirstOrDefault();

    /// <summary>
    /// Surrounding whitespace is allowed, but NaN and infinities are rejected, so later geometry
    /// never sees non-finite input.
    /// </summary>
    private static double ParseDouble(string value)
    {
        if (!double.TryParse(value.Trim(), NumberStyles.Float, Invariant, out double number)
            || !double.IsFinite(number))
            throw new InvalidDataException($"DXF numeric value '{value}' is invalid.");
        return number;
    }

    /// <summary>
    /// Maps the $INSUNITS code to metres per drawing unit: inches, feet, millimetres, centimetres
    /// and metres. A missing header value or any other code is treated as metres.
    /// </summary>
    private static double UnitScaleMeters(int? insertUnits) => insertUnits switch
    {
        1 => 0.0254,
        2 => 0.3048,
        4 => 0.001,
        5 => 0.01,
        6 => 1,
        _ => 1
    };

    private sealed record NormalizedSymbol(
        IReadOnlyList<SymbolVectorPrimitive> Primitives,
        double WidthMeters,
        double DepthMeters);

    private sealed record DxfPair(int Code, string Value);

    private sealed record DxfEntity(
        string Type,
        IReadOnlyList<DxfPair> Groups,
        IReadOnlyList<DxfEntity> Vertices)
    {
        /// <summary>
        /// Returns every value for the code in file order, which LWPOLYLINE relies on to keep its
        /// vertices ordered.
        /// </summary>
        public IEnumerable<string> Values(int code) => Groups
            .Where(group => group.Code == code)
            .Select(group => group.Value);
    }

    private sealed record DxfBlock(
        string Name,
        Point2D BasePoint,
        IReadOnlyList<DxfEntity> Entities);

    private sealed record DxfDocument(
        int? InsertUnits,
        IReadOnlyList<DxfEntity> Entities,
        IReadOnlyDictionary<string, DxfBlock> Blocks)
    {
        /// <summary>
        /// Scans the pair list for 0/SECTION markers, reads the section name from the following
        /// code-2 pair, and dispatches by name. Each reader leaves index after its ENDSEC. Entities
        /// from repeated ENTITIES sections are appended, and a later block with the same
        /// case-insensitive name replaces an earlier one.
        /// </summary>
        public static DxfDocument Parse(string content)
        {
            DxfPair[] pairs = ParsePairs(content).ToArray();
            if (pairs.Length == 0)
                throw new InvalidDataException("DXF file is empty.");
            int? insertUnits = null;
            var entities = new List<DxfEntity>();
            var blocks = new Dictionary<string, DxfBlock>(StringComparer.OrdinalIgnoreCase);
            int index = 0;
            while (index < pairs.Length)
            {
                if (!Is(pairs[index], 0, "SECTION"))
                {
                    index++;
                    continue;
                }
                index++;
                string sectionName = index < pairs.Length && pairs[index].Code == 2
                    ? pairs[index++].Value.Trim().ToUpperInvariant()
                    : string.Empty;
                switch (sectionName)
                {
                    case "HEADER":
                        insertUnits = ReadHeader(pairs, ref index);
                        break;
                    case "ENTITIES":
                        entities.AddRange(ReadEntitySection(pairs, ref index));
                        break;
                    case "BLOCKS":
                        foreach (DxfBlock block in ReadBlocks(pairs, ref index))
                        {
                            blocks[block.Name] = block;
                        }
                        break;
                    default:
                        SkipSection(pairs, ref index);
                        break;
                }
            }
            return new DxfDocument(insertUnits, entities, blocks);
        }

        /// <summary>
        /// A DXF file alternates a group-code line with a value line. Line endings are normalised
        /// first so each pair is two consecutive lines. A trailing unpaired line is dropped, and
        /// values keep their leading spaces.
        /// </summary>
        private static IReadOnlyList<DxfPair> ParsePairs(string content)
        {
            string[] lines = content
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n')
                .Split('\n');
            var pairs = new List<DxfPair>();
            for (int index = 0; index + 1 < lines.Length; index += 2)
            {
                if (!int.TryParse(lines[index].Trim(), NumberStyles.Integer, Invariant, out int code))
                    throw new InvalidDataException($"DXF group code '{lines[index]}' is invalid.");
                pairs.Add(new DxfPair(code, lines[index + 1].TrimEnd()));
            }
            return pairs;
        }

        /// <summary>
        /// Looks for the $INSUNITS variable (code 9) followed by its value in a code-70 pair; if it
        /// appears more than once, the last occurrence wins.
        /// </summary>
        private static int? ReadHeader(IReadOnlyList<DxfPair> pairs, ref int index)
        {
            int? insertUnits = null;
            while (index < pairs.Count && !Is(pairs[index], 0, "ENDSEC"))
            {
                if (pairs[index].Code == 9
                    && pairs[index].Value.Equals("$INSUNITS", StringComparison.OrdinalIgnoreCase)
                    && ++index < pairs.Count
                    && pairs[index].Code == 70
                    && int.TryParse(pairs[index].Value.Trim(), out int units))
                    insertUnits = units;
                index++;
            }
            SkipEndSection(pairs, ref index);
            return insertUnits;
        }

        /// <summary>
        /// Pairs before the first code-0 marker are skipped; each code-0 pair starts an entity that
        /// ReadEntity consumes up to the next code-0 pair.
        /// </summary>
        private static IReadOnlyList<DxfEntity> ReadEntitySection(IReadOnlyList<DxfPair> pairs, ref int index)
        {
            var entities = new List<DxfEntity>();
            while (index < pairs.Count && !Is(pairs[index], 0, "ENDSEC"))
            {
                if (pairs[index].Code != 0)
                {
                    index++;
                    continue;
                }
                entities.Add(ReadEntity(pairs, ref index));
            }
            SkipEndSection(pairs, ref index);
            return entities;
        }

        /// <summary>
        /// Each BLOCK header pair opens a block. Its name comes from code 2 and its base point from
        /// codes 10 and 20, defaulting to the origin. Entities are collected until ENDBLK, whose
        /// pair is then consumed, and nameless blocks are skipped whole.
        /// </summary>
        private static IReadOnlyList<DxfBlock> ReadBlocks(IReadOnlyList<DxfPair> pairs, ref int index)
        {
            var blocks = new List<DxfBlock>();
            while (index < pairs.Count && !Is(pairs[index], 0, "ENDSEC"))
            {
                if (!Is(pairs[index], 0, "BLOCK"))
                {
                    index++;
                    continue;
                }
                DxfEntity blockEntity = ReadEntity(pairs, ref index);
                string? name = blockEntity.Values(2).FirstOrDefault();
                if (string.IsNullOrWhiteSpace(name))
                {
                    SkipUntil(pairs, ref index, "ENDBLK");
                    continue;
                }
                var basePoint = new Point2D(
                    OptionalHeaderDouble(blockEntity, 10) ?? 0,
                    OptionalHeaderDouble(blockEntity, 20) ?? 0);
                var entities = new List<DxfEntity>();
                while (index < pairs.Count && !Is(pairs[index], 0, "ENDBLK") && !Is(pairs[index], 0, "ENDSEC"))
                {
                    if (pairs[index].Code != 0)
                    {
                        index++;
                        continue;
                    }
                    entities.Add(ReadEntity(pairs, ref index));
                }
                SkipUntil(pairs, ref index, "ENDBLK");
                blocks.Add(new DxfBlock(name, basePoint, entities));
            }
            SkipEndSection(pairs, ref index);
            return blocks;
        }

        /// <summary>
        /// Expects index on the entity's code-0 type pair and leaves it on the next code-0 pair. A
        /// POLYLINE also consumes its following VERTEX entities and the closing SEQEND, storing the
        /// vertices as child entities.
        /// </summary>
        private static DxfEntity ReadEntity(IReadOnlyList<DxfPair> pairs, ref int index)
        {
            string type = pairs[index].Value.Trim().ToUpperInvariant();
            index++;
            var groups = new List<DxfPair>();
            var vertices = new List<DxfEntity>();
            while (index < pairs.Count && pairs[index].Code != 0)
                groups.Add(pairs[index++]);
            if (type == "POLYLINE")
            {
                while (index < pairs.Count && !Is(pairs[index], 0, "SEQEND"))
                {
                    if (Is(pairs[index], 0, "VERTEX"))
                        vertices.Add(ReadEntity(pairs, ref index));
                    else if (pairs[index].Code == 0)
                        break;
                    else
                        index++;
                }
                if (index < pairs.Count && Is(pairs[index], 0, "SEQEND"))
                    index++;
            }
            return new DxfEntity(type, groups, vertices);
        }

        private static void SkipSection(IReadOnlyList<DxfPair> pairs, ref int index)
        {
            while (index < pairs.Count && !Is(pairs[index], 0, "ENDSEC"))
                index++;
            SkipEndSection(pairs, ref index);
        }

        private static void SkipEndSection(IReadOnlyList<DxfPair> pairs, ref int index)
        {
            if (index < pairs.Count && Is(pairs[index], 0, "ENDSEC"))
                index++;
        }

        /// <summary>
        /// Moves index just past the next matching marker, or to the end if there is none.
        /// </summary>
        private static void SkipUntil(IReadOnlyList<DxfPair> pairs, ref int index, string marker)
        {
            while (index < pairs.Count && !Is(pairs[index], 0, marker))
                index++;
            if (index < pairs.Count)
                index++;
        }

        private static double? OptionalHeaderDouble(DxfEntity entity, int code)
        {
            string? value = entity.Values(code).FirstOrDefault();
            return value is null ? null : ParseDouble(value);
        }

        /// <summary>
        /// Section and entity markers are matched ignoring case and surrounding whitespace.
        /// </summary>
        private static bool Is(DxfPair pair, int code, string value) =>
            pair.Code == code && pair.Value.Trim().Equals(value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps local block coordinates to drawing coordinates, in metres.
    /// </summary>
    private readonly record struct DxfTransform(
        double TranslateX,
        double TranslateY,
        double ScaleX,
        double ScaleY,
        double RotationRadians)
    {
        public static DxfTransform Identity { get; } = new(0, 0, 1, 1, 0);
        public double AverageScale => (Math.Abs(ScaleX) + Math.Abs(ScaleY)) / 2;

        /// <summary>
        /// Applies scaling first, then the rotation in radians through Point2D.Rotate, then the
        /// translation.
        /// </summary>
        public Point2D Apply(Point2D point)
        {
            Point2D scaled = new(point.X * ScaleX, point.Y * ScaleY);
            Point2D rotated = scaled.Rotate(RotationRadians);
            return new Point2D(rotated.X + TranslateX, rotated.Y + TranslateY);
        }

        /// <summary>
        /// The result applies the child first and this transform second. The child's translation is
        /// pushed through this transform, scales multiply per axis, and rotations add.
        /// </summary>
        public DxfTransform Combine(DxfTransform child)
        {
            Point2D translation = Apply(new Point2D(child.TranslateX, child.TranslateY));
            return new DxfTransform(
                translation.X,
                translation.Y,
                ScaleX * child.ScaleX,
                ScaleY * child.ScaleY,
                RotationRadians + child.RotationRadians);
        }
    }
}
