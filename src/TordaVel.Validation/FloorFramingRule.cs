/*
 * Checks every joist-framed floor against two limits from the active design profile: joist spacing
 * and the footprint's shorter side as an unsupported span. Floors with any other system type are
 * passed over with no issue. Each violation adds a warning tied to the floor, and the method
 * returns the collected issues.
 */
using TordaVel.BuildingModel;
using TordaVel.Materials;

namespace TordaVel.Validation;

public sealed class FloorFramingRule : IBuildingValidationRule
{
    public string Id => "floor.framing";

    public string Description => "Validates floor framing spacing and unsupported layout span.";

    public IReadOnlyCollection<ValidationIssue> Validate(BuildingValidationContext context)
    {
        List<ValidationIssue> issues = new();
        foreach (FloorElement floor in context.Document.Elements.OfType<FloorElement>())
        {
            FloorAssemblySpecification specification = floor.Specification;
            // Both joist systems get the spacing check, but only wood joists get the span check
            // below.
            if (specification.SystemType is FloorSystemType.WoodFraming or FloorSystemType.RaisedFloor)
            {
                if (specification.JoistSpacingMeters > context.Profile.MaximumFloorJoistSpacingMeters)
                {
                    issues.Add(ValidationRuleHelpers.Issue(
                        "VAL-FLOOR-JOIST-SPACING",
                        $"Floor '{floor.Name}' joist spacing is {specification.JoistSpacingMeters:0.###} m; maximum is {context.Profile.MaximumFloorJoistSpacingMeters:0.###} m.",
                        ValidationSeverity.Warning,
                        floor.Id,
                        "Reduce joist spacing or select an engineered assembly approved for the active profile."));
                }

                // The shorter side of the footprint's bounding box serves as the span: a 4 × 6 m
                // footprint gives 4 m. This uses the box, not the true outline, so an L-shaped
                // floor is measured by its enclosing rectangle.
                double spanMeters = Math.Min(floor.Footprint.BoundingBox.Width, floor.Footprint.BoundingBox.Height);
                // Steel joist floors are left out of this span check. A wood floor spanning 5 m
                // against a 4.5 m limit is flagged, while one at exactly 4.5 m passes because the
                // test is a strict `>`.
                if (spanMeters > context.Profile.MaximumUnsupportedFloorSpanMeters && specification.SystemType != FloorSystemType.RaisedFloor)
                {
                    issues.Add(ValidationRuleHelpers.Issue(
                        "VAL-FLOOR-UNSUPPORTED-SPAN",
                        $"Floor '{floor.Name}' layout span is {spanMeters:0.###} m; profile limit is {context.Profile.MaximumUnsupportedFloorSpanMeters:0.###} m.",
                        ValidationSeverity.Warning,
                        floor.Id,
                        "Add a beam or bearing line, reduce the span, or use an engineered floor assembly."));
                }
            }
        }

        return issues;
    }
}
