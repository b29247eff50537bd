/*
 * Keeps templates, title blocks and print styles in three concurrent maps keyed by Id. They are
 * seeded from the given templates, or from the built-ins when none or an empty list is passed.
 * Title blocks and styles are indexed both on their own and inside the templates that embed them.
 * Saving a title block or style rebuilds every template that uses that id, so the template map
 * reflects the new version. Reads return a snapshot sorted by name.
 */
using System.Collections.Concurrent;

namespace TordaVel.Reporting.Blueprints;

/// <summary>
/// Memory reference repository and seed source.
/// </summary>
public sealed class InMemoryBlueprintTemplateRepository : IBlueprintTemplateRepository
{
    private readonly ConcurrentDictionary<Guid, BlueprintSheetTemplate> sheetTemplates;
    private readonly ConcurrentDictionary<Guid, TitleBlockDefinition> titleBlocks;
    private readonly ConcurrentDictionary<Guid, PrintStyle> printStyles;

    public InMemoryBlueprintTemplateRepository(IEnumerable<BlueprintSheetTemplate>? initialTemplates = null)
    {
        // The input is materialized once so it is enumerated only a single time. Duplicate
        // template ids make ToDictionary throw ArgumentException.
        var seed = initialTemplates?.ToArray();
        var templates = seed is { Length: > 0 } ? seed : StandardBlueprintSheetTemplates.CreateAll().ToArray();
        sheetTemplates = new ConcurrentDictionary<Guid, BlueprintSheetTemplate>(templates.ToDictionary(template => template.Id));
        titleBlocks = new ConcurrentDictionary<Guid, TitleBlockDefinition>(
            templates.Select(template => template.TitleBlock).DistinctBy(block => block.Id).ToDictionary(block => block.Id));
        printStyles = new ConcurrentDictionary<Guid, PrintStyle>(
            templates.Select(template => template.PrintStyle).Concat(StandardPrintStyles.CreateAll()).DistinctBy(style => style.Id).ToDictionary(style => style.Id));
    }

    public Task<IReadOnlyList<BlueprintSheetTemplate>> GetSheetTemplatesAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // ToArray copies the values, so later saves do not change a list already returned.
        return Task.FromResult<IReadOnlyList<BlueprintSheetTemplate>>(sheetTemplates.Values.OrderBy(template => template.Name).ToArray());
    }

    public Task<IReadOnlyList<TitleBlockDefinition>> GetTitleBlocksAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<TitleBlockDefinition>>(titleBlocks.Values.OrderBy(block => block.Name).ToArray());
    }

    public Task<IReadOnlyList<PrintStyle>> GetPrintStylesAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<PrintStyle>>(printStyles.Values.OrderBy(style => style.Name).ToArray());
    }

    public Task SaveSheetTemplateAsync(BlueprintSheetTemplate template, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(template);
        cancellationToken.ThrowIfCancellationRequested();
        // Last write wins by Id. The template's title block and style also overwrite any entries
        // with the same ids.
        sheetTemplates[template.Id] = template;
        titleBlocks[template.TitleBlock.Id] = template.TitleBlock;
        printStyles[template.PrintStyle.Id] = template.PrintStyle;
        return Task.CompletedTask;
    }

    public Task SaveTitleBlockAsync(TitleBlockDefinition titleBlock, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(titleBlock);
        cancellationToken.ThrowIfCancellationRequested();
        titleBlocks[titleBlock.Id] = titleBlock;
        // Values is a snapshot, so replacing entries in the loop is allowed. Rebuilding through
        // the constructor reruns the fit checks against each template's own size and margins.
        foreach (var template in sheetTemplates.Values.Where(t => t.TitleBlock.Id == titleBlock.Id))
            sheetTemplates[template.Id] = new BlueprintSheetTemplate(template.Id, template.Name, template.Size, template.Margins, template.Border, titleBlock, template.PrintStyle, template.DefaultScale, template.RevisionCapacity);
        return Task.CompletedTask;
    }

    public Task SavePrintStyleAsync(PrintStyle printStyle, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(printStyle);
        cancellationToken.ThrowIfCancellationRequested();
        printStyles[printStyle.Id] = printStyle;
        // Each matching template is rebuilt with the new style; the other parts are carried over
        // unchanged.
        foreach (var template in sheetTemplates.Values.Where(t => t.PrintStyle.Id == printStyle.Id))
            sheetTemplates[template.Id] = new BlueprintSheetTemplate(template.Id, template.Name, template.Size, template.Margins, template.Border, template.TitleBlock, printStyle, template.DefaultScale, template.RevisionCapacity);
        return Task.CompletedTask;
    }
}
