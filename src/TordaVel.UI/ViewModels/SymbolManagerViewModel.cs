/*
 * Backs a symbol-library screen. It lists, searches and filters symbol definitions held by a
 * repository, and imports them from SVG, DXF or package files, either one at a time or for a whole
 * folder. It can also export the selected symbol, edit its name, category and five metadata
 * properties, and delete it. After each successful import or save, the symbol is upserted,
 * RefreshAsync reloads the list, and the affected symbol is reselected by Id. Setting
 * SelectedSymbol re-queries the selection-gated commands, copies metadata into the Edit fields and
 * rebuilds the preview shapes. Expected import and save failures are reported through Status
 * instead of being thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml;
using System.Text.Json;
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using TordaVel.UI.Services;

namespace TordaVel.UI.ViewModels;

/// <summary>
/// Relies on SetProperty from ObservableObject returning whether the value changed; the
/// SelectedSymbol setter uses that result.
/// </summary>
public sealed class SymbolManagerViewModel : ObservableObject
{
    private readonly ISymbolLibraryRepository repository;
    private readonly ISvgSymbolImportService svgImportService;
    private readonly IDxfSymbolImportService dxfImportService;
    private readonly ISymbolPackageService symbolPackageService;
    private readonly IFileDialogService fileDialogService;
    private string query = string.Empty;
    private string importName = string.Empty;
    /// <summary>
    /// Also serves as the fallback category whenever ImportCategory is blank at import time.
    /// </summary>
    private string importCategory = "User Symbols";
    /// <summary>
    /// Width and depth overrides are kept as raw text and parsed only when an import starts. Bad
    /// input therefore surfaces as a failed-import status rather than a binding error.
    /// </summary>
    private string importWidthMeters = string.Empty;
    private string importDepthMeters = string.Empty;
    /// <summary>
    /// These sentinel strings are compared literally in SearchAsync to mean "no filter". They must
    /// stay identical to the first entries of CategoryFilters and SourceFilters.
    /// </summary>
    private string selectedCategoryFilter = "All Categories";
    private string selectedSourceFilter = "All Sources";
    private SymbolDefinition? selectedSymbol;
    private string editName = string.Empty;
    private string editCategory = string.Empty;
    private string editManufacturer = string.Empty;
    private string editModel = string.Empty;
    private string editSku = string.Empty;
    private string editTags = string.Empty;
    private string editNotes = string.Empty;
    private string status = "Ready";
    private string batchImportSummary = "No batch import has been run.";
    private string previewStatus = "Select a symbol to preview its converted TordaVel geometry.";

    public ObservableCollection<SymbolDefinition> Symbols { get; } = new();
    public ObservableCollection<SymbolPreviewItem> PreviewItems { get; } = new();
    /// <summary>
    /// Rebuilt by RefreshCategoryFilters on every refresh, with the sentinel kept as the first
    /// entry.
    /// </summary>
    public ObservableCollection<string> CategoryFilters { get; } = new(["All Categories"]);
    /// <summary>
    /// Apart from the sentinel, each entry is passed verbatim as SourceFormat to the repository
    /// search.
    /// </summary>
    public IReadOnlyList<string> SourceFilters { get; } = ["All Sources", "SVG", "DXF", "FFSYMBOL"];
    public IReadOnlyList<string> SuggestedCategories { get; } = [
        "Living Room", "Bedroom", "Kitchen", "Bathroom", "Office",
        "Appliances", "Fixtures", "Drafting Symbols", "User Symbols"
    ];

    public SymbolManagerViewModel(
        ISymbolLibraryRepository repository,
        ISvgSymbolImportService svgImportService,
        IDxfSymbolImportService dxfImportService,
        ISymbolPackageService symbolPackageService,
        IFileDialogService fileDialogService)
    {
        this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
        this.svgImportService = svgImportService ?? throw new ArgumentNullException(nameof(svgImportService));
        this.dxfImportService = dxfImportService ?? throw new ArgumentNullException(nameof(dxfImportService));
        this.symbolPackageService = symbolPackageService ?? throw new ArgumentNullException(nameof(symbolPackageService));
        this.fileDialogService = fileDialogService ?? throw new ArgumentNullException(nameof(fileDialogService));
        // The last three commands are enabled only while a symbol is selected. Their CanExecute is
        // re-queried from the SelectedSymbol setter.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        SearchCommand = new AsyncRelayCommand(SearchAsync);
        ImportSvgCommand = new AsyncRelayCommand(ImportSvgAsync);
        ImportDxfCommand = new AsyncRelayCommand(ImportDxfAsync);
        ImportTordaVelSymbolCommand = new AsyncRelayCommand(ImportTordaVelSymbolAsync);
        ImportFolderCommand = new AsyncRelayCommand(ImportFolderAsync);
        ExportSelectedCommand = new AsyncRelayCommand(ExportSelectedAsync, () => SelectedSymbol is not null);
        SaveSelectedMetadataCommand = new AsyncRelayCommand(SaveSelectedMetadataAsync, () => SelectedSymbol is not null);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => SelectedSymbol is not null);
    }

    public ICommand RefreshCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand ImportSvgCommand { get; }
    public ICommand ImportDxfCommand { get; }
    public ICommand ImportTordaVelSymbolCommand { get; }
    public ICommand ImportFolderCommand { get; }
    public ICommand ExportSelectedCommand { get; }
    public ICommand SaveSelectedMetadataCommand { get; }
    public ICommand DeleteCommand { get; }

    public string Query { get => query; set => SetProperty(ref query, value); }
    public string SelectedCategoryFilter { get => selectedCategoryFilter; set => SetProperty(ref selectedCategoryFilter, value); }
    public string SelectedSourceFilter { get => selectedSourceFilter; set => SetProperty(ref selectedSourceFilter, value); }

    public string ImportName { get => importName; set => SetProperty(ref importName, value); }
    public string ImportCategory { get => importCategory; set => SetProperty(ref importCategory, value); }
    public string ImportWidthMeters { get => importWidthMeters; set => SetProperty(ref importWidthMeters, value); }
    public string ImportDepthMeters { get => importDepthMeters; set => SetProperty(ref importDepthMeters, value); }

    public SymbolDefinition? SelectedSymbol
    {
        get => selectedSymbol;
        set
        {
            // When SetProperty reports no change, the setter stops here. This avoids reloading the
            // Edit fields, which would overwrite unsaved edits.
            if (!SetProperty(ref selectedSymbol, value))
                return;
            // SelectedSummary has no backing field, so its change notification must be raised by
            // hand here.
            OnPropertyChanged(nameof(SelectedSummary));
            ((AsyncRelayCommand)DeleteCommand).NotifyCanExecuteChanged();
            ((AsyncRelayCommand)ExportSelectedCommand).NotifyCanExecuteChanged();
            ((AsyncRelayCommand)SaveSelectedMetadataCommand).NotifyCanExecuteChanged();
            // Both of the following steps read SelectedSymbol, so they run only after the new
            // value is stored.
            LoadSelectedMetadata();
            RefreshPreview();
        }
    }

    public string EditName { get => editName; set => SetProperty(ref editName, value); }
    public string EditCategory { get => editCategory; set => SetProperty(ref editCategory, value); }
    public string EditManufacturer { get => editManufacturer; set => SetProperty(ref editManufacturer, value); }
    public string EditModel { get => editModel; set => SetProperty(ref editModel, value); }
    public string EditSku { get => editSku; set => SetProperty(ref editSku, value); }
    public string EditTags { get => editTags; set => SetProperty(ref editTags, value); }
    public string EditNotes { get => editNotes; set => SetProperty(ref editNotes, value); }

    /// <summary>
    /// Uses the nominal Dimensions of the symbol, not the geometry bounds that the preview
    /// computes.
    /// </summary>
    public string SelectedSummary => SelectedSymbol is null
        ? "No symbol selected."
        : $"{SelectedSymbol.Name} | {SelectedSymbol.Category} | {SelectedSymbol.Dimensions.WidthMeters:0.###} m x {SelectedSymbol.Dimensions.DepthMeters:0.###} m | {SelectedSymbol.Primitives.Count} primitive(s) | 2D only";
    public string Status { get => status; private set => SetProperty(ref status, value); }
    public string BatchImportSummary { get => batchImportSummary; private set => SetProperty(ref batchImportSummary, value); }
    public string PreviewStatus { get => previewStatus; private set => SetProperty(ref previewStatus, value); }

    public async Task RefreshAsync()
    {
        // ConfigureAwait(true) resumes on the calling context, so the bound collection and
        // property updates that follow run where the await began.
        var symbols = await repository.ListAsync().ConfigureAwait(true);
        // Filters are rebuilt from the full list before it is shown. Calling this after a search
        // replaces the search results with the whole library.
        RefreshCategoryFilters(symbols);
        ReplaceSymbols(symbols);
        Status = $"{symbols.Count} symbol(s) loaded.";
    }

    public async Task SearchAsync()
    {
        // A blank query and the sentinel filters become null, meaning no constraint. For example,
        // "All Categories" with "DXF" gives Category null and SourceFormat "DXF".
        var criteria = new SymbolSearchCriteria
        {
            Query = string.IsNullOrWhiteSpace(Query) ? null : Query,
            Category = SelectedCategoryFilter == "All Categories" ? null : SelectedCategoryFilter,
            SourceFormat = SelectedSourceFilter == "All Sources" ? null : SelectedSourceFilter
        };
        // Unlike RefreshAsync, this leaves CategoryFilters as they were after the last full
        // refresh.
        var symbols = await repository.SearchAsync(criteria).ConfigureAwait(true);
        ReplaceSymbols(symbols);
        Status = $"{symbols.Count} matching symbol(s).";
    }

    public async Task ImportSvgAsync()
    {
        // A blank path means the dialog was cancelled; the method returns without touching Status.
        var path = fileDialogService.SelectSvgSymbol();
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // The options are built inside the try block, so a bad override is caught below. For
            // example, width "abc" shows "SVG import failed: ImportWidthMeters must be a positive
            // number in meters."
            var options = new SvgSymbolImportOptions
            {
                Name = ResolveImportName(path),
                Category = string.IsNullOrWhiteSpace(ImportCategory) ? "User Symbols" : ImportCategory.Trim(),
                WidthMeters = ParseOptionalPositive(ImportWidthMeters, nameof(ImportWidthMeters)),
                DepthMeters = ParseOptionalPositive(ImportDepthMeters, nameof(ImportDepthMeters)),
                InsertionAnchor = PointAnchor.Center
            };
            var symbol = await svgImportService.ImportAsync(path, options).ConfigureAwait(true);
            await repository.UpsertAsync(symbol).ConfigureAwait(true);
            // ImportName is cleared only after the upsert succeeds, so a failed import keeps the
            // name the user typed.
            ImportName = string.Empty;
            await RefreshAsync().ConfigureAwait(true);
            // The refreshed list holds freshly loaded instances, so the new symbol is found by Id,
            // not by reference. The result is null if the symbol is not listed.
            SelectedSymbol = Symbols.FirstOrDefault(item => item.Id == symbol.Id);
            Status = $"Imported SVG symbol '{symbol.Name}'.";
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException or XmlException)
        {
            Status = $"SVG import failed: {exception.Message}";
        }
    }

    public async Task ImportDxfAsync()
    {
        var path = fileDialogService.SelectDxfSymbol();
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            var options = new DxfSymbolImportOptions
            {
                Name = ResolveImportName(path),
                Category = string.IsNullOrWhiteSpace(ImportCategory) ? "User Symbols" : ImportCategory.Trim(),
                WidthMeters = ParseOptionalPositive(ImportWidthMeters, nameof(ImportWidthMeters)),
                DepthMeters = ParseOptionalPositive(ImportDepthMeters, nameof(ImportDepthMeters)),
                InsertionAnchor = PointAnchor.Center
            };
            var symbol = await dxfImportService.ImportAsync(path, options).ConfigureAwait(true);
            await repository.UpsertAsync(symbol).ConfigureAwait(true);
            ImportName = string.Empty;
            await RefreshAsync().ConfigureAwait(true);
            SelectedSymbol = Symbols.FirstOrDefault(item => item.Id == symbol.Id);
            Status = $"Imported DXF symbol '{symbol.Name}'.";
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException)
        {
            Status = $"DXF import failed: {exception.Message}";
        }
    }

    public async Task ImportTordaVelSymbolAsync()
    {
        var path = fileDialogService.SelectTordaVelSymbol();
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // Package import takes no options: the Import name, category and size fields play no
            // part here, and ImportName is not cleared.
            var symbol = await symbolPackageService.ImportAsync(path).ConfigureAwait(true);
            await repository.UpsertAsync(symbol).ConfigureAwait(true);
            await RefreshAsync().ConfigureAwait(true);
            SelectedSymbol = Symbols.FirstOrDefault(item => item.Id == symbol.Id);
            Status = $"Imported TordaVel symbol '{symbol.Name}'.";
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException or JsonException)
        {
            Status = $"TordaVel symbol import failed: {exception.Message}";
        }
    }

    public async Task ImportFolderAsync()
    {
        var folder = fileDialogService.SelectSymbolImportFolder();
        if (string.IsNullOrWhiteSpace(folder)) return;
        if (!Directory.Exists(folder))
        {
            // Both outputs get the same text so the batch panel does not keep a stale earlier
            // summary.
            Status = "Batch symbol import failed: selected folder does not exist.";
            BatchImportSummary = Status;
            return;
        }

        var imported = 0;
        var skipped = 0;
        var failed = 0;
        var details = new List<string>();
        Guid? lastImportedId = null;

        try
        {
            // The shared options are parsed once before the loop. An invalid width or depth aborts
            // the whole batch through the outer catch before any file is read.
            var category = string.IsNullOrWhiteSpace(ImportCategory) ? "User Symbols" : ImportCategory.Trim();
            var widthMeters = ParseOptionalPositive(ImportWidthMeters, nameof(ImportWidthMeters));
            var depthMeters = ParseOptionalPositive(ImportDepthMeters, nameof(ImportDepthMeters));

            // Only the top level of the folder is enumerated, in case-insensitive name order,
            // which fixes both the import order and which file counts as last. For example,
            // "b.svg" sorts after "A.dxf".
            foreach (var path in Directory.EnumerateFiles(folder).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                // Files with other extensions count as skipped, not failed.
                if (!IsSupportedImportExtension(Path.GetExtension(path)))
                {
                    skipped++;
                    continue;
                }

                // Each file gets its own try block, so one bad file, or a failed upsert of it, is
                // recorded with its message and the loop moves on to the next file.
                try
                {
                    var symbol = await ImportSingleBatchSymbolAsync(path, category, widthMeters, depthMeters).ConfigureAwait(true);
                    await repository.UpsertAsync(symbol).ConfigureAwait(true);
                    imported++;
                    // Holds the Id of the last successful file in sort order; that symbol is
                    // selected after the refresh.
                    lastImportedId = symbol.Id;
                }
                catch (Exception exception) when (IsRecoverableImportException(exception))
                {
                    failed++;
                    details.Add($"{Path.GetFileName(path)}: {exception.Message}");
                }
            }

            // The list is refreshed once after the loop rather than once per file.
            await RefreshAsync().ConfigureAwait(true);
            if (lastImportedId is { } id)
                SelectedSymbol = Symbols.FirstOrDefault(symbol => symbol.Id == id);

            Status = $"Batch symbol import complete: {imported} imported, {skipped} skipped, {failed} failed.";
            BatchImportSummary = FormatBatchImportSummary(imported, skipped, failed, details);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Status = $"Batch symbol import failed: {exception.Message}";
            BatchImportSummary = Status;
        }
    }

    public async Task ExportSelectedAsync()
    {
        if (SelectedSymbol is null)
            return;
        try
        {
            // Characters that are invalid in file names become '_', so "Desk/Left" is suggested as
            // "Desk_Left.ffsymbol".
            var suggestedFileName = SanitizeFileName(SelectedSymbol.Name + ".ffsymbol");
            var initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var path = fileDialogService.SelectTordaVelSymbolSavePath(initialDirectory, suggestedFileName);
            if (string.IsNullOrWhiteSpace(path))
                return;

            await symbolPackageService.ExportAsync(SelectedSymbol, path).ConfigureAwait(true);
            Status = $"Exported TordaVel symbol '{SelectedSymbol.Name}'.";
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException)
        {
            Status = $"TordaVel symbol export failed: {exception.Message}";
        }
    }

    public async Task SaveSelectedMetadataAsync()
    {
        if (SelectedSymbol is null)
            return;
        try
        {
            // A blank name or category throws ArgumentException, which the catch below reports; in
            // that case nothing is written.
            ArgumentException.ThrowIfNullOrWhiteSpace(EditName);
            ArgumentException.ThrowIfNullOrWhiteSpace(EditCategory);

            // The copy uses a case-insensitive comparer, so setting "SKU" replaces an existing
            // "sku" entry instead of adding a second key. Properties other than the five edited
            // ones carry over unchanged.
            var properties = new Dictionary<string, string>(SelectedSymbol.Properties, StringComparer.OrdinalIgnoreCase);
            SetOptional(properties, "Manufacturer", EditManufacturer);
            SetOptional(properties, "Model", EditModel);
            SetOptional(properties, "SKU", EditSku);
            SetOptional(properties, "Tags", EditTags);
            SetOptional(properties, "Notes", EditNotes);

            // Keeping the same Id makes the upsert replace the stored symbol. Geometry,
            // dimensions, insertion point and source are copied unchanged.
            var updated = new SymbolDefinition(
                SelectedSymbol.Id,
                EditName.Trim(),
                EditCategory.Trim(),
                SelectedSymbol.Dimensions,
                SelectedSymbol.InsertionPoint,
                SelectedSymbol.Primitives,
                SelectedSymbol.Source,
                properties);
            await repository.UpsertAsync(updated).ConfigureAwait(true);
            await RefreshAsync().ConfigureAwait(true);
            SelectedSymbol = Symbols.FirstOrDefault(symbol => symbol.Id == updated.Id);
            Status = $"Saved symbol metadata for '{updated.Name}'.";
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Status = $"Symbol metadata save failed: {exception.Message}";
        }
    }

    public async Task DeleteAsync()
    {
        if (SelectedSymbol is null)
            return;
        // Id and name are captured first because the refresh changes the selection. ReplaceSymbols
        // looks up the deleted Id, finds nothing, and sets SelectedSymbol to null.
        var id = SelectedSymbol.Id;
        var name = SelectedSymbol.Name;
        var deleted = await repository.DeleteAsync(id).ConfigureAwait(true);
        if (deleted)
        {
            await RefreshAsync().ConfigureAwait(true);
            Status = $"Deleted symbol '{name}'.";
        }
        else
        {
            // The repository reported nothing removed, so the list is left as it is.
            Status = "The selected symbol was not found.";
        }
    }

    /// <summary>
    /// Dispatches on the file extension, ignoring case. Batch imports name each symbol after its
    /// file and never use ImportName, so several files do not end up sharing one name.
    /// </summary>
    private async Task<SymbolDefinition> ImportSingleBatchSymbolAsync(
        string path,
        string category,
        double? widthMeters,
        double? depthMeters)
    {
        var extension = Path.GetExtension(path);
        if (extension.Equals(".svg", StringComparison.OrdinalIgnoreCase))
        {
            var options = new SvgSymbolImportOptions
            {
                Name = ResolveBatchImportName(path),
                Category = category,
                WidthMeters = widthMeters,
                DepthMeters = depthMeters,
                InsertionAnchor = PointAnchor.Center
            };
            return await svgImportService.ImportAsync(path, options).ConfigureAwait(true);
        }
        if (extension.Equals(".dxf", StringComparison.OrdinalIgnoreCase))
        {
            var options = new DxfSymbolImportOptions
            {
                Name = ResolveBatchImportName(path),
                Category = category,
                WidthMeters = widthMeters,
                DepthMeters = depthMeters,
                InsertionAnchor = PointAnchor.Center
            };
            return await dxfImportService.ImportAsync(path, options).ConfigureAwait(true);
        }
        if (extension.Equals(".ffsymbol", StringComparison.OrdinalIgnoreCase))
            return await symbolPackageService.ImportAsync(path).ConfigureAwait(true);
        // Throws InvalidDataException, which IsRecoverableImportException accepts, so the caller
        // would count such a file as failed.
        throw new InvalidDataException($"Unsupported symbol file extension '{extension}'.");
    }

    private static bool IsSupportedImportExtension(string extension)
        => extension.Equals(".svg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".dxf", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".ffsymbol", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Combines the exception types caught by the three single-file commands, so a parser failure
    /// of any format counts as recoverable within a batch.
    /// </summary>
    private static bool IsRecoverableImportException(Exception exception)
        => exception is IOException or InvalidDataException or ArgumentException
            or UnauthorizedAccessException or JsonException or XmlException;

    /// <summary>
    /// Shows at most eight failure lines. With 11 failures, the first 8 are listed, followed by "•
    /// 3 additional failure(s) omitted."
    /// </summary>
    private static string FormatBatchImportSummary(
        int imported,
        int skipped,
        int failed,
        IReadOnlyList<string> details)
    {
        var summary = $"Batch import: {imported} imported, {skipped} skipped, {failed} failed.";
        if (details.Count == 0)
            return summary;
        var shown = details.Take(8).Select(detail => "• " + detail);
        var suffix = details.Count > 8 ? $"{Environment.NewLine}• {details.Count - 8} additional failure(s) omitted." : string.Empty;
        return summary + Environment.NewLine + string.Join(Environment.NewLine, shown) + suffix;
    }

    /// <summary>
    /// A non-blank ImportName wins after trimming. Otherwise the file name without its extension is
    /// used, and the fallback covers a path such as ".svg", whose name part is empty.
    /// </summary>
    private string ResolveImportName(string path)
    {
        if (!string.IsNullOrWhiteSpace(ImportName))
            return ImportName.Trim();
        var fileName = Path.GetFileNameWithoutExtension(path);
        return string.IsNullOrWhiteSpace(fileName) ? "Imported SVG Symbol" : fileName;
    }

    private static string ResolveBatchImportName(string path)
    {
        var fileName = Path.GetFileNameWithoutExtension(path);
        return string.IsNullOrWhiteSpace(fileName) ? "Imported Symbol" : fileName;
    }

    /// <summary>
    /// Falls back to a fixed name when the replaced result is blank.
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(fileName.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "TordaVelSymbol.ffsymbol" : sanitized;
    }

    /// <summary>
    /// Keeps the selection across a reload by matching Id. With no previous selection, the first
    /// symbol is chosen. If the old Id is gone, or the list is empty, the selection becomes null.
    /// </summary>
    private void ReplaceSymbols(IEnumerable<SymbolDefinition> symbols)
    {
        var selectedId = SelectedSymbol?.Id;
        Symbols.Clear();
        foreach (var symbol in symbols) Symbols.Add(symbol);
        SelectedSymbol = selectedId is { } id
            ? Symbols.FirstOrDefault(symbol => symbol.Id == id)
            : Symbols.FirstOrDefault();
    }

    /// <summary>
    /// Categories are de-duplicated and sorted ignoring case, so "Kitchen" and "kitchen" yield one
    /// entry, spelled as first seen.
    /// </summary>
    private void RefreshCategoryFilters(IEnumerable<SymbolDefinition> symbols)
    {
        // Captured before Clear so the earlier choice can be restored afterwards.
        var previous = SelectedCategoryFilter;
        CategoryFilters.Clear();
        CategoryFilters.Add("All Categories");
        foreach (var category in symbols.Select(symbol => symbol.Category).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(category => category, StringComparer.OrdinalIgnoreCase))
            CategoryFilters.Add(category);
        // Contains here compares with the default, case-sensitive string equality. A previous
        // "kitchen" whose listed spelling is now "Kitchen" falls back to "All Categories".
        selectedCategoryFilter = CategoryFilters.Contains(previous) ? previous : "All Categories";
        // The field was assigned directly, so the change is raised by hand. This notifies the view
        // even when the restored value equals the old one.
        OnPropertyChanged(nameof(SelectedCategoryFilter));
    }

    private void LoadSelectedMetadata()
    {
        // With no selection, every Edit field is blanked so that no values from the previous
        // symbol remain.
        if (SelectedSymbol is null)
        {
            EditName = string.Empty;
            EditCategory = string.Empty;
            EditManufacturer = string.Empty;
            EditModel = string.Empty;
            EditSku = string.Empty;
            EditTags = string.Empty;
            EditNotes = string.Empty;
            return;
        }

        EditName = SelectedSymbol.Name;
        EditCategory = SelectedSymbol.Category;
        EditManufacturer = MetadataValue("Manufacturer");
        EditModel = MetadataValue("Model");
        EditSku = MetadataValue("SKU");
        EditTags = MetadataValue("Tags");
        EditNotes = MetadataValue("Notes");
    }

    /// <summary>
    /// Returns an empty string for a missing key, using the lookup rules of the symbol's own
    /// Properties dictionary.
    /// </summary>
    private string MetadataValue(string key)
        => SelectedSymbol?.Properties.TryGetValue(key, out var value) == true ? value : string.Empty;

    /// <summary>
    /// A blank value removes the key instead of storing an empty string; other values are stored
    /// trimmed.
    /// </summary>
    private static void SetOptional(IDictionary<string, string> properties, string key, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            properties.Remove(key);
        else
            properties[key] = value.Trim();
    }

    /// <summary>
    /// Fits the geometry bounds into a 484 by 204 area offset 18 from the origin, using one scale
    /// so the aspect ratio is kept. For bounds 2 m by 1 m, the candidate scales are 242 and 204;
    /// the smaller, 204, wins and gives a 408 by 204 preview.
    /// </summary>
    private void RefreshPreview()
    {
        PreviewItems.Clear();

        if (SelectedSymbol is not { } symbol)
        {
            PreviewStatus = "Select a symbol to preview its converted TordaVel geometry.";
            return;
        }

        var bounds = CalculateBounds(symbol);
        // Clamping degenerate bounds to a tiny positive size avoids dividing by zero for a symbol
        // with zero width or depth.
        var safeWidth = Math.Max(bounds.Width, 0.000000001);
        var safeDepth = Math.Max(bounds.Height, 0.000000001);
        var scale = Math.Min(484d / safeWidth, 204d / safeDepth);
        // A non-finite or non-positive scale would place every shape at an unusable position, so 1
        // is used instead.
        if (!double.IsFinite(scale) || scale <= 0)
            scale = 1;

        // Drawn first so the primitives appear on top of the bounds frame.
        PreviewItems.Add(SymbolPreviewItem.Rectangle(
            X(bounds.Minimum.X),
            Y(bounds.Minimum.Y),
            Length(safeWidth),
            Length(safeDepth),
            "#FF4B5563",
            "#151F2937",
            1));

        foreach (var primitive in symbol.Primitives)
            AddPrimitivePreview(primitive, X, Y, Length, Length);

        // The insertion cross has 7-unit arms and is added last, so it sits above all geometry.
        var insertionX = X(symbol.InsertionPoint.X);
        var insertionY = Y(symbol.InsertionPoint.Y);
        PreviewItems.Add(SymbolPreviewItem.Line(insertionX - 7, insertionY, insertionX + 7, insertionY, "#FFFFD75A", 1.5));
        PreviewItems.Add(SymbolPreviewItem.Line(insertionX, insertionY - 7, insertionX, insertionY + 7, "#FFFFD75A", 1.5));
        var provenance = symbol.Source.SourcePath is null
            ? symbol.Source.SourceFormat
            : symbol.Source.SourceFormat + " | " + Path.GetFileName(symbol.Source.SourcePath);
        PreviewStatus = $"{symbol.Name} preview | {provenance} | {symbol.Dimensions.WidthMeters:0.###} m x {symbol.Dimensions.DepthMeters:0.###} m | {symbol.Primitives.Count} primitive(s)";

        // Maps a model coordinate so the bounds minimum lands at 18. No axis flip is applied, so
        // preview Y grows in the same direction as model Y.
        double X(double value) => 18 + (value - bounds.Minimum.X) * scale;
        double Y(double value) => 18 + (value - bounds.Minimum.Y) * scale;
        // Lengths use the absolute value, so a negative size still draws with a positive extent.
        double Length(double value) => Math.Abs(value * scale);
    }

    private void AddPrimitivePreview(
        SymbolVectorPrimitive primitive,
        Func<double, double> x,
        Func<double, double> y,
        Func<double, double> lengthX,
        Func<double, double> lengthY)
    {
        var stroke = NormalizePreviewColor(primitive.Style.StrokeColor, "#FFE5E7EB");
        var fill = NormalizePreviewColor(primitive.Style.FillColor, "Transparent");
        // Converts meters to preview units at a factor of 80, then clamps to 1 to 4. For example,
        // 0.02 m gives 1.6, and 0.1 m gives 8, clamped to 4.
        var strokeThickness = Math.Clamp(primitive.Style.StrokeThicknessMeters * 80, 1, 4);

        switch (primitive.Kind)
        {
            case SymbolPrimitiveKind.Line:
                // Only the first two points are drawn; a line with fewer than two points is
                // skipped.
                if (primitive.Points.Count >= 2)
                    PreviewItems.Add(SymbolPreviewItem.Line(x(primitive.Points[0].X), y(primitive.Points[0].Y), x(primitive.Points[1].X), y(primitive.Points[1].Y), stroke, strokeThickness));
                break;

            case SymbolPrimitiveKind.Rectangle:
            case SymbolPrimitiveKind.Polyline:
            case SymbolPrimitiveKind.Polygon:
                var points = primitive.Points.Select(point => new Point2D(x(point.X), y(point.Y))).ToArray();
                // Rectangles and polygons are closed and filled; polylines stay open and unfilled.
                // At least two points are needed.
                if (points.Length >= 2)
                    PreviewItems.Add(SymbolPreviewItem.Path(PathData(points, primitive.Kind is SymbolPrimitiveKind.Rectangle or SymbolPrimitiveKind.Polygon), stroke, primitive.Kind is SymbolPrimitiveKind.Rectangle or SymbolPrimitiveKind.Polygon ? fill : "Transparent", strokeThickness));
                break;

            // Points[0] is the center, so the bounding square is offset by the scaled radius on
            // each side. Zero-radius circles are skipped.
            case SymbolPrimitiveKind.Circle when primitive.Points.Count > 0 && primitive.RadiusMeters > 0:
                var radiusX = lengthX(primitive.RadiusMeters);
                PreviewItems.Add(SymbolPreviewItem.Ellipse(x(primitive.Points[0].X) - radiusX, y(primitive.Points[0].Y) - radiusX, radiusX * 2, radiusX * 2, stroke, fill, strokeThickness));
                break;

            // Unlike a circle, Points[0] is passed as the top-left corner, matching how
            // CalculateBounds adds the width and height to that point.
            case SymbolPrimitiveKind.Ellipse when primitive.Points.Count > 0:
                PreviewItems.Add(SymbolPreviewItem.Ellipse(x(primitive.Points[0].X), y(primitive.Points[0].Y), lengthX(primitive.WidthMeters), lengthY(primitive.HeightMeters), stroke, fill, strokeThickness));
                break;

            // The text takes the stroke color. Any kind or guard not matched by a case draws
            // nothing.
            case SymbolPrimitiveKind.Text when primitive.Points.Count > 0 && !string.IsNullOrWhiteSpace(primitive.Text):
                PreviewItems.Add(SymbolPreviewItem.TextItem(x(primitive.Points[0].X), y(primitive.Points[0].Y), primitive.Text, stroke));
                break;
        }
    }

    /// <summary>
    /// Builds a move-then-line path to three decimals and closes it with Z when asked. For example,
    /// (1,2) and (3.14159,4) give "M 1,2 L 3.142,4".
    /// </summary>
    private static string PathData(IReadOnlyList<Point2D> points, bool close)
    {
        if (points.Count == 0) return string.Empty;
        var data = $"M {points[0].X:0.###},{points[0].Y:0.###}";
        for (var index = 1; index < points.Count; index++)
            data += $" L {points[index].X:0.###},{points[index].Y:0.###}";
        return close ? data + " Z" : data;
    }

    /// <summary>
    /// The origin, the nominal far corner and the insertion point are always included, so the
    /// preview shows the declared footprint even when the geometry lies elsewhere. Because the list
    /// is never empty, Min and Max cannot throw.
    /// </summary>
    private static BoundingBox CalculateBounds(SymbolDefinition symbol)
    {
        var points = new List<Point2D>
        {
            new(0, 0),
            new(symbol.Dimensions.WidthMeters, symbol.Dimensions.DepthMeters),
            symbol.InsertionPoint
        };

        foreach (var primitive in symbol.Primitives)
        {
            points.AddRange(primitive.Points);
            if (primitive.Kind == SymbolPrimitiveKind.Circle && primitive.Points.Count > 0)
            {
                var center = primitive.Points[0];
                // Adds the two opposite corners of the circle's square, since its single point is
                // only the center.
                points.Add(new Point2D(center.X - primitive.RadiusMeters, center.Y - primitive.RadiusMeters));
                points.Add(new Point2D(center.X + primitive.RadiusMeters, center.Y + primitive.RadiusMeters));
            }
            else if ((primitive.Kind == SymbolPrimitiveKind.Rectangle || primitive.Kind == SymbolPrimitiveKind.Ellipse)
                && primitive.Points.Count > 0)
            {
                // Adds the far corner from Points[0] plus width and height for rectangles and
                // ellipses.
                points.Add(new Point2D(primitive.Points[0].X + primitive.WidthMeters, primitive.Points[0].Y + primitive.HeightMeters));
            }
        }

        return new BoundingBox(
            new Point2D(points.Min(point => point.X), points.Min(point => point.Y)),
            new Point2D(points.Max(point => point.X), points.Max(point => point.Y)));
    }

    /// <summary>
    /// A blank color or "none", ignoring case, falls back to the given default.
    /// </summary>
    private static string NormalizePreviewColor(string? color, string fallback)
        => string.IsNullOrWhiteSpace(color) || color.Equals("none", StringComparison.OrdinalIgnoreCase) ? fallback : color;

    /// <summary>
    /// Blank input returns null, meaning no override. For example, " 1.5 " parses to 1.5, while
    /// "0", "-2", a non-finite value or unparsable text throws ArgumentException.
    /// </summary>
    private static double? ParseOptionalPositive(string input, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        if (!double.TryParse(input.Trim(), out var value) || !double.IsFinite(value) || value <= 0)
            throw new ArgumentException($"{propertyName} must be a positive number in meters.");
        return value;
    }
}
