/*
 * Severity levels ranked by value, from Information up to Error.
 */
namespace TordaVel.Validation;

public enum ValidationSeverity
{
    Information = 0,
    Recommendation = 1,
    Warning = 2,
    Error = 3,
}
