/*
 * Describes one result of an analysis check, with a severity, a required code and message, an
 * optional element and an optional recommendation. Text is trimmed, and a blank recommendation is
 * stored as null.
 */
namespace TordaVel.BuildingModel;

public sealed record StructuralAnalysisFinding
{
    public StructuralAnalysisFinding(
        StructuralAnalysisSeverity severity,
        string code,
        string message,
        Guid? elementId = null,
        string? recommendation = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        // A null element identifier is accepted for findings that concern no single element; only
        // Guid.Empty is rejected.
        if (elementId == Guid.Empty)
        {
            throw new ArgumentException("An element identifier cannot be empty.", nameof(elementId));
        }

        Severity = severity;
        Code = code.Trim();
        Message = message.Trim();
        ElementId = elementId;
        Recommendation = string.IsNullOrWhiteSpace(recommendation) ? null : recommendation.Trim();
    }

    public StructuralAnalysisSeverity Severity { get; }

    public string Code { get; }

    public string Message { get; }

    public Guid? ElementId { get; }

    public string? Recommendation { get; }
}
