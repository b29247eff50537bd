/*
 * Turns a template into a sheet by copying its size and margins and passing only the ids of its
 * title block and print style, so the sheet refers to those definitions rather than holding
 * copies. Sheet id, number, title and viewports pass through unchanged; only the template is
 * null-checked here.
 */
using System.Text.Json.Serialization;

namespace TordaVel.Reporting.Blueprints;

/// <summary>
/// Creates one sheet from a template while preserving the live template relationship.
/// </summary>
public sealed class BlueprintSheetFactory : IBlueprintSheetFactory
{
    public BlueprintSheet Create(
        BlueprintSheetTemplate template,
        Guid sheetId,
        string sheetNumber,
        string drawingTitle,
        IReadOnlyList<DrawingViewport>? viewports = null)
    {
        ArgumentNullException.ThrowIfNull(template);
        return new BlueprintSheet(
            sheetId,
            sheetNumber,
            drawingTitle,
            template.Size,
            template.Margins,
            template.TitleBlock.Id,
            template.PrintStyle.Id,
            viewports);
    }
}
