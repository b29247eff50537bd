/*
 * Backs a level-editing screen. It mirrors the document's levels into bindable collections and
 * holds the selected level's properties as editable text. Save, new, delete, reorder and element
 * reassignment become commands run through the command history. After each action, Refresh
 * rebuilds Levels from the document, reselects by Id, and then rebuilds the destination choices
 * and the element list for the selection. Document Changed events also trigger Refresh until
 * Dispose unsubscribes, and text is parsed and formatted with the invariant culture, so the
 * decimal separator is a period.
 */
using TordaVel.BuildingModel;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;

namespace TordaVel.UI.ViewModels;

public sealed class LevelManagerViewModel : ObservableObject, IDisposable
{
    private readonly BuildingModelDocument document;
    private readonly ICommandHistory history;
    private BuildingLevel? selectedLevel;
    private BuildingLevel? reassignmentLevel;
    private bool disposed;
    /// <summary>
    /// These editor fields hold the selected level's values as text; Save parses them and Load
    /// writes them back formatted.
    /// </summary>
    private string name = "";
    private string abbreviation = "";
    private string levelNumber = "";
    private string elevation = "";
    private string floorToFloorHeight = "";
    private string defaultWallHeight = "";
    private string defaultCeilingHeight = "";
    private BuildingLevelType levelType;
    private string status = "";
    public ObservableCollection<BuildingLevel> Levels { get; } = new();
    /// <summary>
    /// Holds every level except the selected one, which are the candidate destinations for Delete
    /// and ReassignSelected.
    /// </summary>
    public ObservableCollection<BuildingLevel> ReassignmentLevels { get; } = new();
    public ObservableCollection<LevelElementSelection> Elements { get; } = new();
    public IReadOnlyList<BuildingLevelType> LevelTypes { get; } = Enum.GetValues<BuildingLevelType>();

    public LevelManagerViewModel(BuildingModelDocument document, ICommandHistory history)
    {
        this.document = document ?? throw new ArgumentNullException(nameof(document));
        this.history = history ?? throw new ArgumentNullException(nameof(history));
        SaveCommand = new RelayCommand(Save);
        NewCommand = new RelayCommand(BeginNew);
        DeleteCommand = new RelayCommand(Delete);
        MoveUpCommand = new RelayCommand(() => Move(-1));
        MoveDownCommand = new RelayCommand(() => Move(1));
        ReassignSelectedCommand = new RelayCommand(ReassignSelected);
        // An empty document gets a default level through the history before the Changed
        // subscription, so that addition causes no refresh here; the explicit Refresh below picks
        // it up.
        if (document.Levels.Count == 0) history.Execute(new AddBuildingLevelCommand(document, DefaultLevel()));
        document.Changed += OnModelChanged;
        Refresh();
        SelectedLevel = Levels.FirstOrDefault();
    }

