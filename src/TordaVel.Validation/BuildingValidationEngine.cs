/*
 * Runs every registered rule against one building model and its rooms, then merges their issues
 * into one report sorted by severity, level name, code and element id. Validate builds id-to-level
 * maps for elements and rooms plus a level-name map. ValidateRule uses those maps to fill in any
 * rule, profile, level id or level name that an issue leaves null. A rule that throws yields a
 * single error issue, and the other rules still run.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Validation;

/// <summary>Runs independent validation rules against an immutable snapshot.</summary>
public sealed class BuildingValidationEngine : IBuildingValidationEngine
{
    private readonly IReadOnlyList<IBuildingValidationRule> rules;
    private readonly BuildingCodeProfile profile;

    public BuildingValidationEngine(IEnumerable<IBuildingValidationRule> rules, BuildingCodeProfile? profile = null)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Copying to an array fixes the rule set at construction, so later changes to the caller's
        // sequence never change which rules run.
        this.rules = rules.ToArray();
        if (this.rules.Any(rule => rule is null))
            throw new ArgumentException("Rules cannot contain null values.", nameof(rules));
        // A null profile falls back to the generic residential profile. Its Id is stamped on the
        // report and on every issue whose ProfileId is null.
        this.profile = profile ?? BuildingCodeProfile.GenericResidential;
    }

    public ValidationReport Validate(
        BuildingModelDocument document,
        IEnumerable<Room> rooms)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(rooms);

        // Rooms are materialised once, so the context and the room level map see the same items
        // even if the sequence is lazy.
        var roomSnapshot = rooms.ToArray();
        var context = new BuildingValidationContext(document, roomSnapshot, profile);
        var elementLevels = ToLevelMap(document.Elements);
        var roomLevels = ToLevelMap(roomSnapshot);
        // If several levels share an id, the first level's name is kept instead of ToDictionary
        // throwing on the repeated key.
        var levelNames = document.Levels
            .GroupBy(level => level.Id)
            .ToDictionary(group => group.Key, group => group.First().Name);

        // Higher severity values come first. Level name and code are compared ignoring case, and
        // element id breaks any remaining ties.
        var issues = rules
            .SelectMany(rule => ValidateRule(rule, context, elementLevels, roomLevels, levelNames))
            .OrderByDescending(issue => issue.Severity)
            .ThenBy(issue => issue.LevelName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(issue => issue.Code, StringComparer.OrdinalIgnoreCase)
            .ThenBy(issue => issue.ElementId)
            .ToArray();

        return new ValidationReport(profile.Id, DateTimeOffset.UtcNow, issues);
    }

    private IReadOnlyCollection<ValidationIssue> ValidateRule(
        IBuildingValidationRule rule,
        BuildingValidationContext context,
        IReadOnlyDictionary<Guid, Guid?> elementLevels,
        IReadOnlyDictionary<Guid, Guid?> roomLevels,
        IReadOnlyDictionary<Guid, string> levelNames)
    {
        try
        {
            // ToArray runs inside the try, so an exception raised while a lazily yielded sequence
            // is enumerated is also caught. LevelName reads the issue's original LevelId, not the
            // one filled in just above, because a with-expression reads the source record.
            return rule.Validate(context)
                .Select(issue => issue with
                {
                    RuleId = issue.RuleId ?? rule.Id,
                    ProfileId = issue.ProfileId ?? profile.Id,
                    LevelId = issue.LevelId ?? ResolveLevelId(issue.ElementId, elementLevels, roomLevels),
                    LevelName = issue.LevelName ?? ResolveLevelName(
                        issue.LevelId, issue.ElementId, elementLevels, roomLevels, levelNames)
                })
                .ToArray();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException
                                          and not StackOverflowException)
        {
            // This issue has no element id, so its level name is fixed to Project, the same label
            // ResolveLevelName gives to issues without an element.
            return
            [
                new ValidationIssue(
                    "VAL-VALIDATION-RULE-FAILED",
                    $"Validation rule '{rule.Description}' failed: {exception.Message}",
                    ValidationSeverity.Error,
                    Recommendation:
                        "Save the project and report this validation diagnostic so the affected rule can be corrected.",
                    RuleId: rule.Id,
                    ProfileId: profile.Id,
                    LevelName: "Project")
            ];
        }
    }

    /// <summary>
    /// For a repeated id, the first element's level wins instead of throwing on a duplicate key.
    /// </summary>
    private static IReadOnlyDictionary<Guid, Guid?> ToLevelMap(
        IEnumerable<BuildingElement> elements)
    {
        return elements
            .GroupBy(element => element.Id)
            .ToDictionary(group => group.Key, group => group.First().LevelId);
    }

    private static IReadOnlyDictionary<Guid, Guid?> ToLevelMap(IEnumerable<Room> rooms)
    {
        return rooms
            .GroupBy(room => room.Id)
            .ToDictionary(group => group.Key, group => group.First().LevelId);
    }

    private static Guid? ResolveLevelId(
        Guid? elementId,
        IReadOnlyDictionary<Guid, Guid?> elementLevels,
        IReadOnlyDictionary<Guid, Guid?> roomLevels)
    {
        if (elementId is not Guid id)
            return null;

        // When an element and a room share a Guid, the element's level is used. An id found in
        // neither map gives null.
        return elementLevels.TryGetValue(id, out var elementLevelId)
            ? elementLevelId
            : roomLevels.GetValueOrDefault(id);
    }

    private static string ResolveLevelName(
        Guid? explicitLevelId,
        Guid? elementId,
        IReadOnlyDictionary<Guid, Guid?> elementLevels,
        IReadOnlyDictionary<Guid, Guid?> roomLevels,
        IReadOnlyDictionary<Guid, string> levelNames)
    {
        // An issue with neither a level nor an element id is labelled Project. An issue whose
        // level id is not among the document's levels gets Unassigned.
        if (explicitLevelId is Guid levelId)
            return levelNames.GetValueOrDefault(levelId) ?? "Unassigned";
        if (elementId is not Guid id)
            return "Project";

        var resolvedLevelId = elementLevels.TryGetValue(id, out var elementLevelId)
            ? elementLevelId
            : roomLevels.GetValueOrDefault(id);
        return resolvedLevelId is Guid resolvedId &&
               levelNames.TryGetValue(resolvedId, out var levelName)
            ? levelName
            : "Unassigned";
    }

    /// <summary>Creates a generic residential validation engine with all implemented checks.</summary>
    public static BuildingValidationEngine CreateDefault(BuildingCodeProfile? profile = null) =>
        new(
            DefaultRules(),
            profile);

    /// <summary>Gets the default rule implementations without duplicating registration lists.</summary>
    public static IReadOnlyList<IBuildingValidationRule> DefaultRules() =>
    [
        new StudSpacingRule(),
        new MinimumRoomSizeRule(),
        new HallwayWidthRule(),
        new DoorClearanceRule(),
        new WindowEgressRule(),
        new WallThicknessRule(),
        new CeilingHeightRule(),
        new RoofPitchRule(),
        new FoundationRequirementsRule(),
        new FloorFramingRule(),
        new RoofDrainageAndSupportRule(),
        new FoundationDimensionRule(),
        new PlanarHostRelationshipRule(),
        new StructuralLoadPathValidationRule(),
        new MultiStoryIntegrityRule()
    ];
}
