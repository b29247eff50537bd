/*
 * Loads title-block templates from the repository, lets the user rename the selected template and
 * change each field's binding token, and saves the result. Selecting a template rebuilds the field
 * editors, name, summaries and status. Save checks the name and every token against a fixed list,
 * then builds a new definition that keeps the id, bounds, approval region and field geometry. It
 * stores the definition and swaps it into the list in place of the old entry. Repository calls
 * block the calling thread until they complete.
 */
using System.Collections.ObjectModel;
using TordaVel.Reporting.Blueprints;

namespace TordaVel.UI.ViewModels;

/// <summary>
/// Provides constrained title-block template metadata and field editing.
/// </summary>
public sealed class TitleBlockManagerViewModel : ObservableObject
{
    public TitleBlockManagerViewModel(IBlueprintTemplateRepository repository)
    {
        this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
        // The asynchronous load is waited on synchronously, so construction blocks until the
        // repository returns.
        TitleBlocks = new ObservableCollection<TitleBlockDefinition>(repository.GetTitleBlocksAsync().GetAwaiter().GetResult());
        Fields = [];
        SupportedBindings =
        [
            "{Project.Name}",
            "{Project.Number}",
            "{Project.Designation}",
            "{Project.Address}",
            "{Project.Client}",
            "{Project.Firm}",
            "{Project.Designer}",
            "{Project.Checker}",
            "{Project.ArchitectEngineer}",
            "{Project.LicenseNumber}",
            "{Project.PermitNumber}",
            "{Project.JurisdictionReference}",
            "{Project.ApprovalDate}",
            "{Project.SignatureImagePath}",
            "{Project.SealImagePath}",
            "{Project.Copyright}",
            "{Sheet.Number}",
            "{Sheet.Title}",
            "{Sheet.IssueDate}",
            "{Viewport.Scale}",
            "{Revision.Latest.Designation}",
            "{Revision.Latest.Date}",
            "{Revision.History}",
        ];
        // Save is enabled only while a template is selected. The selection setter re-queries this
        // condition.
        SaveCommand = new RelayCommand(Save, () => SelectedTitleBlock is not null);
        // Assigning through the property fills Fields and Status for the first template. With no
        // templates the value stays null, and since the backing field is already null the setter
        // returns early.
        SelectedTitleBlock = TitleBlocks.FirstOrDefault();
    }

    public ObservableCollection<TitleBlockDefinition> TitleBlocks { get; }

    public ObservableCollection<TitleBlockFieldEditorViewModel> Fields { get; }

    public IReadOnlyList<string> SupportedBindings { get; }

    public System.Windows.Input.ICommand SaveCommand { get; }

    public TitleBlockDefinition? SelectedTitleBlock
    {
        get => selectedTitleBlock;
        set
        {
            // Reselecting the same template returns here and keeps any unsaved edits. Any real
            // change discards them, because the editors and name are rebuilt from the stored
            // definition.
            if (!SetProperty(ref selectedTitleBlock, value))
            {
                return;
            }

            Fields.Clear();
            TemplateName = value?.Name ?? "";
            OnPropertyChanged(nameof(BoundsSummary));
            OnPropertyChanged(nameof(ApprovalRegionSummary));
            if (value is not null)
            {
                foreach (var @field in value.Fields)
                {
                    Fields.Add(new TitleBlockFieldEditorViewModel(@field));
                }

                // For example, 6 fields and a 60 × 40.25 region give "6 positioned field(s).
                // Approval region: 60 × 40.3 mm." When the selection becomes null, Status keeps
                // its previous text.
                Status = $"{value.Fields.Count} positioned field(s). Approval region: {value.ApprovalStampRegion.WidthMillimeters:0.#} × {value.ApprovalStampRegion.HeightMillimeters:0.#} mm.";
            }
            ((RelayCommand)SaveCommand).NotifyCanExecuteChanged();
        }
    }

    public string TemplateName
    {
        get => templateName;
        set => SetProperty(ref templateName, value);
    }

