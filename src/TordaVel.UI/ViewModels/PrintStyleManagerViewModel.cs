/*
 * Lets the user pick a print style, edit its name, output mode and per-role line settings, and
 * save or copy it. The constructor loads the styles from the repository synchronously and selects
 * the first one. Changing the selection rebuilds the editable line rows in role order. Save and
 * Duplicate both build a new PrintStyle from the current edits through TryCreate, persist it by
 * blocking on the repository, and then update the Styles list. Validation errors appear only as
 * Status text.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using TordaVel.Reporting.Blueprints;

namespace TordaVel.UI.ViewModels;

public sealed class PrintStyleManagerViewModel : ObservableObject
{
    private readonly IBlueprintTemplateRepository repository;
    private PrintStyle? selectedStyle;
    private PrintOutputMode outputMode;
    private string styleName = "";
    private string status = "Select a print style.";

    public PrintStyleManagerViewModel(IBlueprintTemplateRepository repository)
    {
        this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
        // Blocks until the repository returns; GetResult rethrows a failure as the original
        // exception out of the constructor.
        Styles = new ObservableCollection<PrintStyle>(repository.GetPrintStylesAsync().GetAwaiter().GetResult());
        Lines = [];
        OutputModes = Enum.GetValues<PrintOutputMode>();
        Patterns = Enum.GetValues<BlueprintLinePattern>();
        // Both commands are enabled only while a style is selected; the SelectedStyle setter
        // re-raises their CanExecute.
        SaveCommand = new RelayCommand(Save, () => SelectedStyle is not null);
        DuplicateCommand = new RelayCommand(Duplicate, () => SelectedStyle is not null);
        SelectedStyle = Styles.FirstOrDefault();
    }

    public ObservableCollection<PrintStyle> Styles { get; }
    public ObservableCollection<PrintLineEditorRow> Lines { get; }
    public IReadOnlyList<PrintOutputMode> OutputModes { get; }
    public IReadOnlyList<BlueprintLinePattern> Patterns { get; }
    public ICommand SaveCommand { get; }
    public ICommand DuplicateCommand { get; }
    public PrintStyle? SelectedStyle
    {
        get => selectedStyle;
        set
        {
            // When SetProperty reports no change, the existing rows and unsaved edits are left
            // untouched.
            if (!SetProperty(ref selectedStyle, value)) return;
            Lines.Clear();
            // Clearing the selection leaves an empty name and Monochrome mode.
            StyleName = value?.Name ?? "";
            OutputMode = value?.OutputMode ?? PrintOutputMode.Monochrome;
            if (value is not null)
                foreach (var pair in value.Lines.OrderBy(pair => pair.Key))
                    Lines.Add(new PrintLineEditorRow(pair.Key, pair.Value));
            ((RelayCommand)SaveCommand).NotifyCanExecuteChanged();
            ((RelayCommand)DuplicateCommand).NotifyCanExecuteChanged();
        }
    }
    public string StyleName { get => styleName; set => SetProperty(ref styleName, value); }
    public PrintOutputMode OutputMode { get => outputMode; set => SetProperty(ref outputMode, value); }
    public string Status { get => status; private set => SetProperty(ref status, value); }
    private void Save()
    {
        if (SelectedStyle is null) return;
        // Reuses the selected style's id, unlike Duplicate, which draws a new Guid.
        if (!TryCreate(SelectedStyle.Id, out var style)) return;
        repository.SavePrintStyleAsync(style).GetAwaiter().GetResult();
        var index = Styles.IndexOf(SelectedStyle);
        Styles[index] = style;
        // Assigns the field directly so the setter does not clear and rebuild Lines; the change
        // notification is raised by hand instead.
        selectedStyle = style;
        OnPropertyChanged(nameof(SelectedStyle));
        Status = "Saved print style '" + style.Name + "'.";
    }
    private void Duplicate()
    {
        if (!TryCreate(Guid.NewGuid(), out var style)) return;
        // Appends " Copy" to the name, so "Plan" becomes "Plan Copy", and keeps the new id, lines
        // and mode.
        style = new PrintStyle(style.Id, style.Name + " Copy", style.Lines, style.OutputMode);
        repository.SavePrintStyleAsync(style).GetAwaiter().GetResult();
        Styles.Add(style);
        // Going through the setter here reloads the rows and name from the new copy.
        SelectedStyle = style;
        Status = "Created print style '" + style.Name + "'.";
    }
    private bool TryCreate(Guid id, out PrintStyle style)
    {
        // On failure the out value is a standard monochrome style only to satisfy the out
        // parameter; both callers return as soon as TryCreate reports false.
        try
        {
            // Whitespace-only names are rejected through the same catch path as bad line values.
            if (string.IsNullOrWhiteSpace(StyleName)) throw new ArgumentException("A print-style name is required.");
            // Each row's ToDefinition may throw ArgumentException, which the catch below turns
            // into a status message.
            var lines = Lines.ToDictionary(row => row.Role, row => row.ToDefinition());
            style = new PrintStyle(id, StyleName, lines, OutputMode);
            Status = "";
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        { Status = "Print style rejected: " + exception.Message; style = StandardPrintStyles.CreateMonochrome(); return false; }
    }
}

/// <summary>
/// One editable line setting for a role, kept as text so the user can type freely until
/// ToDefinition validates it.
/// </summary>
public sealed class PrintLineEditorRow
{
    public PrintLineEditorRow(BlueprintLineRole role, LineStyleDefinition line)
    { Role = role; WidthMillimeters = line.WidthMillimeters.ToString("0.###", CultureInfo.InvariantCulture); Pattern = line.Pattern; Red = line.Color.Red.ToString(CultureInfo.InvariantCulture); Green = line.Color.Green.ToString(CultureInfo.InvariantCulture); Blue = line.Color.Blue.ToString(CultureInfo.InvariantCulture); }
    public BlueprintLineRole Role { get; }
    public string WidthMillimeters { get; set; }
    public BlueprintLinePattern Pattern { get; set; }
    public string Red { get; set; }
    public string Green { get; set; }
    public string Blue { get; set; }
    public LineStyleDefinition ToDefinition()
    {
        // Width must be finite and within (0, 5] mm: "0.35" passes, while "0" and "5.01" throw.
        if (!double.TryParse(WidthMillimeters, NumberStyles.Float, CultureInfo.InvariantCulture, out var width) || !double.IsFinite(width) || width <= 0 || width > 5)
            throw new ArgumentException($"{Role} width must be greater than 0 and no more than 5 mm.");
        return new LineStyleDefinition(width, Pattern, new PrintColor(ParseByte(Red, "red"), ParseByte(Green, "green"), ParseByte(Blue, "blue")));
    }
    /// <summary>
    /// The Integer style allows surrounding whitespace and a sign; "256" and "-1" fall outside the
    /// byte range and throw.
    /// </summary>
    private static byte ParseByte(string value, string component)
    {
        if (!byte.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
            throw new ArgumentException("The " + component + " color component must be from 0 through 255.");
        return result;
    }
}