    public ICommand SaveCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }
    public ICommand ReassignSelectedCommand { get; }

    public BuildingLevel? SelectedLevel
    {
        get => selectedLevel;
        set
        {
            // Load and the related lists run only when the value changes; Refresh calls
            // RefreshRelatedCollections itself for the case where it does not.
            if (!SetProperty(ref selectedLevel, value)) return;
            // Load(null) leaves the fields as they are, which BeginNew relies on before filling
            // them.
            Load(value);
            RefreshRelatedCollections();
        }
    }

    public BuildingLevel? ReassignmentLevel
    {
        get => reassignmentLevel;
        set => SetProperty(ref reassignmentLevel, value);
    }

    public string Name { get => name; set => SetProperty(ref name, value); }
    public string Abbreviation { get => abbreviation; set => SetProperty(ref abbreviation, value); }
    public string LevelNumber { get => levelNumber; set => SetProperty(ref levelNumber, value); }
    public string Elevation { get => elevation; set => SetProperty(ref elevation, value); }
    public string FloorToFloorHeight { get => floorToFloorHeight; set => SetProperty(ref floorToFloorHeight, value); }
    public string DefaultWallHeight { get => defaultWallHeight; set => SetProperty(ref defaultWallHeight, value); }
    public string DefaultCeilingHeight { get => defaultCeilingHeight; set => SetProperty(ref defaultCeilingHeight, value); }
    public BuildingLevelType LevelType { get => levelType; set => SetProperty(ref levelType, value); }
    public string Status { get => status; private set => SetProperty(ref status, value); }

    private void Save()
    {
        try
        {
            // The level number must be an integer, elevation any finite number including zero or
            // negative, and the three heights finite and above zero; '1e3' passes as 1000, while
            // '2,5' fails because commas are not accepted.
            if (!int.TryParse(LevelNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || !TryNumber(Elevation, out var elev) || !TryPositive(FloorToFloorHeight, out var height) || !TryPositive(DefaultWallHeight, out var wall) || !TryPositive(DefaultCeilingHeight, out var ceiling))
            {
                Status = "Enter a valid level number, elevation, and positive heights in meters.";
                return;
            }
            // An edit keeps the selected level's Id, display order and metadata; a new level gets
            // a fresh Id and the next display order, e.g. existing orders 0, 1, 4 give 5, or 0
            // when there are no levels.
            var level = new BuildingLevel(SelectedLevel?.Id ?? Guid.NewGuid(), Name, Abbreviation, number, elev, height, wall, ceiling,
                SelectedLevel?.DisplayOrder ?? (Levels.Count == 0 ? 0 : Levels.Max(x => x.DisplayOrder)+1), LevelType, SelectedLevel?.Metadata);
            // A null selection, as left by BeginNew, means add; otherwise the level with the same
            // Id is updated.
            history.Execute(SelectedLevel is null ? new AddBuildingLevelCommand(document, level) : new UpdateBuildingLevelCommand(document, level));
            // Reselecting by Id makes a newly added level the selection.
            Refresh(level.Id);
            Status = $"Level '{level.Name}' saved.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { Status = exception.Message; }
    }

    private void Delete()
    {
        if (SelectedLevel is null) { Status = "Select a level to delete."; return; }
        try
        {
            // Whether the level still owns elements decides if a destination level is required.
            var hasElements = document.Elements.Any(element => element.LevelId == SelectedLevel.Id);
            if (hasElements && ReassignmentLevel is null) { Status = "This level contains elements. Select a reassignment level before deleting it."; return; }
            var deletedName = SelectedLevel.Name;
            // The destination Id is passed only when there are elements to move, otherwise null.
            history.Execute(new DeleteBuildingLevelCommand(document, SelectedLevel.Id, hasElements ? ReassignmentLevel!.Id : null, "Level Manager"));
            Refresh();
            // After deletion the selection falls back to the first remaining level, or null if
            // none remain.
            SelectedLevel = Levels.FirstOrDefault();
            Status = $"Level '{deletedName}' deleted.";
        }
        catch (Exception exception) when (exception is InvalidOperationException or KeyNotFoundException) { Status = exception.Message; }
    }

    private void ReassignSelected()
    {
        // Ids come from the checked rows of Elements, which only lists elements of the selected
        // level.
        var ids = Elements.Where(element => element.IsSelected).Select(element => element.ElementId).ToArray();
        if (ReassignmentLevel is null) { Status = "Select a destination level."; return; }
        if (ids.Length == 0) { Status = "Select at least one element."; return; }
        // The name is read first: the refresh resets the destination selection.
        var destination = ReassignmentLevel;
        history.Execute(new AssignElementsToLevelCommand(document, ids, destination.Id, "Level Manager"));
        Refresh(SelectedLevel?.Id);
        Status = $"{ids.Length} element(s) moved to '{destination.Name}'.";
    }

    private void Move(int direction)
    {
        if (SelectedLevel is null) return;
        var levels = document.Levels;
        // The position comes from the document's level order rather than DisplayOrder values, so
        // the swap partner is the adjacent entry in that list.
        var index = levels.ToList().FindIndex(level => level.Id == SelectedLevel.Id);
        var target = index + direction;
        // Moving the first level up, the last level down, or a selection not found in the document
        // does nothing.
        if (index < 0 || target < 0 || target >= levels.Count) return;
        var current = levels[index];
        var other = levels[target];
        // Both replacements run inside one executed command; current and other are captured
        // beforehand, so each copy takes the other's original order, e.g. orders 2 and 1 become 1
        // and 2.
        history.Execute(new DelegateModelCommand(document, "Reorder building levels", model =>
        {
            model.ReplaceLevel(Copy(current, other.DisplayOrder));
            model.ReplaceLevel(Copy(other, current.DisplayOrder));
        }));
        Refresh(current.Id);
        Status = $"Level '{current.Name}' reordered.";
    }

    private void BeginNew()
    {
        SelectedLevel = null;
        // Name and abbreviation use the count plus one, e.g. three levels give 'Level 4' and 'L4',
        // whether or not those names already exist.
        Name = $"Level {Levels.Count + 1}";
        Abbreviation = $"L{Levels.Count + 1}";
        // The level number is the highest existing number plus one, or 1 when there are none;
        // elevation starts at the highest TopElevationMeters, or 0, with at most three decimals.
        LevelNumber = (Levels.Select(level => level.LevelNumber).DefaultIfEmpty(0).Max() + 1).ToString(CultureInfo.InvariantCulture);
        Elevation = (Levels.Select(level => level.TopElevationMeters).DefaultIfEmpty(0).Max()).ToString("0.###", CultureInfo.InvariantCulture);
        // Heights are preset as text in the form Save parses.
        FloorToFloorHeight = "3.048"; DefaultWallHeight = "2.743"; DefaultCeilingHeight = "2.438"; LevelType = BuildingLevelType.Standard;
        Status = "Enter the new level properties and choose Save.";
    }

    private void Refresh(Guid? selectId = null)
    {
        // An explicit Id takes precedence; otherwise the current selection's Id is kept, so the
        // selection survives the model replacing level instances.
        var previousId = selectId ?? SelectedLevel?.Id;
        Levels.Clear();
        foreach (var level in document.Levels) Levels.Add(level);
        // If that Id no longer exists in the document, the selection becomes null.
        SelectedLevel = previousId is { } id ? Levels.FirstOrDefault(level => level.Id == id) : null;
        // This runs even when SelectedLevel did not change, so the element and destination lists
        // always follow the current document.
        RefreshRelatedCollections();
    }

    private void RefreshRelatedCollections()
    {
        ReassignmentLevels.Clear();
        foreach (var level in document.Levels.Where(level => level.Id != SelectedLevel?.Id)) ReassignmentLevels.Add(level);
        // The destination resets to the first candidate, discarding any earlier choice.
        ReassignmentLevel = ReassignmentLevels.FirstOrDefault();
        Elements.Clear();
        if (SelectedLevel is null) return;
        // Elements are ordered by category name, then by element name.
        foreach (var element in document.Elements.Where(element => element.LevelId == SelectedLevel.Id).OrderBy(element => element.Category.Name).ThenBy(element => element.Name))
            Elements.Add(new LevelElementSelection(element));
    }

    private void Load(BuildingLevel? level)
    {
        if (level is null) return;
        Name = level.Name; Abbreviation = level.Abbreviation; LevelNumber = level.LevelNumber.ToString(CultureInfo.InvariantCulture);
        Elevation = level.ElevationMeters.ToString("0.###", CultureInfo.InvariantCulture);
        FloorToFloorHeight = level.FloorToFloorHeightMeters.ToString("0.###", CultureInfo.InvariantCulture);
        DefaultWallHeight = level.DefaultWallHeightMeters.ToString("0.###", CultureInfo.InvariantCulture);
        DefaultCeilingHeight = level.DefaultCeilingHeightMeters.ToString("0.###", CultureInfo.InvariantCulture);
        LevelType = level.LevelType;
    }

    /// <summary>
    /// The flag skips a refresh if an event reaches the handler after Dispose.
    /// </summary>
    private void OnModelChanged(object? sender, BuildingModelChangedEventArgs e) { if (!disposed) Refresh(); }
    /// <summary>
    /// Unsubscribing stops the document's event from referencing this view model; repeated calls
    /// return early.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; document.Changed -= OnModelChanged; }
    /// <summary>
    /// Rejects NaN and infinities, which double.TryParse would otherwise accept, and only accepts
    /// invariant-culture formatting.
    /// </summary>
    private static bool TryNumber(string value, out double result) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) && double.IsFinite(result);
    /// <summary>
    /// Zero and negative values fail.
    /// </summary>
    private static bool TryPositive(string value, out double result) => TryNumber(value, out result) && result > 0d;
    private static BuildingLevel DefaultLevel() => new(Guid.NewGuid(), "Level 1", "L1", 1, 0, 3.048, 2.7432, 2.4384, 0, BuildingLevelType.Standard);
    /// <summary>
    /// Every property is copied except DisplayOrder, which Move swaps between two levels.
    /// </summary>
    private static BuildingLevel Copy(BuildingLevel level, int displayOrder) => new(level.Id, level.Name, level.Abbreviation, level.LevelNumber,
        level.ElevationMeters, level.FloorToFloorHeightMeters, level.DefaultWallHeightMeters, level.DefaultCeilingHeightMeters, displayOrder, level.LevelType, level.Metadata);
}
