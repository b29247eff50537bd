/*
 * Recommends documenting a host for every planar element, other than a roof, that has neither a
 * dependency nor a connection. Roofs are left to their own support rule.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Validation;

public sealed class PlanarHostRelationshipRule : IBuildingValidationRule
{
    public string Id => "model.planar-hosts";
    public string Description => "Reports footprint-based elements with no documented host or support relationship.";

    /// <summary>
    /// Any dependency or connection of any kind is enough to pass, and the issue message names the
    /// element by its category name.
    /// </summary>
    public IReadOnlyCollection<ValidationIssue> Validate(BuildingValidationContext context) =>
        context.Document.Elements.OfType<PlanarBuildingElement>()
            .Where(element => element is not RoofElement)
            .Where(element => element.Dependencies.Count == 0 && element.ConnectedElements.Count == 0)
            .Select(element => ValidationRuleHelpers.Issue("REC-PLANAR-HOST-MISSING", $"{element.Category.Name} '{element.Name}' has no documented host or support relationship.", ValidationSeverity.Recommendation, element.Id, "Generate the element from walls, attach it to hosts, or document an independent support system."))
            .ToArray();
}
