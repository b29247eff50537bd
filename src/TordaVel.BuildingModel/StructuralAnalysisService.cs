/*
 * Runs structural classification over the whole document, keeps the elements and findings inside
 * an optional story filter, and turns every classified bearing element into a load-path node.
 * Declared support links between those nodes become connections, while links that leave the scope
 * add findings instead. BuildNodes must run before BuildConnections because connections only join
 * existing nodes, and both steps append to the same findings list. Node and connection identifiers
 * are derived from element identifiers, so the same model gives the same graph identifiers on
 * every run.
 */
namespace TordaVel.BuildingModel;

/// <summary>
/// Immutable profile and optional story filter for a structural analysis run.
/// </summary>
public sealed record StructuralAnalysisOptions(
    StructuralAnalysisProfile Profile,
    Guid? LevelId = null,
    bool PreserveUserDefinedAnalysisData = true)
{
    /// <summary>
    /// Default analyzes the whole document with the residential default profile and
    /// PreserveUserDefinedAnalysisData left true.
    /// </summary>
    public static StructuralAnalysisOptions Default { get; } = new(StructuralAnalysisProfileCatalog.ResidentialDefault);
}

/// <summary>
/// Builds a connected load-path graph from structurally classified elements. Inputs are not mutated and results do not track later model changes.
/// </summary>
public sealed class StructuralAnalysisService : IStructuralAnalysisService
{
    private readonly StructuralClassificationService classificationService;

    public StructuralAnalysisService()
        : this(new StructuralClassificationService())
    {
    }

    public StructuralAnalysisService(StructuralClassificationService classificationService)
    {
        this.classificationService = classificationService ?? throw new ArgumentNullException(nameof(classificationService));
    }

    public StructuralAnalysisResult Analyze(BuildingModelDocument document)
    {
        return Analyze(document, StructuralAnalysisOptions.Default);
    }

