/*
 * Opens the blueprint sheet editor window; it takes no arguments and returns nothing.
 */
namespace TordaVel.UI.Services;

public interface IBlueprintSheetEditorWindowService
{
    void Show();
}
