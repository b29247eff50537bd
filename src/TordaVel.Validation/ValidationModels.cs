/*
 * Defines the issues and reports that validation produces, plus helpers that rules use to read
 * element data. A report derives everything from its Issues collection on each access: error
 * presence, filtered warning and recommendation lists, and per-level summaries. Issues without a
 * level name are grouped as "Project". The helpers compare categories and tags without regard to
 * case and parse custom property text with invariant culture, so results do not depend on the
 * machine's locale.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TordaVel.Validation;

using TordaVel.BuildingModel;

public sealed record ValidationIssue(
    string Code,
    string Message,
    ValidationSeverity Severity,
    Guid? ElementId = null,
    string? Recommendation = null,
    string? RuleId = null,
    string? ProfileId = null,
    Guid? LevelId = null,
    string? LevelName = null);

public sealed record ValidationReport(
    string ProfileId,
    DateTimeOffset CreatedAt,
    IReadOnlyCollection<ValidationIssue> Issues)
{
    /// <summary>
    /// Only Error severity counts here; Information issues never affect this flag or any filtered
    /// list.
    /// </summary>
    public bool HasErrors => Issues.Any(issue => issue.Severity == ValidationSeverity.Error);

    /// <summary>
    /// Recomputed with a new array on every access, so cache the result when reading it repeatedly.
    /// </summary>
    public IReadOnlyCollection<ValidationIssue> Warnings =>
        Issues.Where(issue => issue.Severity == ValidationSeverity.Warning).ToArray();

    public IReadOnlyCollection<ValidationIssue> Recommendations =>
        Issues.Where(issue => issue.Severity == ValidationSeverity.Recommendation).ToArray();

    /// <summary>
    /// Level names are grouped ignoring case, so "Level 1" and "level 1" merge, and the summary
    /// takes LevelId from the first issue in the group. Example: an Error and an Information issue
    /// on "L1" plus one issue with no level give two rows, "L1" (2 issues, 1 error, 0 warnings, 0
    /// recommendations) and then "Project"; Information only adds to IssueCount.
    /// </summary>
    public IReadOnlyCollection<ValidationLevelSummary> LevelSummaries =>
        Issues.GroupBy(issue => issue.LevelName ?? "Project", StringComparer.OrdinalIgnoreCase)
            .Select(group => new ValidationLevelSummary(
                group.First().LevelId,
                group.Key,
                group.Count(),
                group.Count(issue => issue.Severity == ValidationSeverity.Error),
                group.Count(issue => issue.Severity == ValidationSeverity.Warning),
                group.Count(issue => issue.Severity == ValidationSeverity.Recommendation)))
            .OrderBy(summary => summary.LevelName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
}

public sealed record ValidationLevelSummary(
    Guid? LevelId,
    string LevelName,
    int IssueCount,
    int ErrorCount,
    int WarningCount,
    int RecommendationCount);

public sealed record BuildingValidationContext(
    BuildingModelDocument Document,
    IReadOnlyCollection<Room> Rooms,
    BuildingCodeProfile Profile);

internal static class ValidationRuleHelpers
{
    /// <summary>
    /// RuleId, ProfileId, LevelId and LevelName are left null by this helper.
    /// </summary>
    public static ValidationIssue Issue(
        string code,
        string message,
        ValidationSeverity severity,
        Guid? elementId,
        string? recommendation)
    {
        return new ValidationIssue(code, message, severity, elementId, recommendation);
    }

    public static bool IsCategory(BuildingElement element, string code)
    {
        // Matching the parent code too means a parent category code also matches all of its child
        // categories.
        return string.Equals(element.Category.Code, code, StringComparison.OrdinalIgnoreCase)
               || string.Equals(element.Category.Name, code, StringComparison.OrdinalIgnoreCase)
               || string.Equals(element.Category.ParentCode, code, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsTagged(BuildingElement element, string tag)
    {
        return element.UserMetadata.Tags.Any(existing => string.Equals(existing, tag, StringComparison.OrdinalIgnoreCase));
    }

    public static bool TryGetNumber(BuildingElement element, string propertyName, out double value)
    {
        // Use value only when this returns true; a text such as "Infinity" parses but is rejected
        // by the finite check.
        value = 0;
        return element.CustomProperties.TryGetValue(propertyName, out var property)
               && double.TryParse(property.Value, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out value)
               && double.IsFinite(value);
    }

    public static bool TryGetBoolean(BuildingElement element, string propertyName, out bool value)
    {
        value = false;
        // Only "true" or "false" in any case parse; text such as "1" or "yes" returns false.
        return element.CustomProperties.TryGetValue(propertyName, out var property)
               && bool.TryParse(property.Value, out value);
    }

    public static double SmallestPlanDimension(Room room)
    {
        // Uses the footprint's bounding box, so a 3 by 4.5 box gives 3 even when the actual shape
        // is narrower.
        return Math.Min(room.Geometry.Footprint.BoundingBox.Width, room.Geometry.Footprint.BoundingBox.Height);
    }
}
