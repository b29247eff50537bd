/*
 * Runs four independent multi-story checks over one building document and returns their combined
 * issues. Levels and elements are first indexed by Id, so later lookups resolve references in
 * constant time, and when two entries share an Id only the first one is seen. The checks cover
 * duplicate story elevations, riser spans and the elements routed through them, hosted items that
 * sit on a different story from their wall, and MEP links that jump between stories without a
 * riser. Each check only appends to the shared issue list, so their order affects only the order
 * of the results.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Validation;

public sealed class MultiStoryIntegrityRule : IBuildingValidationRule
{
    public string Id => "multistory.integrity";

    public string Description => "Validates level assignments, vertical connector spans, hosted elements, and cross-level MEP routing.";

    public IReadOnlyCollection<ValidationIssue> Validate(BuildingValidationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        List<ValidationIssue> issues = new();
        // Grouping before ToDictionary keeps the first entry for a repeated Id; a plain
        // ToDictionary would throw on duplicate keys.
        Dictionary<Guid, BuildingLevel> levels = context.Document.Levels
            .GroupBy(level => level.Id)
            .ToDictionary(group => group.Key, group => group.First());
        Dictionary<Guid, BuildingElement> elements = context.Document.Elements
            .GroupBy(element => element.Id)
            .ToDictionary(group => group.Key, group => group.First());

        // The checks never stop early, so one broken element can yield issues from several of
        // them.
        ValidateDuplicateLevelElevations(levels.Values, issues);
        ValidateVerticalConnectors(context.Document, levels, elements, issues);
        ValidateHostedElementLevels(elements, issues);
        ValidateDirectCrossLevelMepConnections(elements.Values, issues);

        return issues;
    }

    private static void ValidateDuplicateLevelElevations(
        IEnumerable<BuildingLevel> levels,
        ICollection<ValidationIssue> issues)
    {
        // Rounding to six decimals treats near-equal floats as equal: 3.0 and 3.0000001 both round
        // to 3.0 and are reported as one duplicate group.
        foreach (var group in levels
            .GroupBy(level => Math.Round(level.ElevationMeters, 6))
            .Where(group => group.Count() > 1))
        {
            // Sorting by DisplayOrder, then Name, fixes which level the issue is attributed to, so
            // repeated runs report the same level.
            BuildingLevel[] affectedLevels = group
                .OrderBy(level => level.DisplayOrder)
                .ThenBy(level => level.Name)
                .ToArray();
            string names = string.Join(", ", affectedLevels.Select(level => level.Name));

            issues.Add(new ValidationIssue(
                "REC-LEVEL-ELEVATION-DUPLICATE",
                $"Multiple levels share elevation {group.Key:0.######} m: {names}.",
                ValidationSeverity.Recommendation,
                ElementId: null,
                Recommendation: "Confirm the levels are intentional mezzanine/alternate plans; otherwise give each story a distinct elevation.",
                LevelId: affectedLevels[0].Id,
                LevelName: affectedLevels[0].Name));
        }
    }

    private static void ValidateVerticalConnectors(
        BuildingModelDocument document,
        IReadOnlyDictionary<Guid, BuildingLevel> levels,
        IReadOnlyDictionary<Guid, BuildingElement> elements,
        ICollection<ValidationIssue> issues)
    {
        // This loop walks the document's raw element list rather than the Id-deduplicated
        // dictionary, so every connector entry is checked, including entries that share an Id.
        foreach (VerticalConnectorElement connector in document.Elements.OfType<VerticalConnectorElement>())
        {
            if (!levels.ContainsKey(connector.SourceLevelId))
            {
                issues.Add(ValidationRuleHelpers.Issue(
                    "VAL-VERTICAL-CONNECTOR-SOURCE-LEVEL",
                    "Vertical connector '" + connector.Name + "' references a missing source level.",
                    ValidationSeverity.Error,
                    connector.Id,
                    "Edit the connector and select an existing lower/source story."));
            }

            if (!levels.ContainsKey(connector.TargetLevelId))
            {
                issues.Add(ValidationRuleHelpers.Issue(
                    "VAL-VERTICAL-CONNECTOR-TARGET-LEVEL",
                    "Vertical connector '" + connector.Name + "' references a missing target level.",
                    ValidationSeverity.Error,
                    connector.Id,
                    "Edit the connector and select an existing upper/target story."));
            }

            // A connector whose source and target are the same existing level also fails the
            // elevation-order test below, because equal elevations satisfy `<=`, so it gets two
            // issues.
            if (connector.SourceLevelId == connector.TargetLevelId)
            {
                issues.Add(ValidationRuleHelpers.Issue(
                    "VAL-VERTICAL-CONNECTOR-SAME-LEVEL",
                    "Vertical connector '" + connector.Name + "' starts and ends on the same level.",
                    ValidationSeverity.Error,
                    connector.Id,
                    "Vertical connectors must span two different stories."));
            }

            // The connector's own level must be its source level; a connector with no level
            // assigned also fails this test.
            if (connector.LevelId != connector.SourceLevelId)
            {
                issues.Add(ValidationRuleHelpers.Issue(
                    "VAL-VERTICAL-CONNECTOR-LEVEL-ASSIGNMENT",
                    "Vertical connector '" + connector.Name + "' is assigned to a level that does not match its source level.",
                    ValidationSeverity.Error,
                    connector.Id,
                    "Reassign the connector to its source story so visibility, reports, and duplication stay consistent."));
            }

            // This runs only when both levels resolve, so a missing level is reported once by the
            // checks above and never again here.
            if (levels.TryGetValue(connector.SourceLevelId, out BuildingLevel? source) &&
                levels.TryGetValue(connector.TargetLevelId, out BuildingLevel? target) &&
                target.ElevationMeters <= source.ElevationMeters)
            {
                issues.Add(ValidationRuleHelpers.Issue(
                    "VAL-VERTICAL-CONNECTOR-ELEVATION-ORDER",
                    "Vertical connector '" + connector.Name + "' target level is not above its source level.",
                    ValidationSeverity.Warning,
                    connector.Id,
                    "Reverse the connector level span or correct the story elevations."));
            }

            ValidateConnectorMepRoutes(connector, elements, issues);
        }
    }

    private static void ValidateConnectorMepRoutes(
        VerticalConnectorElement connector,
        IReadOnlyDictionary<Guid, BuildingElement> elements,
        ICollection<ValidationIssue> issues)
    {
        // Routed elements are collected in three ways: the connector's outgoing connections, its
        // dependencies, and every element that connects to or depends on the connector. Distinct
        // ensures that an element linked in both directions is checked once.
        Guid[] routedIds = connector.ConnectedElements.Select(connection => connection.TargetElementId)
            .Concat(connector.Dependencies.Select(dependency => dependency.TargetElementId))
            .Concat(elements.Values
                .Where(element => element.ConnectedElements.Any(connection => connection.TargetElementId == connector.Id)
                    || element.Dependencies.Any(dependency => dependency.TargetElementId == connector.Id))
                .Select(element => element.Id))
            .Distinct()
            .ToArray();

        foreach (Guid id in routedIds)
        {
            // Only outgoing references can fail this lookup, because incoming ones were taken from
            // the element dictionary itself.
            if (!elements.TryGetValue(id, out BuildingElement? routedElement))
            {
                issues.Add(ValidationRuleHelpers.Issue(
                    "VAL-VERTICAL-CONNECTOR-MISSING-ROUTE-ELEMENT",
                    "Vertical connector '" + connector.Name + "' references a missing routed element.",
                    ValidationSeverity.Error,
                    connector.Id,
                    "Remove stale connector relationships or restore the missing routed element."));
                continue;
            }

            bool matchesConnectorSpan = routedElement.LevelId == connector.SourceLevelId || routedElement.LevelId == connector.TargetLevelId;
            // An element with no level is allowed through; only an element on a third story is
            // flagged. For a span from level A to level B, an element on C fails, and one on A or
            // B passes.
            if (routedElement.LevelId is not null && !matchesConnectorSpan)
            {
                issues.Add(ValidationRuleHelpers.Issue(
                    "VAL-VERTICAL-CONNECTOR-ROUTE-LEVEL",
                    $"Element '{routedElement.Name}' is routed through '{connector.Name}' but is not on either connector endpoint level.",
                    ValidationSeverity.Error,
                    routedElement.Id,
                    "Route only source/target story elements through this connector, or update the connector span."));
            }

            // Only the electrical and plumbing chase kinds impose a type rule; any other connector
            // kind accepts every routed element.
            if (connector.ConnectorKind == VerticalConnectorKind.ElectricalRiser && routedElement is not ElectricalElement)
            {
                issues.Add(ValidationRuleHelpers.Issue(
                    "VAL-VERTICAL-CONNECTOR-ROUTE-TYPE",
                    $"Non-electrical element '{routedElement.Name}' is routed through electrical riser '{connector.Name}'.",
                    ValidationSeverity.Error,
                    routedElement.Id,
                    "Use an electrical element for electrical risers, or change the connector type."));
            }
            else if (connector.ConnectorKind == VerticalConnectorKind.PlumbingRiser && routedElement is not PlumbingElement)
            {
                issues.Add(ValidationRuleHelpers.Issue(
                    "VAL-VERTICAL-CONNECTOR-ROUTE-TYPE",
                    $"Non-plumbing element '{routedElement.Name}' is routed through plumbing riser '{connector.Name}'.",
                    ValidationSeverity.Error,
                    routedElement.Id,
                    "Use a plumbing element for plumbing risers, or change the connector type."));
            }
        }
    }

    private static void ValidateHostedElementLevels(
        IReadOnlyDictionary<Guid, BuildingElement> elements,
        ICollection<ValidationIssue> issues)
    {
        // An opening always names a host, so a missing host is always reported here.
        foreach (WallOpening opening in elements.Values.OfType<WallOpening>())
        {
            // Any element with the matching Id counts as the host; its type is not checked.
            if (!elements.TryGetValue(opening.HostWallId, out BuildingElement? host))
            {
                issues.Add(ValidationRuleHelpers.Issue(
                    "VAL-HOST-MISSING",
                    "Hosted opening '" + opening.Name + "' references a missing wall.",
                    ValidationSeverity.Error,
                    opening.Id,
                    "Rehost the opening to an existing wall or delete the stale opening."));
                continue;
            }

            AddHostLevelIssueIfNeeded(opening, host, "opening", issues);
        }

        foreach (ElectricalDevice device in elements.Values.OfType<ElectricalDevice>())
        {
            // Devices without a host wall are free-standing and are skipped entirely.
            if (device.Placement.HostWallId is not { } hostWallId)
            {
                continue;
            }

            if (!elements.TryGetValue(hostWallId, out BuildingElement? host))
            {
                issues.Add(ValidationRuleHelpers.Issue(
                    "VAL-HOST-MISSING",
                    "Electrical device '" + device.Name + "' references a missing host wall.",
                    ValidationSeverity.Error,
                    device.Id,
                    "Rehost the device to an existing wall or clear the host relationship."));
                continue;
            }

            AddHostLevelIssueIfNeeded(device, host, "electrical device", issues);
        }
    }

    private static void AddHostLevelIssueIfNeeded(
        BuildingElement hosted,
        BuildingElement host,
        string hostedKind,
        ICollection<ValidationIssue> issues)
    {
        // The mismatch can only be judged when both sides have a level; if either is unassigned,
        // no issue is raised.
        if (hosted.LevelId is null || host.LevelId is null || hosted.LevelId == host.LevelId)
        {
            return;
        }

        issues.Add(ValidationRuleHelpers.Issue(
            "VAL-HOST-LEVEL-MISMATCH",
            $"Hosted {hostedKind} '{hosted.Name}' is assigned to a different level than host wall '{host.Name}'.",
            ValidationSeverity.Error,
            hosted.Id,
            "Assign hosted elements to the same story as their host wall."));
    }

    private static void ValidateDirectCrossLevelMepConnections(
        IEnumerable<BuildingElement> elements,
        ICollection<ValidationIssue> issues)
    {
        // The input has already been deduplicated by Validate, so grouping again here does not
        // change the set; it only builds the lookup by Id.
        Dictionary<Guid, BuildingElement> elementById = elements
            .GroupBy(element => element.Id)
            .ToDictionary(group => group.Key, group => group.First());
        HashSet<string> reportedPairs = new(StringComparer.Ordinal);

        // Only connections that start from an electrical or plumbing element and have an MEP
        // connection kind are examined, while the target element may be of any type.
        foreach (BuildingElement element in elementById.Values.Where(IsMepElement))
        {
            foreach (ElementConnection connection in element.ConnectedElements.Where(IsMepConnection))
            {
                // Links that involve a vertical connector on either end are skipped because
                // ValidateConnectorMepRoutes covers them; dangling targets and elements without a
                // level are skipped as well.
                if (!elementById.TryGetValue(connection.TargetElementId, out BuildingElement? target) ||
                    target is VerticalConnectorElement ||
                    element is VerticalConnectorElement ||
                    element.LevelId is null ||
                    target.LevelId is null ||
                    element.LevelId == target.LevelId)
                {
                    continue;
                }

                // The key orders the two Ids, so A→B and B→A produce the same key and the pair is
                // reported only once, on whichever element is visited first.
                string pairKey = string.CompareOrdinal(element.Id.ToString("N"), target.Id.ToString("N")) <= 0
                    ? $"{element.Id:N}:{target.Id:N}"
                    : $"{target.Id:N}:{element.Id:N}";
                if (!reportedPairs.Add(pairKey))
                {
                    continue;
                }

                issues.Add(ValidationRuleHelpers.Issue(
                    "VAL-CROSS-LEVEL-MEP-CONNECTION",
                    $"MEP elements '{element.Name}' and '{target.Name}' are directly connected across different levels.",
                    ValidationSeverity.Warning,
                    element.Id,
                    "Route cross-story MEP through a vertical riser so quantities, visibility, and reports stay level-aware."));
            }
        }
    }

    private static bool IsMepElement(BuildingElement element)
    {
        return element is ElectricalElement or PlumbingElement;
    }

    private static bool IsMepConnection(ElementConnection connection)
    {
        return connection.Kind == ConnectionKind.ElectricallyConnected || connection.Kind == ConnectionKind.PlumbingConnected;
    }
}
