/*
 * Declares the contracts for assembling blueprint sets: composing a document from a request,
 * creating a sheet from a template with its id, number, title and optional viewports, and
 * asynchronously loading and saving sheet templates, title blocks and print styles.
 */
namespace TordaVel.Reporting.Blueprints;

public interface IBlueprintCompositionService
{
    BlueprintDocument Compose(BlueprintCompositionRequest request);
}

public interface IBlueprintSheetFactory
{
    /// <summary>
    /// viewports defaults to null, so a sheet can be created without any.
    /// </summary>
    BlueprintSheet Create(
        BlueprintSheetTemplate template,
        Guid sheetId,
        string sheetNumber,
        string drawingTitle,
        IReadOnlyList<DrawingViewport>? viewports = null);
}

public interface IBlueprintTemplateRepository
{
    Task<IReadOnlyList<BlueprintSheetTemplate>> GetSheetTemplatesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TitleBlockDefinition>> GetTitleBlocksAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PrintStyle>> GetPrintStylesAsync(CancellationToken cancellationToken = default);
    Task SaveTitleBlockAsync(TitleBlockDefinition titleBlock, CancellationToken cancellationToken = default);
    Task SaveSheetTemplateAsync(BlueprintSheetTemplate template, CancellationToken cancellationToken = default);
    Task SavePrintStyleAsync(PrintStyle printStyle, CancellationToken cancellationToken = default);
}
