/*
 * Validates a single element by adding it to a new, otherwise empty building model and running the
 * full rule engine with no rooms, returning only the report's issues. When no engine is passed, it
 * uses the default rules and profile.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Validation;

/// <summary>Validates one element using the same architectural rule engine without a project document.</summary>
public sealed class BuildingElementValidator : IBuildingElementValidator
{
    private readonly BuildingValidationEngine engine;

    /// <summary>Creates an element validator from a host-supplied rule engine.</summary>
    public BuildingElementValidator(BuildingValidationEngine? engine = null)
    {
        this.engine = engine ?? BuildingValidationEngine.CreateDefault();
    }

    /// <inheritdoc />
    public IReadOnlyCollection<ValidationIssue> Validate(BuildingElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        var document = new BuildingModelDocument();
        document.Add(element);
        return engine.Validate(document, []).Issues;
    }
}
