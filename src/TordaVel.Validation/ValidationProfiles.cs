/*
 * Contracts for validation: an engine turns a document and its rooms into a report, rules check a
 * shared context of document, rooms and profile, and element validators check one element each.
 */
using System.Collections.Generic;

namespace TordaVel.Validation;

using TordaVel.BuildingModel;

public interface IBuildingValidationEngine
{
    ValidationReport Validate(BuildingModelDocument document, IEnumerable<Room> rooms);
}

public interface IBuildingValidationRule
{
    string Id { get; }

    string Description { get; }

    IReadOnlyCollection<ValidationIssue> Validate(BuildingValidationContext context);
}

public interface IBuildingElementValidator
{
    IReadOnlyCollection<ValidationIssue> Validate(BuildingElement element);
}
