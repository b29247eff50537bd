/*
 * Checks every roof in the document and returns its warnings and recommendations in one list. A
 * flat single-ply roof is flagged when its drainage slope property is missing or below the active
 * profile's minimum. Any roof is flagged as unsupported unless it links to a wall through a
 * dependency or a connection. The two checks run independently, so one roof can yield two issues.
 */
using TordaVel.BuildingModel;
using TordaVel.Materials;

namespace TordaVel.Validation;

public sealed class RoofDrainageAndSupportRule : IBuildingValidationRule
{
    public string Id => "roof.drainage-support";
    public string Description => "Validates low-slope drainage metadata and roof wall support.";

    public IReadOnlyCollection<ValidationIssue> Validate(BuildingValidationContext context)
    {
        var issues = new List<ValidationIssue>();
        foreach (var roof in context.Document.Elements.OfType<RoofElement>())
        {
            // When TryGetNumber fails, the roof is flagged just as it would be for a low slope.
            // Other roof system types skip this check entirely. Example: with a minimum of 0.02
            // and a recorded 0.01, the roof gets a warning.
            if (roof.Specification.SystemType == RoofSystemType.Flat &&
                (!ValidationRuleHelpers.TryGetNumber(roof, "RoofDrainageSlope", out var slope) ||
                 slope < context.Profile.MinimumFlatRoofDrainageSlope))
            {
                issues.Add(ValidationRuleHelpers.Issue("VAL-ROOF-DRAINAGE", $"Flat roof '{roof.Name}' does not document drainage slope of at least {context.Profile.MinimumFlatRoofDrainageSlope:0.###}.", ValidationSeverity.Warning, roof.Id, "Add positive tapered drainage and record custom property 'RoofDrainageSlope'."));
            }

            // Support comes from either a DerivedFrom dependency or a SupportedBy connection, and
            // the target must both exist in the document and be a Wall. Get is called only after
            // Contains succeeds. Links of other kinds, or links to targets that are not walls, do
            // not count.
            var support = roof.Dependencies.Any(dependency => dependency.Kind == DependencyKind.DerivedFrom &&
                    context.Document.Contains(dependency.TargetElementId) && context.Document.Get(dependency.TargetElementId) is Wall) ||
                roof.ConnectedElements.Any(connection => connection.Kind == ConnectionKind.SupportedBy &&
                    context.Document.Contains(connection.TargetElementId) && context.Document.Get(connection.TargetElementId) is Wall);
            if (!support)
            {
                issues.Add(ValidationRuleHelpers.Issue("REC-ROOF-SUPPORT", $"Roof '{roof.Name}' has no documented supporting walls.", ValidationSeverity.Recommendation, roof.Id, "Attach the roof to exterior host walls or document an engineered independent support system."));
            }
        }

        return issues;
    }
}