    public string Status
    {
        get => status;
        private set => SetProperty(ref status, value);
    }

    public string BoundsSummary => SelectedTitleBlock is null ? "No title block selected" : FormatRectangle(SelectedTitleBlock.Bounds);

    public string ApprovalRegionSummary => SelectedTitleBlock is null ? "No title block selected" : FormatRectangle(SelectedTitleBlock.ApprovalStampRegion);

    private void Save()
    {
        var current = SelectedTitleBlock;
        if (current is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(TemplateName))
        {
            Status = "A title-block name is required.";
            return;
        }

        // The comparison is ordinal and case-sensitive, so "{project.name}" is rejected even
        // though "{Project.Name}" is allowed.
        if (Fields.Any(field => !SupportedBindings.Contains(field.Binding, StringComparer.Ordinal)))
        {
            Status = "Every field must use a supported binding token.";
            return;
        }

        var fields = Fields.Select(field => field.ToDefinition()).ToArray();
        // The key map ignores case. If two fields have keys that differ only in case, ToDictionary
        // throws ArgumentException and nothing is saved.
        var updated = new TitleBlockDefinition(
            current.Id,
            TemplateName,
            current.Bounds,
            current.ApprovalStampRegion,
            fields.ToDictionary(field => field.Key, field => field.Binding, StringComparer.OrdinalIgnoreCase),
            fields);
        // Storage happens before the list changes, so an exception here leaves TitleBlocks and the
        // selection untouched.
        repository.SaveTitleBlockAsync(updated).GetAwaiter().GetResult();
        var index = TitleBlocks.IndexOf(current);
        TitleBlocks[index] = updated;
        // The field is written directly so the setter does not clear and recreate the editors. The
        // existing editors stay bound and still produce the saved bindings.
        selectedTitleBlock = updated;
        OnPropertyChanged(nameof(SelectedTitleBlock));
        Status = $"Saved title block '{updated.Name}'.";
    }

    /// <summary>
    /// A rectangle at X 10, Y 5.24 with size 180 × 60 formats as "X 10, Y 5.2, 180 × 60 mm".
    /// </summary>
    private static string FormatRectangle(SheetRectangle rectangle)
        => $"X {rectangle.XMillimeters:0.#}, Y {rectangle.YMillimeters:0.#}, {rectangle.WidthMillimeters:0.#} × {rectangle.HeightMillimeters:0.#} mm";

    private readonly IBlueprintTemplateRepository repository;
    private TitleBlockDefinition? selectedTitleBlock;
    private string templateName = "";
    private string status = "Select a title block to edit.";
}

/// <summary>
/// Edits the binding while preserving non-text field geometry and rendering policy.
/// </summary>
public sealed class TitleBlockFieldEditorViewModel : ObservableObject
{
    /// <summary>
    /// The original definition is kept so that geometry, label, text height and line policy pass
    /// through unchanged.
    /// </summary>
    public TitleBlockFieldEditorViewModel(TitleBlockFieldDefinition definition)
    {
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        // This is the only editable state, and it starts from the stored binding.
        binding = definition.Binding;
    }

    public TitleBlockFieldDefinition Definition { get; }

    public string Key => Definition.Key;

    public string Label => Definition.Label;

    public string Binding
    {
        get => binding;
        set => SetProperty(ref binding, value);
    }

    public string Position => $"{Definition.Bounds.XMillimeters:0.#}, {Definition.Bounds.YMillimeters:0.#}";

    public string Size => $"{Definition.Bounds.WidthMillimeters:0.#} × {Definition.Bounds.HeightMillimeters:0.#}";

    /// <summary>
    /// Only Binding can differ from the wrapped definition. Every other value is copied from it.
    /// </summary>
    public TitleBlockFieldDefinition ToDefinition()
        => new(Definition.Key, Definition.Label, Binding, Definition.Bounds, Definition.TextHeightMillimeters, Definition.AllowMultipleLines);

    private string binding;
}
