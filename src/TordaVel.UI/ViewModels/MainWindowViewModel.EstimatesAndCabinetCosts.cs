/*
 * Builds cost data from the open building document and stored supplier data, turns it into
 * construction report workbooks, and writes those workbooks to timestamped export files. It also
 * imports supplier CSVs, exports supplier mappings, and saves or restores blueprint publishing
 * state. CreateConstructionWorkbookAsync refreshes the room model, then builds the takeoff,
 * estimate, cabinet cost report and validation results, and hands them all to the report
 * generator. The methods share the document, roomModel, pricingScenario and
 * currentEstimateSupplier fields. Cabinets are priced one at a time, and a cabinet that cannot be
 * priced gets an unpriced line with a reason instead of stopping the report.
 */
using System.IO;
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Estimating;
using TordaVel.Materials;
using TordaVel.Persistence;
using TordaVel.Reporting;
using TordaVel.Reporting.Blueprints;
using TordaVel.UI.Services;
using TordaVel.Validation;
using TordaVel.Persistence.Projects;

namespace TordaVel.UI.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Snapshots publishing state from two sources. Sheet templates, title blocks and print styles
    /// come from the template repository, blocking on each async read in turn. Sheets, grid,
    /// revisions and issues come from the in-memory workspace.
    /// </summary>
    private PersistedBlueprintPublishingState CaptureBlueprintPublishing()
    {
        IReadOnlyList<BlueprintSheetTemplate> sheetTemplates = blueprintTemplateRepository.GetSheetTemplatesAsync().GetAwaiter().GetResult();
        IReadOnlyList<TitleBlockDefinition> titleBlocks = blueprintTemplateRepository.GetTitleBlocksAsync().GetAwaiter().GetResult();
        IReadOnlyList<PrintStyle> printStyles = blueprintTemplateRepository.GetPrintStylesAsync().GetAwaiter().GetResult();
        return new PersistedBlueprintPublishingState(blueprintPublishingWorkspace.Sheets, sheetTemplates, titleBlocks, printStyles, blueprintPublishingWorkspace.StructuralGrid, blueprintPublishingWorkspace.Revisions, blueprintPublishingWorkspace.Issues);
    }

    /// <summary>
    /// A null state throws before anything is written. If a repository save throws partway through,
    /// the earlier saves stay in place and the workspace is left unchanged, because the workspace
    /// is replaced only after every save has completed.
    /// </summary>
    private void RestoreBlueprintPublishing(PersistedBlueprintPublishingState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        foreach (BlueprintSheetTemplate template in state.SheetTemplates)
        {
            blueprintTemplateRepository.SaveSheetTemplateAsync(template).GetAwaiter().GetResult();
        }

        foreach (TitleBlockDefinition titleBlock in state.TitleBlocks)
        {
            blueprintTemplateRepository.SaveTitleBlockAsync(titleBlock).GetAwaiter().GetResult();
        }

        foreach (PrintStyle printStyle in state.PrintStyles)
        {
            blueprintTemplateRepository.SavePrintStyleAsync(printStyle).GetAwaiter().GetResult();
        }

        blueprintPublishingWorkspace.ReplaceSheets(state.Sheets);
        blueprintPublishingWorkspace.ReplaceStructuralGrid(state.StructuralGrid);
        blueprintPublishingWorkspace.ReplaceIssueControl(state.Revisions, state.Issues);
    }

    /// <summary>
    /// Creating the directory on every call lets callers write to the returned path without
    /// checking first. The file name is fixed, so each save overwrites the same latest file.
    /// </summary>
    private string LatestProjectPath()
    {
        Directory.CreateDirectory(paths.ProjectsDirectory);
        return Path.Combine(paths.ProjectsDirectory, "TordaVel.latest.ffjson");
    }

    /// <summary>
    /// The rooms are refreshed first so the estimate sees rooms that match the current elements.
    /// Only elements that pass IsStandardCostElement are costed. The material catalog is rebuilt
    /// from the repository on each call.
    /// </summary>
    private EstimateReport CreateEstimate(SupplierSelection? supplier)
    {
        roomModel.Refresh();
        return estimateService.Generate(new EstimateRequest(
            document.Elements.Where(IsStandardCostElement),
            roomModel.Rooms,
            CurrentMaterialCatalog(document),
            CurrentPricingScenario(supplier)));
    }

    /// <summary>
    /// Repeats the CreateEstimate request inline, so any change to the estimate inputs has to be
    /// made in both places. Each CurrentMaterialCatalog call reads the repository again. Any unit
    /// setting other than Metric maps to Imperial.
    /// </summary>
    private async Task<ReportWorkbook> CreateConstructionWorkbookAsync(IConstructionReportGenerator constructionReportGenerator, SupplierSelection? supplier)
    {
        roomModel.Refresh();
        QuantityTakeoffReport takeoff = CreateCatalogTakeoff();
        EstimateReport estimate = estimateService.Generate(new EstimateRequest(
            document.Elements.Where(IsStandardCostElement),
            roomModel.Rooms,
            CurrentMaterialCatalog(document),
            CurrentPricingScenario(supplier)));
        // ConfigureAwait(true) resumes on the captured context, so the reads of document and
        // currentSettings that follow run there as before.
        CabinetCostReport cabinetReport = await CreateCabinetCostReportAsync(supplier).ConfigureAwait(true);
        return constructionReportGenerator.Generate(new ConstructionReportRequest(
            document.Elements,
            roomModel.Rooms,
            takeoff,
            estimate,
            currentSettings.UnitDisplaySystem == UnitDisplaySystem.Metric ? ReportUnitSystem.Metric : ReportUnitSystem.Imperial,
            CurrentMaterialCatalog(document),
            document.Levels,
            validationEngine.Validate(document, roomModel.Rooms),
            cabinetReport));
    }

    /// <summary>
    /// All three formats share one timestamp suffix, so the files from one export differ only by
    /// extension, as in baseName-yyyyMMdd-HHmmss.pdf and .csv. WriteAllBytes overwrites, so two
    /// exports with the same base name in the same second replace the earlier files.
    /// </summary>
    private IReadOnlyList<string> ExportWorkbook(IReportExportService reportExportService, ReportWorkbook workbook, string baseName)
    {
        Directory.CreateDirectory(paths.ExportsDirectory);
        string suffix = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss");
        List<string> exportedFiles = [];
        // Formats are written in the fixed order Pdf, Csv, Excel. If an export or write throws,
        // the files already written stay on disk and no list is returned.
        foreach (ReportExportFormat format in new[] { ReportExportFormat.Pdf, ReportExportFormat.Csv, ReportExportFormat.Excel })
        {
            ReportExportResult result = reportExportService.Export(workbook, format);
            // The extension comes from the export result and is appended directly after the
            // timestamp suffix.
            string filePath = Path.Combine(paths.ExportsDirectory, $"{baseName}-{suffix}{result.FileExtension}");
            File.WriteAllBytes(filePath, result.Content);
            exportedFiles.Add(filePath);
        }

        return exportedFiles;
    }

    /// <summary>
    /// Materials embedded in elements come before the persisted catalog in the sequence, and
    /// GroupBy keeps the first item of each group. So when a SKU appears in both, the element's
    /// definition wins. SKUs compare case-insensitively, so "AB-1" and "ab-1" collapse into one
    /// entry.
    /// </summary>
    private IReadOnlyCollection<MaterialDefinition> CurrentMaterialCatalog(BuildingModelDocument document)
    {
        IReadOnlyCollection<MaterialDefinition> persistedCatalog = materialProjectionService
            .ListMaterialDefinitionsAsync()
            .GetAwaiter()
            .GetResult();
        return document.Elements
            .SelectMany(element => element.Materials)
            .Concat(persistedCatalog)
            .GroupBy(material => material.Sku, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
    }

    /// <summary>
    /// Lets the user pick a CSV and imports its products under one shared import supplier. Unmapped
    /// products get new master materials. Cancelling the dialog returns without changing Status.
    /// </summary>
    private async Task ImportSupplierMaterialsAsync()
    {
        string? path = fileDialogService.SelectSupplierMaterialCsv();
        if (path is null)
        {
            return;
        }

        try
        {
            SupplierDefinition supplier = await ResolveDefaultImportSupplierAsync().ConfigureAwait(true);
            // The await using keeps the stream open until the end of the try block, after
            // ImportAsync has finished consuming the products read from it.
            await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 8192, useAsync: true);
            SupplierMaterialImportResult result = await supplierImportService.ImportAsync(new SupplierMaterialImportRequest(
                supplier,
                supplierCsvSerializer.ReadSupplierProductsAsync(stream),
                CreateMasterMaterialsForUnmapped: true)).ConfigureAwait(true);

            Status = $"Supplier CSV imported: {result.Mapped} mapped, {result.Updated} updated, {result.CreatedMasterMaterials} master material(s) created, {result.ReviewItems.Count} review item(s).";
            if (result.ReviewItems.Count > 0)
            {
                // Shows each review item on its own line as "SKU: description — reason".
                analysisResultsService.Show("Supplier Import Review", string.Join(Environment.NewLine, result.ReviewItems.Select(item => $"{item.SupplierSku}: {item.SupplierDescription} — {item.Reason}")));
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or InvalidOperationException)
        {
            Status = "Supplier CSV import failed: " + exception.Message;
            analysisResultsService.Show("Supplier CSV Import Failed", exception.Message);
        }
    }

    /// <summary>
    /// Looks up the supplier by a fixed name, so every CSV import after the first reuses the same
    /// record. The first import creates that record with a new GUID and upserts it.
    /// </summary>
    private async Task<SupplierDefinition> ResolveDefaultImportSupplierAsync()
    {
        SupplierDefinition? existing = await supplierRepository.FindByNameAsync("Imported Supplier Products").ConfigureAwait(true);
        if (existing is not null)
        {
            return existing;
        }

        SupplierDefinition supplier = new(Guid.NewGuid(), "Imported Supplier Products");
        await supplierRepository.UpsertAsync(supplier).ConfigureAwait(true);
        return supplier;
    }

    private async Task ExportSupplierMappingsAsync()
    {
        // The default file name is timestamped to the minute, so two exports in the same minute
        // suggest the same name.
        string? path = fileDialogService.SelectSupplierMappingExportPath(paths.ExportsDirectory, $"tordavel-supplier-mappings-{DateTimeOffset.Now:yyyyMMdd-HHmm}.csv");
        if (path is null)
        {
            return;
        }

        try
        {
            // GetDirectoryName returns null for a root path, in which case the exports directory
            // is created instead.
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? paths.ExportsDirectory);
            // FileMode.Create truncates an existing file, so choosing an existing path replaces
            // its contents.
            await using FileStream stream = new(path, FileMode.Create, FileAccess.Write, FileShare.None, 8192, useAsync: true);
            await supplierCsvSerializer.WriteSupplierMappingsAsync(stream, ReadAllMasterSupplierMappingsAsync()).ConfigureAwait(true);
            Status = "Supplier mappings exported: " + path;
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ArgumentException)
        {
            Status = "Supplier mapping export failed: " + exception.Message;
            analysisResultsService.Show("Supplier Mapping Export Failed", exception.Message);
        }
    }

    /// <summary>
    /// Builds a raw quantity takeoff from the standard cost elements, then resolves its lines
    /// against the merged catalog from CurrentMaterialCatalog.
    /// </summary>
    private QuantityTakeoffReport CreateCatalogTakeoff()
    {
        return MaterialCatalogTakeoffResolver.Resolve(quantityTakeoffService.Generate(document.Elements.Where(IsStandardCostElement)), CurrentMaterialCatalog(document));
    }

    /// <summary>
    /// The picker opens with the last chosen supplier preselected. A null result, such as a cancel,
    /// leaves the remembered supplier unchanged and is returned so the caller can stop.
    /// </summary>
    private async Task<SupplierSelection?> SelectEstimateSupplierAsync()
    {
        IReadOnlyList<SupplierDefinition> suppliers = await supplierRepository.ListAsync().ConfigureAwait(true);
        SupplierSelection? selected = supplierSelectionService.SelectSupplier(suppliers, currentEstimateSupplier);
        if (selected is not null)
        {
            currentEstimateSupplier = selected;
        }

        return selected;
    }

    /// <summary>
    /// Sorting by name case-insensitively gives the report lines a stable order. Every exception
    /// except OutOfMemoryException and StackOverflowException becomes an unpriced line carrying its
    /// message, so one failing lookup does not stop the other cabinets. The report currency comes
    /// from pricingScenario, not from the cabinets.
    /// </summary>
    private async Task<CabinetCostReport> CreateCabinetCostReportAsync(SupplierSelection? supplier)
    {
        CabinetElement[] cabinets = document.Elements
            .OfType<CabinetElement>()
            .OrderBy(cabinet => cabinet.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (cabinets.Length == 0)
        {
            return new CabinetCostReport(supplier!.DisplayName, pricingScenario.CurrencyCode, Array.Empty<CabinetCostLine>());
        }

        List<CabinetCostLine> lines = [];
        foreach (CabinetElement cabinet in cabinets)
        {
            try
            {
                lines.Add(await CreateExactSkuCabinetCostLineAsync(cabinet, supplier).ConfigureAwait(true));
            }
            catch (Exception exception) when (!(exception is OutOfMemoryException or StackOverflowException))
            {
                lines.Add(CreateUnpricedCabinetCostLine(cabinet, "Cabinet pricing failed: " + exception.Message));
            }
        }

        return new CabinetCostReport(supplier!.DisplayName, pricingScenario.CurrencyCode, lines);
    }

    /// <summary>
    /// Prices a cabinet only by an exact supplier SKU and checks five conditions in order: the SKU
    /// is present, the supplier has a stored id, the mapping exists, the unit is Each, and the unit
    /// cost is valid. The first failing check returns an unpriced line that states the reason.
    /// </summary>
    private async Task<CabinetCostLine> CreateExactSkuCabinetCostLineAsync(CabinetElement cabinet, SupplierSelection? supplier)
    {
        string? exactSku = CabinetSupplierSku(cabinet);
        if (string.IsNullOrWhiteSpace(exactSku))
        {
            return CreateUnpricedCabinetCostLine(cabinet, "No supplier cabinet SKU is assigned to this placed cabinet.");
        }

        // The type pattern fails when SupplierId is null, which covers a supplier that has never
        // been persisted.
        if (supplier!.SupplierId is not Guid supplierId)
        {
            return CreateUnpricedCabinetCostLine(cabinet, "The selected supplier does not have a persisted supplier identifier.");
        }

        SupplierMaterialMapping? mapping = await supplierMappingRepository.FindBySupplierSkuAsync(supplierId, exactSku).ConfigureAwait(true);
        if (mapping is null)
        {
            return CreateUnpricedCabinetCostLine(cabinet, $"Supplier cabinet SKU '{exactSku}' was not found for {supplier.DisplayName}.");
        }

        if (!MeasurementUnitCompatibility.Matches(mapping.PackageUnit, MeasurementUnit.Each))
        {
            return CreateUnpricedCabinetCostLine(cabinet, $"Supplier cabinet SKU '{exactSku}' uses unit '{mapping.PackageUnit}', but prefab cabinet pricing requires Each.");
        }

        if (!TryGetSupplierUnitCost(mapping, out decimal unitCost))
        {
            return CreateUnpricedCabinetCostLine(cabinet, $"Supplier cabinet SKU '{exactSku}' does not have a valid unit price/package quantity.");
        }

        return CreateCabinetCostLine(cabinet, mapping.SupplierSku, mapping.SupplierDescription, unitCost, "Exact supplier SKU match.");
    }

    /// <summary>
    /// Runs two searches, each capped at 1,000 results, then filters the combined list with
    /// IsCabinetMasterMaterial and keeps the first copy of each MaterialId. Mappings are then
    /// fetched with one query per master. A null supplierId keeps mappings from every supplier.
    /// Mappings that are not priced per Each or lack a valid unit cost are skipped.
    /// </summary>
    private async Task<IReadOnlyList<CabinetSupplierCandidate>> LoadCabinetSupplierCandidatesAsync(Guid? supplierId)
    {
        IReadOnlyList<MasterMaterialDefinition> cabinetMasters = await masterMaterialRepository.SearchAsync(new MasterMaterialSearchCriteria
        {
            Query = "cabinet",
            Take = 1_000
        }).ConfigureAwait(true);
        IReadOnlyList<MasterMaterialDefinition> caseworkMasters = await masterMaterialRepository.SearchAsync(new MasterMaterialSearchCriteria
        {
            Query = "casework",
            Take = 1_000
        }).ConfigureAwait(true);

        MasterMaterialDefinition[] searchedMasters = cabinetMasters.Concat(caseworkMasters)
            .Where(IsCabinetMasterMaterial)
            .GroupBy(material => material.MaterialId)
            .Select(group => group.First())
            .ToArray();

        List<CabinetSupplierCandidate> candidates = [];
        foreach (MasterMaterialDefinition material in searchedMasters)
        {
            IReadOnlyList<SupplierMaterialMapping> mappings = await supplierMappingRepository.ListByMasterMaterialAsync(material.MaterialId).ConfigureAwait(true);
            foreach (SupplierMaterialMapping mapping in mappings.Where(mapping => !supplierId.HasValue || mapping.SupplierId == supplierId))
            {
                if (!MeasurementUnitCompatibility.Matches(mapping.PackageUnit, MeasurementUnit.Each) || !TryGetSupplierUnitCost(mapping, out decimal unitCost))
                {
                    continue;
                }

                candidates.Add(new CabinetSupplierCandidate(material, mapping, unitCost));
            }
        }

        return candidates;
    }

    /// <summary>
    /// Joins five fields with spaces and matches any of three words without regard to case. For
    /// example, a category of "Bath" and a name of "Vanity 30" matches through "vanity". The
    /// searches above query only "cabinet" and "casework", so "vanity" only helps masters already
    /// found by those queries.
    /// </summary>
    private static bool IsCabinetMasterMaterial(MasterMaterialDefinition material)
    {
        string searchable = $"{material.Category} {material.SubCategory} {material.Name} {material.Description} {material.MaterialType}";
        return searchable.Contains("cabinet", StringComparison.OrdinalIgnoreCase)
            || searchable.Contains("casework", StringComparison.OrdinalIgnoreCase)
            || searchable.Contains("vanity", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Falls back in three steps. First it tries a repository lookup of the SKU for the given
    /// supplier. Next it takes the cheapest candidate whose SKU equals the cabinet SKU, ignoring
    /// case. Last it takes the candidate with the highest positive CabinetMatchScore, breaking ties
    /// on the lower unit cost; for example, two candidates scoring 3 at 500 and 450 resolve to 450.
    /// </summary>
    private async Task<CabinetCostLine> CreateCabinetCostLineAsync(CabinetElement cabinet, Guid? supplierId, IReadOnlyCollection<CabinetSupplierCandidate> candidates)
    {
        string? exactSku = CabinetSupplierSku(cabinet);
        if (!string.IsNullOrWhiteSpace(exactSku) && supplierId.HasValue)
        {
            SupplierMaterialMapping? exactMatch = await supplierMappingRepository.FindBySupplierSkuAsync(supplierId.Value, exactSku).ConfigureAwait(true);
            if (exactMatch is not null
                && MeasurementUnitCompatibility.Matches(exactMatch.PackageUnit, MeasurementUnit.Each)
                && TryGetSupplierUnitCost(exactMatch, out decimal exactUnitCost))
            {
                return CreateCabinetCostLine(cabinet, exactMatch.SupplierSku, exactMatch.SupplierDescription, exactUnitCost, "Exact supplier SKU match.");
            }
        }

        if (!string.IsNullOrWhiteSpace(exactSku))
        {
            CabinetSupplierCandidate? exactCandidate = candidates
                .Where(candidate => string.Equals(candidate.Mapping.SupplierSku, exactSku, StringComparison.OrdinalIgnoreCase))
                .OrderBy(candidate => candidate.UnitCost)
                .FirstOrDefault();
            if (exactCandidate is not null)
            {
                return CreateCabinetCostLine(cabinet, exactCandidate.Mapping.SupplierSku, exactCandidate.Mapping.SupplierDescription, exactCandidate.UnitCost, "Exact supplier SKU match.");
            }
        }

        (CabinetSupplierCandidate? Candidate, int Score) match = candidates
            .Select(candidate => (Candidate: candidate, Score: CabinetMatchScore(cabinet, candidate)))
            .Where(item => item.Score > 0)
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Candidate.UnitCost)
            .FirstOrDefault();

        // Candidate is null when no candidate scored above zero, because the default tuple holds a
        // null Candidate. The unpriced message depends on whether the cabinet had a SKU.
        if (match.Candidate is null)
        {
            return CreateUnpricedCabinetCostLine(cabinet, string.IsNullOrWhiteSpace(exactSku)
                ? "No matching prefab cabinet found for selected supplier."
                : $"Supplier cabinet SKU '{exactSku}' was not found.");
        }

        return CreateCabinetCostLine(cabinet, match.Candidate.Mapping.SupplierSku, match.Candidate.Mapping.SupplierDescription, match.Candidate.UnitCost, "Matched supplier prefab cabinet.");
    }

    /// <summary>
    /// Both cost arguments receive the same unitCost, while the unpriced line passes null for both.
    /// The line currency comes from the cabinet, not from the pricing scenario.
    /// </summary>
    private static CabinetCostLine CreateCabinetCostLine(CabinetElement cabinet, string supplierSku, string supplierDescription, decimal unitCost, string matchStatus)
    {
        return new CabinetCostLine(
            cabinet.Id,
            SafeCabinetName(cabinet),
            SafeCabinetType(cabinet),
            SafeCabinetWidth(cabinet),
            SafeCabinetDepth(cabinet),
            SafeCabinetHeight(cabinet),
            supplierSku,
            supplierDescription,
            unitCost,
            unitCost,
            SafeCabinetCurrency(cabinet),
            matchStatus);
    }

    /// <summary>
    /// Reads the "SupplierCabinetSku" custom property and trims it, so "  BC-24 " becomes "BC-24".
    /// A missing or whitespace-only value, a null cabinet, and any exception other than
    /// OutOfMemoryException or StackOverflowException all yield null.
    /// </summary>
    private static string? CabinetSupplierSku(CabinetElement? cabinet)
    {
        if (cabinet is null)
        {
            return null;
        }

        try
        {
            return cabinet.CustomProperties is not null
                && cabinet.CustomProperties.TryGetValue("SupplierCabinetSku", out CustomProperty? property)
                && !string.IsNullOrWhiteSpace(property?.Value)
                ? property.Value.Trim()
                : null;
        }
        catch (Exception exception) when (!(exception is OutOfMemoryException or StackOverflowException))
        {
            return null;
        }
    }

    /// <summary>
    /// Empty SKU and description strings plus null costs mark the line as unpriced, and matchStatus
    /// carries the reason shown in the report.
    /// </summary>
    private static CabinetCostLine CreateUnpricedCabinetCostLine(CabinetElement cabinet, string matchStatus)
    {
        return new CabinetCostLine(
            cabinet.Id,
            SafeCabinetName(cabinet),
            SafeCabinetType(cabinet),
            SafeCabinetWidth(cabinet),
            SafeCabinetDepth(cabinet),
            SafeCabinetHeight(cabinet),
            string.Empty,
            string.Empty,
            null,
            null,
            SafeCabinetCurrency(cabinet),
            matchStatus);
    }
}
