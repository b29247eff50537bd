/*
 * Measures each foundation's effective depth against the active profile's minimum. For
 * footing-based types it also checks footing width, adding a warning for each shortfall. Depth is
 * taken from different fields depending on the system type, so one foundation can raise a depth
 * warning, a width warning, both or neither.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Validation;

public sealed class FoundationDimensionRule : IBuildingValidationRule
{
    public string Id => "foundation.dimensions";
    public string Description => "Validates typed foundation depth and footing dimensions.";

    public IReadOnlyCollection<ValidationIssue> Validate(BuildingValidationContext context)
    {
        var issues = new List<ValidationIssue>();
        foreach (var foundation in context.Document.Elements.OfType<FoundationElement>())
        {
            var spec = foundation.Specification;
            // Pier-and-beam uses pier depth; strip footing, stem wall and slab-on-grade add wall
            // height to footing depth; every other type uses excavation depth. Example: a wall
            // height of 0.3 m plus a footing depth of 0.2 m gives 0.5 m, which is flagged if the
            // minimum is 0.6 m.
            var depth = spec.SystemType == Materials.FoundationSystemType.Pier
                ? spec.PierDepthMeters
                : spec.SystemType is Materials.FoundationSystemType.Crawlspace or Materials.FoundationSystemType.StemWall or Materials.FoundationSystemType.Slab
                    ? spec.WallHeightMeters + spec.FootingDepthMeters
                    : spec.ExcavationDepthMeters;
            if (depth < context.Profile.MinimumFoundationDepthMeters)
            {
                issues.Add(ValidationRuleHelpers.Issue("VAL-FOUNDATION-DEPTH", $"Foundation '{foundation.Name}' depth is {depth:0.###} m; minimum is {context.Profile.MinimumFoundationDepthMeters:0.###} m.", ValidationSeverity.Warning, foundation.Id, "Increase excavation, footing, wall, or pier depth for the active profile."));
            }

            // The `or` pattern binds before `&&`, so width is compared only for the three
            // footing-based types. Pier-and-beam and all other types never get a width warning.
            if (spec.SystemType is Materials.FoundationSystemType.Crawlspace or Materials.FoundationSystemType.StemWall or Materials.FoundationSystemType.Slab &&
                spec.FootingWidthMeters < context.Profile.MinimumFoundationFootingWidthMeters)
            {
                issues.Add(ValidationRuleHelpers.Issue("VAL-FOUNDATION-FOOTING-WIDTH", $"Foundation '{foundation.Name}' footing width is {spec.FootingWidthMeters:0.###} m; minimum is {context.Profile.MinimumFoundationFootingWidthMeters:0.###} m.", ValidationSeverity.Warning, foundation.Id, "Increase footing width or use an engineered local foundation profile."));
            }
        }

        return issues;
    }
}
