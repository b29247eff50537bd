/*
 * Backs a screen for editing master materials, suppliers and assembly templates, keeping bound
 * collections and string-based editor fields in step with the repositories. Selecting an item in a
 * list copies it into the editor fields. The Add, Update and Save commands parse those fields back
 * into domain objects, write them, re-run the matching search and reselect the saved item by id. A
 * supplier filter narrows the master list by checking each material's supplier mappings, and a
 * supplier CSV import switches that filter to the imported supplier. Most failures are caught by
 * exception type and reported through Status instead of being thrown.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using TordaVel.Core.Configuration;
using TordaVel.Materials;
using TordaVel.UI.Services;

namespace TordaVel.UI.ViewModels;

public sealed class ProfessionalMaterialsViewModel : ObservableObject
{
    private readonly IMasterMaterialRepository masterMaterialRepository;
    private readonly ISupplierRepository supplierRepository;
    private readonly ISupplierMaterialMappingRepository supplierMappingRepository;
    private readonly IMaterialAssemblyRepository assemblyRepository;
    private readonly ISupplierMaterialImportService supplierImportService;
    private readonly ISupplierMaterialCsvSerializer supplierCsvSerializer;
    private readonly IFileDialogService fileDialogService;
    /// <summary>
    /// Supplies the default folder offered by the supplier mapping export dialog.
    /// </summary>
    private readonly ApplicationPaths paths;

    /// <summary>
    /// Search text for master materials; a blank or whitespace value is sent to the repository as
    /// null, so no text filter applies.
    /// </summary>
    private string masterQuery = string.Empty;
    private string assemblyQuery = string.Empty;
    /// <summary>
    /// Single message line written by the commands and loaders below; whichever write happens last
    /// is what the view shows.
    /// </summary>
    private string status = "Ready";
    private MasterMaterialDefinition? selectedMasterMaterial;
    private SupplierDefinition? selectedSupplier;
    private MaterialAssemblyDefinition? selectedAssembly;
    private MaterialAssemblyComponent? selectedAssemblyComponent;
    private MasterMaterialDefinition? selectedComponentMasterMaterial;
    /// <summary>
    /// Starts at All, so the first master search is unfiltered. The filter rebuild and the import
    /// write this field directly to avoid the property setter's extra background search.
    /// </summary>
    private SupplierFilterOption selectedMasterSupplierFilter = SupplierFilterOption.All;

    // Master material editor fields
    private string masterMaterialNumber = string.Empty;
    private string masterCategory = "FRAMING";
    private string masterSubCategory = "Framing Lumber";
    private string masterName = string.Empty;
    private string masterDescription = string.Empty;
    private string masterMaterialType = "General";
    private MaterialUnit masterUnit;
    /// <summary>
    /// Numeric editor values are held as text so the view can keep partial input; they are parsed
    /// with invariant culture only when a material or component is built.
    /// </summary>
    private string masterWasteFactor = "0";
    private string masterRValue = string.Empty;
    private string masterFireRating = string.Empty;
    private MaterialUseLocation masterUseLocation = MaterialUseLocation.Interior;
    private MoistureResistanceClass masterMoistureResistance;
    private string masterColor = string.Empty;
    private string masterFinish = string.Empty;
    private string masterManufacturer = string.Empty;
    private string masterModel = string.Empty;
    private string masterUpc = string.Empty;
    private string masterNotes = string.Empty;

    // Supplier editor fields
    private string supplierName = string.Empty;
    private string supplierWebsite = string.Empty;
    private string supplierAddress = string.Empty;
    private string supplierPhone = string.Empty;

    // Assembly editor fields
    private string assemblyName = string.Empty;
    private string assemblyCategory = "Wall";
    private string assemblyDescription = string.Empty;
    private string componentQuantityFormula = string.Empty;
    private string componentWasteFactor = "0";

    public ObservableCollection<MasterMaterialDefinition> MasterMaterials { get; } = [];

    public ObservableCollection<SupplierDefinition> Suppliers { get; } = [];

    /// <summary>
    /// Begins with the All option; RefreshMasterSupplierFilters rebuilds it after every supplier
    /// load, again with All first.
    /// </summary>
    public ObservableCollection<SupplierFilterOption> MasterSupplierFilters { get; } = [SupplierFilterOption.All];

    public ObservableCollection<SupplierMaterialMapping> SupplierMappings { get; } = [];

    /// <summary>
    /// Filled only by a supplier import and replaced as a whole on the next successful import.
    /// </summary>
    public ObservableCollection<SupplierMaterialReviewItem> ImportReviewItems { get; } = [];

    public ObservableCollection<MaterialAssemblyDefinition> Assemblies { get; } = [];

    /// <summary>
    /// AssemblyComponents holds the components as last loaded from the repository.
    /// EditableAssemblyComponents below is the working list that the add and remove commands change
    /// and that SaveAssemblyAsync writes.
    /// </summary>
    public ObservableCollection<MaterialAssemblyComponent> AssemblyComponents { get; } = [];

    public ObservableCollection<MaterialAssemblyComponent> EditableAssemblyComponents { get; } = [];

    /// <summary>
    /// Enum value lists for the drop-downs, computed once per instance.
    /// </summary>
    public IReadOnlyList<MaterialUnit> MaterialUnits { get; } = Enum.GetValues<MaterialUnit>();

    public IReadOnlyList<MaterialUseLocation> UseLocations { get; } = Enum.GetValues<MaterialUseLocation>();

    public IReadOnlyList<MoistureResistanceClass> MoistureResistanceClasses { get; } = Enum.GetValues<MoistureResistanceClass>();

    public ProfessionalMaterialsViewModel(
        IMasterMaterialRepository masterMaterialRepository,
        ISupplierRepository supplierRepository,
        ISupplierMaterialMappingRepository supplierMappingRepository,
        IMaterialAssemblyRepository assemblyRepository,
        ISupplierMaterialImportService supplierImportService,
        ISupplierMaterialCsvSerializer supplierCsvSerializer,
        IFileDialogService fileDialogService,
        ApplicationPaths paths)
    {
        // Each dependency is required; a null argument fails construction immediately rather than
        // surfacing later inside a command.
        this.masterMaterialRepository = masterMaterialRepository ?? throw new ArgumentNullException(nameof(masterMaterialRepository));
        this.supplierRepository = supplierRepository ?? throw new ArgumentNullException(nameof(supplierRepository));
        this.supplierMappingRepository = supplierMappingRepository ?? throw new ArgumentNullException(nameof(supplierMappingRepository));
        this.assemblyRepository = assemblyRepository ?? throw new ArgumentNullException(nameof(assemblyRepository));
        this.supplierImportService = supplierImportService ?? throw new ArgumentNullException(nameof(supplierImportService));
        this.supplierCsvSerializer = supplierCsvSerializer ?? throw new ArgumentNullException(nameof(supplierCsvSerializer));
        this.fileDialogService = fileDialogService ?? throw new ArgumentNullException(nameof(fileDialogService));
        this.paths = paths ?? throw new ArgumentNullException(nameof(paths));

        // Task-returning methods are wrapped in async commands. The three New commands and the
        // component add and remove commands are synchronous because they only touch in-memory
        // editor state.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        SearchMasterMaterialsCommand = new AsyncRelayCommand(SearchMasterMaterialsAsync);
        NewMasterMaterialCommand = new RelayCommand(ClearMasterEditor);
        AddMasterMaterialCommand = new AsyncRelayCommand(AddMasterMaterialAsync);
        UpdateMasterMaterialCommand = new AsyncRelayCommand(UpdateMasterMaterialAsync);
        DeleteMasterMaterialCommand = new AsyncRelayCommand(DeleteMasterMaterialAsync);
        NewSupplierCommand = new RelayCommand(ClearSupplierEditor);
        AddSupplierCommand = new AsyncRelayCommand(AddSupplierAsync);
        UpdateSupplierCommand = new AsyncRelayCommand(UpdateSupplierAsync);
        DeleteSupplierCommand = new AsyncRelayCommand(DeleteSupplierAsync);
        ImportSupplierProductsCommand = new AsyncRelayCommand(ImportSupplierProductsAsync);
        ExportSupplierMappingsCommand = new AsyncRelayCommand(ExportSupplierMappingsAsync);
        SearchAssembliesCommand = new AsyncRelayCommand(SearchAssembliesAsync);
        NewAssemblyCommand = new RelayCommand(ClearAssemblyEditor);
        SaveAssemblyCommand = new AsyncRelayCommand(SaveAssemblyAsync);
        AddAssemblyComponentCommand = new RelayCommand(AddAssemblyComponent);
        RemoveAssemblyComponentCommand = new RelayCommand(RemoveAssemblyComponent);
    }

    public ICommand RefreshCommand { get; }

    public ICommand SearchMasterMaterialsCommand { get; }

    public ICommand NewMasterMaterialCommand { get; }

    public ICommand AddMasterMaterialCommand { get; }

    public ICommand UpdateMasterMaterialCommand { get; }

    public ICommand DeleteMasterMaterialCommand { get; }

    public ICommand NewSupplierCommand { get; }

    public ICommand AddSupplierCommand { get; }

    public ICommand UpdateSupplierCommand { get; }

    public ICommand DeleteSupplierCommand { get; }

    public ICommand ImportSupplierProductsCommand { get; }

    public ICommand ExportSupplierMappingsCommand { get; }

    public ICommand SearchAssembliesCommand { get; }

    public ICommand NewAssemblyCommand { get; }

    public ICommand SaveAssemblyCommand { get; }

    public ICommand AddAssemblyComponentCommand { get; }

    public ICommand RemoveAssemblyComponentCommand { get; }

    public string MasterQuery
    {
        get => masterQuery;
        set => SetProperty(ref masterQuery, value);
    }

    public string AssemblyQuery
    {
        get => assemblyQuery;
        set => SetProperty(ref assemblyQuery, value);
    }

    public string Status
    {
        get => status;
        private set => SetProperty(ref status, value);
    }

    public MasterMaterialDefinition? SelectedMasterMaterial
    {
        get => selectedMasterMaterial;
        set
        {
            // SetProperty returns false when the value is unchanged, so reselecting the same
            // material neither reloads the editor nor re-queries mappings.
            if (!SetProperty(ref selectedMasterMaterial, value))
            {
                return;
            }

            // A null selection leaves the editor text as it was; only the mapping list is cleared.
            if (value is not null)
            {
                LoadMasterEditor(value);
            }

            // Started without awaiting so the setter stays synchronous. The loader clears
            // SupplierMappings before its first await, and its later Status message can replace
            // one set by the caller.
            _ = LoadSupplierMappingsAsync(value);
        }
    }

    public SupplierDefinition? SelectedSupplier
    {
        get => selectedSupplier;
        set
        {
            if (!SetProperty(ref selectedSupplier, value))
            {
                return;
            }

            // Deselecting a supplier keeps the editor fields; ClearSupplierEditor is what blanks
            // them.
            if (value is not null)
            {
                LoadSupplierEditor(value);
            }
        }
    }

    public SupplierFilterOption SelectedMasterSupplierFilter
    {
        get => selectedMasterSupplierFilter;
        set
        {
            // A null value is stored as All, so later reads of SupplierId never run into a null
            // option.
            var normalized = value ?? SupplierFilterOption.All;
            if (!SetProperty(ref selectedMasterSupplierFilter, normalized))
            {
                return;
            }

            // Changing the filter re-runs the master search in the background; the setter returns
            // before the list is updated.
            _ = SearchMasterMaterialsAsync();
        }
    }

    public MaterialAssemblyDefinition? SelectedAssembly
    {
        get => selectedAssembly;
        set
        {
            if (!SetProperty(ref selectedAssembly, value))
            {
                return;
            }

            if (value is not null)
            {
                LoadAssemblyEditor(value);
            }

            // Loading replaces both component lists, so any unsaved changes in
            // EditableAssemblyComponents are discarded.
            _ = LoadAssemblyComponentsAsync(value);
        }
    }

    public MaterialAssemblyComponent? SelectedAssemblyComponent
    {
        get => selectedAssemblyComponent;
        set
        {
            // Clearing the selection returns early and leaves the formula and waste fields
            // untouched.
            if (!SetProperty(ref selectedAssemblyComponent, value) || value is null)
            {
                return;
            }

            // Looks the material up only among the currently listed MasterMaterials; if the query
            // or supplier filter hides it, the picker becomes null. The waste value is shown with
            // up to three decimals, e.g. 0.1 as "0.1" and 0.12345 as "0.123".
            SelectedComponentMasterMaterial = MasterMaterials.FirstOrDefault(material => material.MaterialId == value.MasterMaterialId);
            ComponentQuantityFormula = value.QuantityFormula;
            ComponentWasteFactor = value.WasteFactor.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }

    public MasterMaterialDefinition? SelectedComponentMasterMaterial
    {
        get => selectedComponentMasterMaterial;
        set => SetProperty(ref selectedComponentMasterMaterial, value);
    }

    public string MasterMaterialNumber
    {
        get => masterMaterialNumber;
        set => SetProperty(ref masterMaterialNumber, value);
    }

    public string MasterCategory
    {
        get => masterCategory;
        // Category is normalised on every write, including values copied in by LoadMasterEditor: "
        // framing " becomes "FRAMING", and null becomes an empty string.
        set => SetProperty(ref masterCategory, value?.Trim().ToUpperInvariant() ?? string.Empty);
    }

    public string MasterSubCategory
    {
        get => masterSubCategory;
        set => SetProperty(ref masterSubCategory, value);
    }

    public string MasterName
    {
        get => masterName;
        set => SetProperty(ref masterName, value);
    }

    public string MasterDescription
    {
        get => masterDescription;
        set => SetProperty(ref masterDescription, value);
    }

    public string MasterMaterialType
    {
        get => masterMaterialType;
        set => SetProperty(ref masterMaterialType, value);
    }

    public MaterialUnit MasterUnit
    {
        get => masterUnit;
        set => SetProperty(ref masterUnit, value);
    }

    public string MasterWasteFactor
    {
        get => masterWasteFactor;
        set => SetProperty(ref masterWasteFactor, value);
    }

    public string MasterRValue
    {
        get => masterRValue;
        set => SetProperty(ref masterRValue, value);
    }

    public string MasterFireRating
    {
        get => masterFireRating;
        set => SetProperty(ref masterFireRating, value);
    }

    public MaterialUseLocation MasterUseLocation
    {
        get => masterUseLocation;
        set => SetProperty(ref masterUseLocation, value);
    }

    public MoistureResistanceClass MasterMoistureResistance
    {
        get => masterMoistureResistance;
        set => SetProperty(ref masterMoistureResistance, value);
    }

    public string MasterColor
    {
        get => masterColor;
        set => SetProperty(ref masterColor, value);
    }

    public string MasterFinish
    {
        get => masterFinish;
        set => SetProperty(ref masterFinish, value);
    }

    public string MasterManufacturer
    {
        get => masterManufacturer;
        set => SetProperty(ref masterManufacturer, value);
    }

    public string MasterModel
    {
        get => masterModel;
        set => SetProperty(ref masterModel, value);
    }

    public string MasterUpc
    {
        get => masterUpc;
        set => SetProperty(ref masterUpc, value);
    }

    public string MasterNotes
    {
        get => masterNotes;
        set => SetProperty(ref masterNotes, value);
    }

    public string SupplierName
    {
        get => supplierName;
        set => SetProperty(ref supplierName, value);
    }

    public string SupplierWebsite
    {
        get => supplierWebsite;
        set => SetProperty(ref supplierWebsite, value);
    }

    public string SupplierAddress
    {
        get => supplierAddress;
        set => SetProperty(ref supplierAddress, value);
    }

    public string SupplierPhone
    {
        get => supplierPhone;
        set => SetProperty(ref supplierPhone, value);
    }

    public string AssemblyName
    {
        get => assemblyName;
        set => SetProperty(ref assemblyName, value);
    }

    public string AssemblyCategory
    {
        get => assemblyCategory;
        set => SetProperty(ref assemblyCategory, value);
    }

    public string AssemblyDescription
    {
        get => assemblyDescription;
        set => SetProperty(ref assemblyDescription, value);
    }

    public string ComponentQuantityFormula
    {
        get => componentQuantityFormula;
        set => SetProperty(ref componentQuantityFormula, value);
    }

    public string ComponentWasteFactor
    {
        get => componentWasteFactor;
        set => SetProperty(ref componentWasteFactor, value);
    }

    public async Task RefreshAsync()
    {
        // Suppliers load first because that rebuilds the filter options the master search reads.
        // The final Status replaces the per-step messages.
        await LoadSuppliersAsync();
        await SearchMasterMaterialsAsync();
        await SearchAssembliesAsync();
        Status = "Material management data refreshed.";
    }

    public async Task SearchMasterMaterialsAsync()
    {
        // At most 1000 matches are fetched, and only those are then checked against the supplier
        // filter, so a filtered list never considers materials past that cap.
        var results = await masterMaterialRepository.SearchAsync(new MasterMaterialSearchCriteria
        {
            Query = string.IsNullOrWhiteSpace(MasterQuery) ? null : MasterQuery,
            Take = 1000
        });

        var filteredResults = await FilterMasterMaterialsBySupplierAsync(results);

        // The selected id is captured before Clear so the selection is kept while the material is
        // still listed and dropped when it is not.
        var selectedMaterialId = SelectedMasterMaterial?.MaterialId;
        MasterMaterials.Clear();
        foreach (var material in filteredResults)
        {
            MasterMaterials.Add(material);
        }

        // A selection that is no longer listed is dropped together with its mapping rows.
        if (selectedMaterialId is not null && MasterMaterials.All(material => material.MaterialId != selectedMaterialId.Value))
        {
            SelectedMasterMaterial = null;
            SupplierMappings.Clear();
        }

        // The supplier name is appended only when a supplier filter is active.
        Status = SelectedMasterSupplierFilter.SupplierId is null
            ? $"Loaded {MasterMaterials.Count} master material(s)."
            : $"Loaded {MasterMaterials.Count} master material(s) for {SelectedMasterSupplierFilter.DisplayName}.";
    }

    private async Task AddMasterMaterialAsync()
    {
        try
        {
            // A fresh Guid becomes the id. After the write the list is searched again and the
            // material is reselected by id, which yields null if the current query or supplier
            // filter hides it.
            var material = BuildMasterMaterial(Guid.NewGuid());
            await masterMaterialRepository.AddAsync(material);
            await SearchMasterMaterialsAsync();
            SelectedMasterMaterial = MasterMaterials.FirstOrDefault(candidate => candidate.MaterialId == material.MaterialId);
            Status = $"Added master material {material.MaterialNumber}.";
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or InvalidOperationException)
        {
            // Only these three exception types are caught. Parse errors from BuildMasterMaterial
            // arrive here as FormatException before anything is written; any other exception type
            // propagates out of the command.
            Status = $"Add master material failed: {exception.Message}";
        }
    }

    private async Task UpdateMasterMaterialAsync()
    {
        if (SelectedMasterMaterial is null)
        {
            Status = "Select a master material before updating.";
            return;
        }

        try
        {
            // Reuses the selected material's id so the repository updates that record;
            // KeyNotFoundException is caught below in addition to the errors Add handles.
            var material = BuildMasterMaterial(SelectedMasterMaterial.MaterialId);
            await masterMaterialRepository.UpdateAsync(material);
            await SearchMasterMaterialsAsync();
            SelectedMasterMaterial = MasterMaterials.FirstOrDefault(candidate => candidate.MaterialId == material.MaterialId);
            Status = $"Updated master material {material.MaterialNumber}.";
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            Status = $"Update master material failed: {exception.Message}";
        }
    }

    private async Task DeleteMasterMaterialAsync()
    {
        if (SelectedMasterMaterial is null)
        {
            Status = "Select a master material before deleting.";
            return;
        }

        // The number is read before the delete because ClearMasterEditor nulls the selection.
        var materialNumber = SelectedMasterMaterial.MaterialNumber;
        var deleted = await masterMaterialRepository.DeleteAsync(SelectedMasterMaterial.MaterialId);
        ClearMasterEditor();
        await SearchMasterMaterialsAsync();
        SupplierMappings.Clear();
        Status = deleted
            ? $"Deleted master material {materialNumber} and related supplier/assembly mappings."
            : $"Master material {materialNumber} was not found.";
    }

    private async Task LoadSuppliersAsync()
    {
        var suppliers = await supplierRepository.ListAsync();
        // The selected supplier id and the active filter id are both captured before the lists are
        // rebuilt so they can be restored afterwards.
        var selectedSupplierId = SelectedSupplier?.SupplierId;
        var selectedFilterId = SelectedMasterSupplierFilter.SupplierId;
        Suppliers.Clear();
        foreach (var supplier in suppliers)
        {
            Suppliers.Add(supplier);
        }

        // A selected supplier that is no longer listed is dropped. One that is still present keeps
        // its old object reference rather than the newly loaded instance.
        if (selectedSupplierId is not null && Suppliers.All(supplier => supplier.SupplierId != selectedSupplierId.Value))
        {
            SelectedSupplier = null;
        }

        RefreshMasterSupplierFilters(selectedFilterId);
    }

    private async Task AddSupplierAsync()
    {
        try
        {
            // Add and Update both write through UpsertAsync; Add differs only by using a new Guid.
            var supplier = BuildSupplier(Guid.NewGuid());
            await supplierRepository.UpsertAsync(supplier);
            await LoadSuppliersAsync();
            // Reselected by id after the reload so the selection points at an instance in the new
            // Suppliers list.
            SelectedSupplier = Suppliers.FirstOrDefault(candidate => candidate.SupplierId == supplier.SupplierId);
            Status = $"Added supplier {supplier.SupplierName}.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            Status = $"Add supplier failed: {exception.Message}";
        }
    }

    private async Task UpdateSupplierAsync()
    {
        if (SelectedSupplier is null)
        {
            Status = "Select a supplier before updating.";
            return;
        }

        try
        {
            var supplier = BuildSupplier(SelectedSupplier.SupplierId);
            await supplierRepository.UpsertAsync(supplier);
            await LoadSuppliersAsync();
            SelectedSupplier = Suppliers.FirstOrDefault(candidate => candidate.SupplierId == supplier.SupplierId);
            Status = $"Updated supplier {supplier.SupplierName}.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            Status = $"Update supplier failed: {exception.Message}";
        }
    }

    private async Task DeleteSupplierAsync()
    {
        if (SelectedSupplier is null)
        {
            Status = "Select a supplier before deleting.";
            return;
        }

        // The name is captured before ClearSupplierEditor nulls the selection.
        var name = SelectedSupplier.SupplierName;
        var deleted = await supplierRepository.DeleteAsync(SelectedSupplier.SupplierId);
        ClearSupplierEditor();
        await LoadSuppliersAsync();
        // The selected material's mappings are re-read from the repository after the delete.
        if (SelectedMasterMaterial is not null)
        {
            await LoadSupplierMappingsAsync(SelectedMasterMaterial);
        }

        Status = deleted
            ? $"Deleted supplier {name} and related product mappings."
            : $"Supplier {name} was not found.";
    }

    private async Task ImportSupplierProductsAsync()
    {
        if (SelectedSupplier is null)
        {
            Status = "Select a supplier before importing supplier products.";
            return;
        }

        // A null path means the dialog was cancelled; the method returns without changing Status.
        var csvPath = fileDialogService.SelectSupplierMaterialCsv();
        if (csvPath is null)
        {
            return;
        }

        try
        {
            // The file is opened for async reads with shared read access. The await using keeps it
            // open until ImportAsync has returned.
            await using var input = new FileStream(csvPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 8 * 1024, useAsync: true);
            var result = await supplierImportService.ImportAsync(new SupplierMaterialImportRequest(
                SelectedSupplier,
                supplierCsvSerializer.ReadSupplierProductsAsync(input),
                true));

            ImportReviewItems.Clear();
            foreach (var item in result.ReviewItems)
            {
                ImportReviewItems.Add(item);
            }

            // The supplier id is captured before LoadSuppliersAsync, which can set
            // SelectedSupplier to null if the supplier is no longer listed.
            var importedSupplierId = SelectedSupplier.SupplierId;
            // The query is cleared so the refreshed list is not narrowed by earlier search text.
            MasterQuery = string.Empty;
            await LoadSuppliersAsync();
            // Written directly, with a manual change notification, so the setter's background
            // search does not run; the awaited search below does the reload instead. Falls back to
            // All when the supplier is not among the rebuilt options.
            selectedMasterSupplierFilter = MasterSupplierFilters
                .FirstOrDefault(filter => filter.SupplierId == importedSupplierId)
                ?? SupplierFilterOption.All;
            OnPropertyChanged(nameof(SelectedMasterSupplierFilter));
            await SearchMasterMaterialsAsync();

            // Checked again because the search above may have dropped the selection.
            if (SelectedMasterMaterial is not null)
            {
                await LoadSupplierMappingsAsync(SelectedMasterMaterial);
            }

            Status = $"Supplier import complete: {result.Mapped} mapped, {result.Updated} updated, {result.CreatedMasterMaterials} master material(s) created, {result.ReviewItems.Count} review item(s). Showing imported supplier list.";
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or InvalidOperationException)
        {
            // File and data errors are reported in Status; exception types not listed propagate.
            Status = $"Supplier import failed: {exception.Message}";
        }
    }

    private async Task ExportSupplierMappingsAsync()
    {
        // The default file name embeds the local date and time to the minute in yyyyMMdd-HHmm
        // form, so exports made in different minutes get different names.
        var exportPath = fileDialogService.SelectSupplierMappingExportPath(
            paths.ExportsDirectory,
            $"tordavel-supplier-mappings-{DateTimeOffset.Now:yyyyMMdd-HHmm}.csv");
        if (exportPath is null)
        {
            return;
        }

        try
        {
            // GetDirectoryName returns null for a root path, in which case the exports folder is
            // used. CreateDirectory does nothing when the folder already exists.
            var directory = Path.GetDirectoryName(exportPath) ?? paths.ExportsDirectory;
            Directory.CreateDirectory(directory);
            // FileMode.Create overwrites an existing file, and FileShare.None blocks other access
            // while writing.
            await using var output = new FileStream(exportPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 8 * 1024, useAsync: true);
            // The rows come from an async iterator, so materials and mappings are produced on
            // demand as the serializer enumerates them.
            await supplierCsvSerializer.WriteSupplierMappingsAsync(output, ReadSupplierMappingExportsAsync());
            Status = $"Supplier mappings exported: {exportPath}";
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ArgumentException)
        {
            Status = $"Supplier mapping export failed: {exception.Message}";
        }
    }

    private async Task LoadSupplierMappingsAsync(MasterMaterialDefinition? material)
    {
        // Clearing first means a null material leaves the list empty and a newly selected material
        // never shows old rows.
        SupplierMappings.Clear();
        if (material is null)
        {
            return;
        }

        var mappings = await supplierMappingRepository.ListByMasterMaterialAsync(material.MaterialId);
        foreach (var mapping in mappings)
        {
            SupplierMappings.Add(mapping);
        }

        Status = $"Loaded {SupplierMappings.Count} supplier mapping(s) for {material.Name}.";
    }

    private async Task<IReadOnlyList<MasterMaterialDefinition>> FilterMasterMaterialsBySupplierAsync(
        IReadOnlyList<MasterMaterialDefinition> materials)
    {
        // An option with no SupplierId, such as All, returns the input list unchanged.
        if (SelectedMasterSupplierFilter.SupplierId is not { } supplierId)
        {
            return materials;
        }

        // Makes one mapping query per material and keeps input order, so with a supplier selected
        // a 1000-row search makes up to 1000 repository calls.
        var filtered = new List<MasterMaterialDefinition>(materials.Count);
        foreach (var material in materials)
        {
            var mappings = await supplierMappingRepository.ListByMasterMaterialAsync(material.MaterialId);
            if (mappings.Any(mapping => mapping.SupplierId == supplierId))
            {
                filtered.Add(material);
            }
        }

        return filtered;
    }

    private async IAsyncEnumerable<SupplierMaterialMappingExport> ReadSupplierMappingExportsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Suppliers are read once into an id-to-name map. ToDictionary throws ArgumentException on
        // a duplicate id, which the export command catches.
        var suppliers = await supplierRepository.ListAsync(cancellationToken).ConfigureAwait(false);
        var suppliersById = suppliers.ToDictionary(
            supplier => supplier.SupplierId,
            supplier => supplier.SupplierName);

        // Reads materials in pages of 1000 via Skip and Take. With 2500 materials the pages hold
        // 1000, 1000 and 500, and the short last page ends the loop. With exactly 2000, a third
        // query returns 0 rows and ends it.
        var skip = 0;
        const int pageSize = 1000;
        while (true)
        {
            var materials = await masterMaterialRepository.SearchAsync(
                new MasterMaterialSearchCriteria
                {
                    Skip = skip,
                    Take = pageSize
                },
                cancellationToken).ConfigureAwait(false);

            foreach (var material in materials)
            {
                var mappings = await supplierMappingRepository.ListByMasterMaterialAsync(material.MaterialId, cancellationToken).ConfigureAwait(false);
                foreach (var mapping in mappings)
                {
                    // A mapping whose supplier is not in the map is labelled with the supplier's
                    // Guid text instead of a name.
                    suppliersById.TryGetValue(mapping.SupplierId, out var supplierName);
                    yield return new SupplierMaterialMappingExport(
                        supplierName ?? mapping.SupplierId.ToString(),
                        material.MaterialNumber,
                        material.Name,
                        mapping);
                }
            }

            if (materials.Count < pageSize)
            {
                break;
            }

            // Advances by the rows actually received.
            skip += materials.Count;
        }
    }

    private void RefreshMasterSupplierFilters(Guid? preferredSupplierId)
    {
        // Rebuilt from scratch with All first, then one option per supplier sorted by name
        // ignoring case, e.g. "alpha", "Beta", "gamma".
        MasterSupplierFilters.Clear();
        MasterSupplierFilters.Add(SupplierFilterOption.All);
        foreach (var supplier in Suppliers.OrderBy(supplier => supplier.SupplierName, StringComparer.OrdinalIgnoreCase))
        {
            MasterSupplierFilters.Add(new SupplierFilterOption(supplier.SupplierId, supplier.SupplierName));
        }

        // A null preferred id matches the first option with a null SupplierId; a supplier no
        // longer listed falls back to All. The field is set directly and notified by hand so the
        // setter's background search does not run during a load.
        selectedMasterSupplierFilter = MasterSupplierFilters
            .FirstOrDefault(filter => filter.SupplierId == preferredSupplierId)
            ?? SupplierFilterOption.All;
        OnPropertyChanged(nameof(SelectedMasterSupplierFilter));
    }

    private async Task SearchAssembliesAsync()
    {
        var results = await assemblyRepository.SearchAsync(string.IsNullOrWhiteSpace(AssemblyQuery) ? null : AssemblyQuery);
        Assemblies.Clear();
        foreach (var assembly in results)
        {
            Assemblies.Add(assembly);
        }

        Status = $"Loaded {Assemblies.Count} assembly template(s).";
    }

    private async Task SaveAssemblyAsync()
    {
        try
        {
            // An existing selection keeps its id so the upsert replaces that assembly; otherwise a
            // new Guid is used.
            var id = SelectedAssembly?.AssemblyId ?? Guid.NewGuid();
            // Built before the empty check, so an ArgumentException from the constructor is
            // reported ahead of the missing-component message.
            var assembly = new MaterialAssemblyDefinition(
                id,
                AssemblyName,
                AssemblyCategory,
                AssemblyDescription);

            if (EditableAssemblyComponents.Count == 0)
            {
                Status = "Add at least one master-material component before saving an assembly.";
                return;
            }

            // Each component is recreated with this assembly's id, because components added while
            // no assembly was selected carry a throwaway Guid from AddAssemblyComponent.
            var components = EditableAssemblyComponents
                .Select(component => new MaterialAssemblyComponent(
                    id,
                    component.MasterMaterialId,
                    component.QuantityFormula,
                    component.WasteFactor))
                .ToArray();

            await assemblyRepository.UpsertAsync(assembly, components);
            await SearchAssembliesAsync();
            // Reselecting by id triggers LoadAssemblyComponentsAsync, which reloads both component
            // lists from the repository.
            SelectedAssembly = Assemblies.FirstOrDefault(candidate => candidate.AssemblyId == id);
            Status = $"Saved assembly template {assembly.AssemblyName}.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            Status = $"Save assembly failed: {exception.Message}";
        }
    }

    private void AddAssemblyComponent()
    {
        try
        {
            if (SelectedComponentMasterMaterial is null)
            {
                Status = "Select a master material before adding an assembly component.";
                return;
            }

            // The waste factor is parsed before the list changes, so a value such as "10%" throws
            // FormatException and leaves the list untouched.
            var component = new MaterialAssemblyComponent(
                SelectedAssembly?.AssemblyId ?? Guid.NewGuid(),
                SelectedComponentMasterMaterial.MaterialId,
                ComponentQuantityFormula,
                ParseRequiredDouble(ComponentWasteFactor, nameof(ComponentWasteFactor)));

            // Only one component per master material is kept. Adding the same material again
            // replaces the old entry and moves it to the end of the list.
            var existing = EditableAssemblyComponents.FirstOrDefault(item => item.MasterMaterialId == component.MasterMaterialId);
            if (existing is not null)
            {
                EditableAssemblyComponents.Remove(existing);
            }

            EditableAssemblyComponents.Add(component);
            // Through the setter, selecting the new component copies its formula and waste back
            // into the editor fields.
            SelectedAssemblyComponent = component;
            Status = $"Added component {SelectedComponentMasterMaterial.Name}.";
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            Status = $"Add component failed: {exception.Message}";
        }
    }

    private void RemoveAssemblyComponent()
    {
        if (SelectedAssemblyComponent is null)
        {
            Status = "Select an assembly component before removing it.";
            return;
        }

        // Setting the selection to null afterwards does not clear the formula and waste fields,
        // because that setter returns early on null.
        EditableAssemblyComponents.Remove(SelectedAssemblyComponent);
        SelectedAssemblyComponent = null;
        Status = "Removed assembly component.";
    }

    private async Task LoadAssemblyComponentsAsync(MaterialAssemblyDefinition? assembly)
    {
        // Both lists are cleared first, so a null assembly leaves them empty.
        AssemblyComponents.Clear();
        EditableAssemblyComponents.Clear();
        if (assembly is null)
        {
            return;
        }

        var components = await assemblyRepository.ListComponentsAsync(assembly.AssemblyId);
        foreach (var component in components)
        {
            // The same component objects go into both lists. The editable list is what add and
            // remove change before a save.
            AssemblyComponents.Add(component);
            EditableAssemblyComponents.Add(component);
        }

        Status = $"Loaded {AssemblyComponents.Count} component(s) for {assembly.AssemblyName}.";
    }

    /// <summary>
    /// A blank description falls back to the name, and coverage, width and length are always null
    /// from this editor. Waste is required and R-value optional; a parse failure throws
    /// FormatException before the object is created.
    /// </summary>
    private MasterMaterialDefinition BuildMasterMaterial(Guid id) => new(
        id,
        MasterMaterialNumber,
        MasterCategory,
        MasterSubCategory,
        MasterName,
        string.IsNullOrWhiteSpace(MasterDescription) ? MasterName : MasterDescription,
        MasterMaterialType,
        MasterUnit,
        coverage: null,
        widthMeters: null,
        lengthMeters: null,
        wasteFactor: ParseRequiredDouble(MasterWasteFactor, nameof(MasterWasteFactor)),
        rValue: ParseOptionalDouble(MasterRValue, nameof(MasterRValue)),
        fireRating: MasterFireRating,
        indoorOutdoor: MasterUseLocation,
        moistureResistance: MasterMoistureResistance,
        color: MasterColor,
        finish: MasterFinish,
        manufacturer: MasterManufacturer,
        model: MasterModel,
        upc: MasterUpc,
        notes: MasterNotes);

    private SupplierDefinition BuildSupplier(Guid id) => new(
        id,
        SupplierName,
        SupplierWebsite,
        SupplierAddress,
        SupplierPhone);

    /// <summary>
    /// Numbers are shown with up to three decimals in invariant culture, e.g. 0.125 as "0.125" and
    /// 0.12345 as "0.123", so saving without edits stores the rounded value. Null optional text
    /// fields become empty strings.
    /// </summary>
    private void LoadMasterEditor(MasterMaterialDefinition material)
    {
        MasterMaterialNumber = material.MaterialNumber;
        MasterCategory = material.Category;
        MasterSubCategory = material.SubCategory;
        MasterName = material.Name;
        MasterDescription = material.Description;
        MasterMaterialType = material.MaterialType;
        MasterUnit = material.Unit;
        MasterWasteFactor = material.WasteFactor.ToString("0.###", CultureInfo.InvariantCulture);
        MasterRValue = material.RValue?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty;
        MasterFireRating = material.FireRating ?? string.Empty;
        MasterUseLocation = material.IndoorOutdoor;
        MasterMoistureResistance = material.MoistureResistance;
        MasterColor = material.Color ?? string.Empty;
        MasterFinish = material.Finish ?? string.Empty;
        MasterManufacturer = material.Manufacturer ?? string.Empty;
        MasterModel = material.Model ?? string.Empty;
        MasterUpc = material.Upc ?? string.Empty;
        MasterNotes = material.Notes ?? string.Empty;
    }

    private void LoadSupplierEditor(SupplierDefinition supplier)
    {
        SupplierName = supplier.SupplierName;
        SupplierWebsite = supplier.Website ?? string.Empty;
        SupplierAddress = supplier.Address ?? string.Empty;
        SupplierPhone = supplier.Phone ?? string.Empty;
    }

    private void LoadAssemblyEditor(MaterialAssemblyDefinition assembly)
    {
        AssemblyName = assembly.AssemblyName;
        AssemblyCategory = assembly.Category;
        AssemblyDescription = assembly.Description;
    }

    private void ClearMasterEditor()
    {
        // Setting the selection to null first also clears the mapping list through its setter. The
        // text defaults below match the field initialisers, and the unit and moisture class are
        // set explicitly to Each and Unspecified.
        SelectedMasterMaterial = null;
        MasterMaterialNumber = string.Empty;
        MasterCategory = "FRAMING";
        MasterSubCategory = "Framing Lumber";
        MasterName = string.Empty;
        MasterDescription = string.Empty;
        MasterMaterialType = "General";
        MasterUnit = MaterialUnit.Each;
        MasterWasteFactor = "0";
        MasterRValue = string.Empty;
        MasterFireRating = string.Empty;
        MasterUseLocation = MaterialUseLocation.Interior;
        MasterMoistureResistance = MoistureResistanceClass.Unspecified;
        MasterColor = string.Empty;
        MasterFinish = string.Empty;
        MasterManufacturer = string.Empty;
        MasterModel = string.Empty;
        MasterUpc = string.Empty;
        MasterNotes = string.Empty;
        SupplierMappings.Clear();
    }

    private void ClearSupplierEditor()
    {
        // The setter leaves the text fields alone on null, so they are blanked here.
        SelectedSupplier = null;
        SupplierName = string.Empty;
        SupplierWebsite = string.Empty;
        SupplierAddress = string.Empty;
        SupplierPhone = string.Empty;
    }

    private void ClearAssemblyEditor()
    {
        // A null selection reloads nothing if no assembly was selected, because the setter then
        // returns early. The explicit clears below cover that case.
        SelectedAssembly = null;
        AssemblyName = string.Empty;
        AssemblyCategory = "Wall";
        AssemblyDescription = string.Empty;
        EditableAssemblyComponents.Clear();
        AssemblyComponents.Clear();
        SelectedAssemblyComponent = null;
        SelectedComponentMasterMaterial = null;
        ComponentQuantityFormula = string.Empty;
        ComponentWasteFactor = "0";
    }

    private static double ParseRequiredDouble(string value, string propertyName)
    {
        // NumberStyles.Float with invariant culture accepts "1.5", " -2 " and "1e3" but rejects
        // "1,5", "1,000" and empty text; each rejected value throws a FormatException naming the
        // field.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            throw new FormatException($"{propertyName} must be a number.");
        }

        return parsed;
    }

    private static double? ParseOptionalDouble(string value, string propertyName)
    {
        // Blank or whitespace text means no value; anything else must parse as in
        // ParseRequiredDouble.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            throw new FormatException($"{propertyName} must be a number.");
        }

        return parsed;
    }
}
