/*
 * Wraps one building element's id, name and category name as a bindable row whose IsSelected flag
 * raises change notifications when toggled.
 */
using TordaVel.BuildingModel;

namespace TordaVel.UI.ViewModels;

public sealed class LevelElementSelection : ObservableObject
{
    private bool isSelected;

    public LevelElementSelection(BuildingElement element)
    {
        ElementId = element.Id;
        Name = element.Name;
        Category = element.Category.Name;
    }

    public Guid ElementId { get; }
    public string Name { get; }
    public string Category { get; }
    public bool IsSelected { get => isSelected; set => SetProperty(ref isSelected, value); }
}
