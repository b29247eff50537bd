/*
 * Infers a structural role, gravity loads, supports, spans and orientation for every element of a
 * building model, choosing a classifier by element type. Classify builds an id lookup of all
 * elements and walks them in Guid order. Each element either keeps its user-defined analysis or
 * goes to a per-type classifier, and the floor and roof classifiers add to one shared findings
 * list when no support is documented. Supports come from each element's SupportedBy connections,
 * resolved against the same lookup. Loads and spans come from the analysis profile and the element
 * bounds.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

public sealed record StructuralClassificationResult(
    StructuralAnalysisProfile Profile,
    IReadOnlyDictionary<Guid, StructuralElementClassification> Classifications,
    IReadOnlyList<StructuralAnalysisFinding> Findings)
{
    /// <summary>
    /// For a result built by Classify this reads a Dictionary directly, so an id that was not in
    /// the classified document throws KeyNotFoundException.
    /// </summary>
    public StructuralElementClassification this[Guid elementId] => Classifications[elementId];
}

public sealed class StructuralClassificationService
{
    /// <summary>
    /// Serves as the lower bound for spans and as the threshold for a spacing to count as positive,
    /// so a zero-sized bound never produces a zero span.
    /// </summary>
    private const double Epsilon = 1e-9;

    public StructuralClassificationResult Classify(BuildingModelDocument document)
    {
        return Classify(document, StructuralClassificationOptions.Default);
    }

    public StructuralClassificationResult Classify(BuildingModelDocument document, StructuralClassificationOptions options)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.Profile);

        // ToDictionary throws if two elements share an Id, so duplicates fail the whole run; the
        // lookup also limits support resolution to elements of this document.
        var elements = document.Elements.ToDictionary(element => element.Id);
        var findings = new List<StructuralAnalysisFinding>();
        var results = new Dictionary<Guid, StructuralElementClassification>();
        // Ordering by Id makes findings come out in the same order on every run over the same
        // document.
        foreach (var element in elements.Values.OrderBy(element => element.Id))
        {
            var existing = element.StructuralProperties.AnalysisData;
            // An analysis is kept only when the option is on, the data is marked user-defined and
            // it names a role, so a user-defined entry with an Unknown role is reclassified;
            // preserved elements never add findings, even without supports.
            if (options.PreserveUserDefinedAnalysisData
                && existing.DataSource == StructuralDataSource.UserDefined
                && existing.MemberRole != StructuralMemberRole.Unknown)
            {
                results[element.Id] = new StructuralElementClassification(
                    element.Id,
                    existing,
                    "Existing user-defined structural classification was preserved.");
                continue;
            }

            results[element.Id] = ClassifyElement(element, elements, options.Profile, findings);
        }

        return new StructuralClassificationResult(options.Profile, results, findings);
    }

    private static StructuralElementClassification ClassifyElement(
        BuildingElement element,
        IReadOnlyDictionary<Guid, BuildingElement> elements,
        StructuralAnalysisProfile profile,
        List<StructuralAnalysisFinding> findings)
    {
        // Patterns are tested top to bottom; any other element type gets an Unknown role with a
        // note naming its runtime type and no loads, supports or spans.
        return element switch
        {
            Wall wall => ClassifyWall(wall, elements, profile),
            FloorElement floor => ClassifyFloor(floor, elements, profile, findings),
            RoofElement roof => ClassifyRoof(roof, elements, profile, findings),
            FoundationElement foundation => ClassifyFoundation(foundation, profile),
            WallOpening opening => ClassifyOpening(opening),
            _ => new StructuralElementClassification(
                element.Id,
                new StructuralAnalysisData(
                    StructuralMemberRole.Unknown,
                    StructuralDataSource.Inferred,
                    notes: $"No structural classifier is registered for {element.GetType().Name}."),
                "Element type has no passive structural classification yet.")
        };
    }

    private static StructuralElementClassification ClassifyWall(
        Wall wall,
        IReadOnlyDictionary<Guid, BuildingElement> elements,
        StructuralAnalysisProfile profile)
    {
        // Exterior walls count as bearing even when not flagged load-bearing, so they get the
        // bearing role and a load.
        var bearing = wall.IsLoadBearing || wall.IsExteriorWall;
        // Atan2 gives the center-line direction in radians between -π and π; for example, start
        // (0,0) and end (0,3) give π/2.
        var wallAngle = Math.Atan2(wall.Geometry.CenterLine.End.Y - wall.Geometry.CenterLine.Start.Y, wall.Geometry.CenterLine.End.X - wall.Geometry.CenterLine.Start.X);
        var supports = SupportedConnections(wall, elements);
        // A bearing wall carries one dead line load whose magnitude is its design load, or 0 when
        // none is set, spread over the wall length; a non-bearing wall carries none.
        var loads = bearing
            ? [
                new StructuralLoad(
                    Guid.NewGuid(),
                    StructuralLoadKind.Dead,
                    StructuralLoadDirection.GravityDown,
                    wall.StructuralProperties.DesignLoadKilonewtons ?? 0d,
                    "Inferred wall line load",
                    tributaryLengthMeters: wall.Length)
            ]
            : Array.Empty<StructuralLoad>();
        // The first angle is the wall normal, the center-line angle plus a quarter turn,
        // normalized, so π/2 becomes π; the second is the center-line angle itself.
        var analysis = new StructuralAnalysisData(
            bearing ? StructuralMemberRole.BearingWall : StructuralMemberRole.NonBearingPartition,
            StructuralDataSource.Inferred,
            loads,
            supports,
            null,
            null,
            null,
            NormalizeRadians(wallAngle + Math.PI / 2),
            wallAngle,
            notes: wall.IsExteriorWall ? "Exterior walls are inferred as bearing candidates until reviewed." : "Wall structural role inferred from load-bearing flag.");
        return new StructuralElementClassification(
            wall.Id,
            analysis,
            bearing ? "Wall is load-bearing or tagged exterior." : "Wall is not tagged as load-bearing or exterior.");
    }

    private static StructuralElementClassification ClassifyFloor(
        FloorElement floor,
        IReadOnlyDictionary<Guid, BuildingElement> elements,
        StructuralAnalysisProfile profile,
        List<StructuralAnalysisFinding> findings)
    {
        var isSlab = floor.Specification.SystemType == FloorSystemType.Slab;
        var role = isSlab ? StructuralMemberRole.Slab : StructuralMemberRole.FloorJoist;
        // Slabs get no joist spacing; a framed floor uses its assembly spacing when finite and
        // above Epsilon, otherwise the profile default, so 0 or NaN falls back.
        var spacing = isSlab ? (double?)null : PositiveOrDefault(floor.Specification.JoistSpacingMeters, profile.DefaultJoistSpacingMeters);
        // Uses the shorter plan dimension: bounds 6 m by 4 m give a 4 m span.
        var span = ShortSpan(floor.Geometry.Bounds);
        var supports = SupportedConnections(floor, elements);
        // Only framed floors raise the missing-support recommendation, and the finding does not
        // stop classification.
        if (!isSlab && supports.Count == 0)
        {
            findings.Add(new StructuralAnalysisFinding(
                StructuralAnalysisSeverity.Recommendation,
                "STRUCT-FLOOR-SUPPORT-UNKNOWN",
                $"Floor '{floor.Name}' has no documented support relationship.",
                floor.Id,
                "Attach the floor to supporting walls, beams, or foundation elements before structural review."));
        }

        var analysis = new StructuralAnalysisData(
            role,
            StructuralDataSource.Inferred,
            [
                AreaLoad("Inferred floor dead load", StructuralLoadKind.Dead, floor.AreaSquareMeters, profile.FloorDeadLoadKilopascals),
                AreaLoad("Inferred floor live load", StructuralLoadKind.Live, floor.AreaSquareMeters, profile.FloorLiveLoadKilopascals)
            ],
            supports,
            isSlab
                ? []
                : [new StructuralSpan(Guid.NewGuid(), "Inferred floor framing span", span, StructuralMemberRole.FloorJoist, spacingMeters: spacing)],
            null,
            null,
            null,
            floor.Geometry.Bounds.Width >= floor.Geometry.Bounds.Depth ? 0d : Math.PI / 2,
            notes: isSlab ? "Slab floor classified as a slab support surface." : "Framed floor classified using assembly system type and joist spacing.");
        return new StructuralElementClassification(floor.Id, analysis, "Floor classification inferred from floor assembly system type.");
    }

    private static StructuralElementClassification ClassifyRoof(
        RoofElement roof,
        IReadOnlyDictionary<Guid, BuildingElement> elements,
        StructuralAnalysisProfile profile,
        List<StructuralAnalysisFinding> findings)
    {
        var supports = SupportedConnections(roof, elements);
        // Unlike floors, a roof of any system type gets this recommendation when no wall or
        // foundation support resolves.
        if (supports.Count == 0)
        {
            findings.Add(new StructuralAnalysisFinding(
                StructuralAnalysisSeverity.Recommendation,
                "STRUCT-ROOF-SUPPORT-UNKNOWN",
                $"Roof '{roof.Name}' has no documented supporting walls.",
                roof.Id,
                "Attach the roof to exterior host walls or document an engineered independent support system."));
        }
        var loads = new List<StructuralLoad>
        {
            AreaLoad("Inferred roof dead load", StructuralLoadKind.Dead, roof.AreaSquareMeters, profile.RoofDeadLoadKilopascals),
            AreaLoad("Inferred roof live load", StructuralLoadKind.Live, roof.AreaSquareMeters, profile.RoofLiveLoadKilopascals)
        };
        // Snow is added only when the profile defines a snow pressure; otherwise the roof carries
        // only dead and live loads.
        if (profile.SnowLoadKilopascals is { } snowLoad)
        {
            loads.Add(AreaLoad("Inferred roof snow load", StructuralLoadKind.Snow, roof.AreaSquareMeters, snowLoad));
        }

        // Rafter spacing passes through as given, with no profile fallback, while the span is the
        // shorter plan dimension, as for floors.
        var analysis = new StructuralAnalysisData(
            StructuralMemberRole.RoofRafter,
            StructuralDataSource.Inferred,
            loads,
            supports,
            [new StructuralSpan(Guid.NewGuid(), "Inferred roof framing span", ShortSpan(roof.Geometry.Bounds), StructuralMemberRole.RoofRafter, spacingMeters: roof.Specification.RafterSpacingMeters)],
            null,
            null,
            null,
            roof.Geometry.Bounds.Width >= roof.Geometry.Bounds.Depth ? 0d : Math.PI / 2,
            notes: $"Roof classified as {roof.Specification.SystemType} rafter framing.");
        return new StructuralElementClassification(roof.Id, analysis, "Roof classification inferred from roof assembly.");
    }

    private static StructuralElementClassification ClassifyFoundation(FoundationElement foundation, StructuralAnalysisProfile profile)
    {
        // A slab foundation maps to Slab for its role and SlabOnGrade for its support kind; every
        // other system type is a generic foundation member.
        var role = foundation.Specification.SystemType == FoundationSystemType.Slab
            ? StructuralMemberRole.Slab
            : StructuralMemberRole.FoundationSupport;
        // A profile soil capacity is written into the description with at most two decimals: 150
        // gives "150", 143.456 gives "143.46".
        var bearing = profile.SoilBearingCapacityKilopascals is { } capacity
            ? $"Soil bearing support ({capacity:0.##} kPa assumed)"
            : "Soil bearing support";
        // A foundation always gets exactly one soil support and no loads or spans, and its
        // connections are not read.
        var analysis = new StructuralAnalysisData(
            role,
            StructuralDataSource.Inferred,
            supports: [
                new StructuralSupport(Guid.NewGuid(), foundation.Specification.SystemType == FoundationSystemType.Slab ? StructuralSupportKind.SlabOnGrade : StructuralSupportKind.Foundation, bearing)
            ],
            notes: $"Foundation classified from {foundation.Specification.SystemType} assembly.");
        return new StructuralElementClassification(foundation.Id, analysis, "Foundation classification inferred from foundation assembly system type.");
    }

    private static StructuralElementClassification ClassifyOpening(WallOpening opening)
    {
        // The header span is the cut width; no loads or supports are attached, and the opening's
        // own connections are ignored.
        var analysis = new StructuralAnalysisData(
            StructuralMemberRole.Header,
            StructuralDataSource.Inferred,
            spans: [new StructuralSpan(Guid.NewGuid(), "Inferred opening header span", opening.Geometry.Cut.WidthMeters, StructuralMemberRole.Header)],
            notes: "Wall openings are inferred to require a header or engineered opening support.");
        return new StructuralElementClassification(opening.Id, analysis, "Opening classified as a header span requirement.");
    }

    private static IReadOnlyCollection<StructuralSupport> SupportedConnections(
        BuildingElement element,
        IReadOnlyDictionary<Guid, BuildingElement> elements)
    {
        // Keeps SupportedBy connections whose target is in the lookup and is a wall or foundation;
        // other targets, such as a floor on a floor, are dropped silently, which can leave the
        // list empty and trigger a finding. Each support gets a fresh Guid, so its ids differ
        // between runs.
        return element.ConnectedElements
            .Where(connection => connection.Kind == ConnectionKind.SupportedBy
                && elements.ContainsKey(connection.TargetElementId))
            .Select(connection => (connection, target: elements[connection.TargetElementId], kind: SupportKind(elements[connection.TargetElementId])))
            .Where(candidate => candidate.kind != StructuralSupportKind.Unknown)
            .Select(candidate => new StructuralSupport(
                Guid.NewGuid(),
                candidate.kind,
                $"Supported by {candidate.target.Name}",
                candidate.connection.TargetElementId))
            .ToArray();
    }

    /// <summary>
    /// Any wall counts as a bearing-wall support here, whatever its load-bearing flag says.
    /// </summary>
    private static StructuralSupportKind SupportKind(BuildingElement element)
    {
        return element switch
        {
            Wall => StructuralSupportKind.BearingWall,
            FoundationElement { Specification.SystemType: FoundationSystemType.Slab } => StructuralSupportKind.SlabOnGrade,
            FoundationElement => StructuralSupportKind.Foundation,
            _ => StructuralSupportKind.Unknown
        };
    }

    /// <summary>
    /// Magnitude is area times pressure, kPa times m² giving kN, clamped at zero, so a negative
    /// product gives a 0 load.
    /// </summary>
    private static StructuralLoad AreaLoad(string name, StructuralLoadKind kind, double areaSquareMeters, double loadKilopascals)
    {
        return new StructuralLoad(
            Guid.NewGuid(),
            kind,
            StructuralLoadDirection.GravityDown,
            Math.Max(0d, areaSquareMeters * loadKilopascals),
            name,
            tributaryAreaSquareMeters: areaSquareMeters);
    }

    private static double ShortSpan(Bounds3D bounds)
    {
        // The clamp keeps a span positive when a bound is zero or negative.
        return Math.Max(Epsilon, Math.Min(bounds.Width, bounds.Depth));
    }

    private static double PositiveOrDefault(double value, double fallback)
    {
        // NaN, infinities, negatives, zero and values up to Epsilon all take the fallback.
        return double.IsFinite(value) && value > Epsilon ? value : fallback;
    }

    private static double NormalizeRadians(double radians)
    {
        // The C# remainder keeps the sign of the dividend, so a negative result is shifted up
        // once: -π/4 becomes 7π/4, putting the angle in the 0 to 2π range.
        var normalized = radians % (Math.PI * 2);
        return normalized < 0 ? normalized + Math.PI * 2 : normalized;
    }
}
