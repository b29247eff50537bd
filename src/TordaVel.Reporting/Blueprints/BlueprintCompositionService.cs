/*
 * Builds a blueprint document by passing the request's identifier, name, sheets, title blocks and
 * print styles unchanged to its constructor.
 */
namespace TordaVel.Reporting.Blueprints;

/// <summary>
/// Composes drafting layouts into issue-ready blueprint documents before export or print.
/// </summary>
public sealed class BlueprintCompositionService : IBlueprintCompositionService
{
    /// <inheritdoc />
    public BlueprintDocument Compose(BlueprintCompositionRequest request)
    {
        // A null request fails here, before any document is built.
        ArgumentNullException.ThrowIfNull(request);
        return new BlueprintDocument(
            request.DocumentId,
            request.DocumentName,
            request.Sheets,
            request.TitleBlocks,
            request.PrintStyles);
    }
}