    public StructuralAnalysisResult Analyze(BuildingModelDocument document, StructuralAnalysisOptions options)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.Profile);
        // A null LevelId means the whole document; Guid.Empty is rejected rather than treated as a
        // story that matches nothing.
        if (options.LevelId == Guid.Empty)
        {
            throw new ArgumentException("A level filter cannot use an empty identifier.", nameof(options));
        }

        // Indexes every element by Id, and ToDictionary throws if two elements share an Id. The
        // full map is kept so that support targets on other stories can still be recognised.
        var allElements = document.Elements.ToDictionary(element => element.Id);
        // Sorting by name case-insensitively, then by Id, fixes the order in which nodes and
        // findings are produced, so repeated runs give the same output.
        var scopedElements = allElements.Values
            .Where(element => options.LevelId is null || element.LevelId == options.LevelId)
            .OrderBy(element => element.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(element => element.Id)
            .ToArray();
        var scopedIds = scopedElements.Select(element => element.Id).ToHashSet();
        // Classification covers the whole document, so findings from other stories are filtered
        // out next; findings without an element Id always pass through.
        var classification = classificationService.Classify(
            document,
            new StructuralClassificationOptions(options.Profile, options.PreserveUserDefinedAnalysisData));
        var findings = classification.Findings
            .Where(finding => !finding.ElementId.HasValue || scopedIds.Contains(finding.ElementId.Value))
            .ToList();
        var nodes = BuildNodes(scopedElements, classification, options, findings);
        var connections = BuildConnections(scopedElements, allElements, scopedIds, nodes, classification, findings);

        return new StructuralAnalysisResult(
            options.Profile.Name,
            DateTimeOffset.UtcNow,
            findings,
            nodes.Values.ToArray(),
            connections);
    }

    private static IReadOnlyDictionary<Guid, LoadPathNode> BuildNodes(
        IReadOnlyCollection<BuildingElement> scopedElements,
        StructuralClassificationResult classification,
        StructuralAnalysisOptions options,
        List<StructuralAnalysisFinding> findings)
    {
        var nodes = new Dictionary<Guid, LoadPathNode>();
        foreach (var element in scopedElements)
        {
            if (!classification.Classifications.TryGetValue(element.Id, out var elementClassification))
            {
                findings.Add(new StructuralAnalysisFinding(
                    StructuralAnalysisSeverity.Warning,
                    "STRUCT-CLASSIFICATION-MISSING",
                    $"Element '{element.Name}' did not return structural classification data.",
                    element.Id,
                    "Re-run structural classification before analysis."));
                continue;
            }

            // Non-bearing elements are dropped without a finding, so links that point at them
            // later produce no connection.
            if (elementClassification.AnalysisData.MemberRole == StructuralMemberRole.NonBearingPartition)
            {
                continue;
            }

            // Example: a planar floor with AreaSquareMeters 24 becomes a node with tributary area
            // 24, while a non-planar element gets null.
            nodes[element.Id] = new LoadPathNode(
                StableNodeId(element.Id),
                element.Id,
                elementClassification.AnalysisData.MemberRole,
                element.LevelId,
                TributaryArea(element),
                element.Name);
        }

        // This fires only with a story filter and when no node survives, which includes a story
        // whose elements are all unclassified or non-bearing.
        if (options.LevelId.HasValue && nodes.Count == 0)
        {
            findings.Add(new StructuralAnalysisFinding(
                StructuralAnalysisSeverity.Warning,
                "STRUCT-LEVEL-EMPTY",
                "The selected story has no structurally classified elements.",
                recommendation: "Verify the active story filter or add structural elements before analysis."));
        }

        return nodes;
    }

    private static IReadOnlyCollection<LoadPathConnection> BuildConnections(
        IReadOnlyCollection<BuildingElement> scopedElements,
        IReadOnlyDictionary<Guid, BuildingElement> allElements,
        IReadOnlySet<Guid> scopedIds,
        IReadOnlyDictionary<Guid, LoadPathNode> nodes,
        StructuralClassificationResult classification,
        List<StructuralAnalysisFinding> findings)
    {
        var connections = new List<LoadPathConnection>();
        foreach (var source in scopedElements)
        {
            // Sources that produced no node contribute neither connections nor scope findings.
            if (!nodes.TryGetValue(source.Id, out var sourceNode))
            {
                continue;
            }

            // Only SupportedBy links whose target exists somewhere in the document are considered;
            // links to unknown Ids are dropped without a finding.
            foreach (var declared in source.ConnectedElements.Where(connection => connection.Kind == ConnectionKind.SupportedBy && allElements.ContainsKey(connection.TargetElementId)).ToArray())
            {
                // A target on another story adds one recommendation per link, so a source with two
                // outside supports gets two findings.
                if (!scopedIds.Contains(declared.TargetElementId))
                {
                    findings.Add(new StructuralAnalysisFinding(
                        StructuralAnalysisSeverity.Recommendation,
                        "STRUCT-SUPPORT-OUTSIDE-SCOPE",
                        $"Element '{source.Name}' is supported by an element outside the active analysis scope.",
                        source.Id,
                        "Analyze the complete project or the adjacent supporting story for a full load path."));
                    continue;
                }

                if (!nodes.TryGetValue(declared.TargetElementId, out var targetNode))
                {
                    continue;
                }

                // The load recorded on the connection is the source element's own total downward
                // gravity load.
                connections.Add(new LoadPathConnection(
                    StableConnectionId(source.Id, declared.TargetElementId),
                    sourceNode.Id,
                    targetNode.Id,
                    ConnectionKindFor(source, allElements[declared.TargetElementId]),
                    TransferredGravityLoad(classification, source.Id),
                    $"Load path from {source.Name} to {allElements[declared.TargetElementId].Name}."));
            }
        }

        // Keeps the first connection for each from/to node pair, then sorts by node Ids so the
        // array order does not depend on declaration order.
        return connections
            .GroupBy(connection => (connection.FromNodeId, connection.ToNodeId))
            .Select(group => group.First())
            .OrderBy(connection => connection.FromNodeId)
            .ThenBy(connection => connection.ToNodeId)
            .ToArray();
    }

    private static double? TributaryArea(BuildingElement element)
    {
        return element is PlanarBuildingElement planarElement ? planarElement.AreaSquareMeters : null;
    }

    private static double? TransferredGravityLoad(StructuralClassificationResult classification, Guid elementId)
    {
        if (!classification.Classifications.TryGetValue(elementId, out var elementClassification))
        {
            return null;
        }

        // Example: GravityDown loads of 3.5 and 1.5 kN plus a lateral load give 5.0; no downward
        // loads, or a sum of zero or less, give null.
        var gravityLoad = elementClassification.AnalysisData.Loads
            .Where(candidate => candidate.Direction == StructuralLoadDirection.GravityDown)
            .Sum(candidate => candidate.MagnitudeKilonewtons);
        return gravityLoad > 0 ? gravityLoad : null;
    }

    private static LoadPathConnectionKind ConnectionKindFor(BuildingElement from, BuildingElement to)
    {
        // Arms are tested in order. A WallOpening is a spanning member whatever it rests on.
        // Floors and roofs on walls or foundations, and walls on foundations, bear directly.
        // Anything else is marked Inferred.
        return from switch
        {
            WallOpening => LoadPathConnectionKind.SpanningMember,
            FloorElement or RoofElement when to is Wall or FoundationElement => LoadPathConnectionKind.DirectBearing,
            Wall when to is FoundationElement => LoadPathConnectionKind.DirectBearing,
            _ => LoadPathConnectionKind.Inferred
        };
    }

    private static Guid StableNodeId(Guid elementId)
    {
        return StableGuid("node", elementId);
    }

    private static Guid StableConnectionId(Guid fromElementId, Guid toElementId)
    {
        return StableGuid("connection", fromElementId, toElementId);
    }

    /// <summary>
    /// Derives a repeatable GUID by XOR-folding the UTF-8 scope bytes into 16 bytes, wrapping past
    /// byte 15, and then XORing in each identifier's bytes, shifted by its position so that A to B
    /// and B to A differ. Identical inputs therefore always give the same value.
    /// </summary>
    private static Guid StableGuid(string scope, params Guid[] ids)
    {
        var bytes = new byte[16];
        var scopeBytes = System.Text.Encoding.UTF8.GetBytes(scope);
        for (var offset = 0; offset < scopeBytes.Length; offset++)
        {
            bytes[offset % bytes.Length] ^= scopeBytes[offset];
        }

        for (var index = 0; index < ids.Length; index++)
        {
            var idBytes = ids[index].ToByteArray();
            for (var offset = 0; offset < idBytes.Length; offset++)
            {
                bytes[(offset + index) % bytes.Length] ^= idBytes[offset];
            }
        }

        // Forces the version nibble to 4 and the variant bits to the RFC 4122 pattern so the bytes
        // form a standard GUID layout.
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x40);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes);
    }
}
