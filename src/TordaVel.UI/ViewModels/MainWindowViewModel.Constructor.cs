/*
 * Builds the main window's view model: checks every constructor argument for null, keeps the
 * services it needs later in fields, and binds each UI command to a lambda. Most feature commands
 * follow one path. A license check runs first and returns quietly if it fails. Then the work runs
 * (analysis, estimate, report or save), Status gets a one-line summary, and the details go to
 * analysisResultsService. Several pieces of mutable state are shared between the lambdas:
 * currentSettings (units and profiles), currentEstimateSupplier, publishingInformation and the
 * project id and creation time. NewWorkspaceCommand resets the project state, and the Changed
 * event of commandHistory keeps the undo and redo commands in step.
 */
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Core.Projects;
using TordaVel.Estimating;
using TordaVel.Licensing;
using TordaVel.Materials;
using TordaVel.Persistence.Projects;
using TordaVel.Reporting;
using TordaVel.Reporting.Blueprints;
using TordaVel.UI.Services;
using TordaVel.UI.Services.ThreeD;
using TordaVel.Validation;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace TordaVel.UI.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Starts as a default-constructed AppSettings. The unit toggle, the analyses and the rate,
    /// profile and license managers all read it, and the managers replace it through ApplySettings
    /// when the user confirms.
    /// </summary>
    private AppSettings currentSettings = new();
    private string status = "Ready";
    /// <summary>
    /// Both widths start as a 260-pixel GridLength; the single-argument GridLength constructor uses
    /// pixel units.
    /// </summary>
    private GridLength toolboxColumnWidth = new(260);
    private GridLength lastExpandedToolboxColumnWidth = new(260);
    private bool isQuickAccessToolbarVisible = true;
    /// <summary>
    /// Rates are held as text, not numbers; ApplyEstimateRatesCommand works on them through
    /// ApplyEstimateRates.
    /// </summary>
    private string estimateSalesTaxPercent = "8.25";
    private string estimateMarkupPercent = "10";
    /// <summary>
    /// A fresh project id and UTC creation time are made when the view model is built.
    /// NewWorkspaceCommand makes new ones again, so each new workspace has its own identity.
    /// </summary>
    private Guid currentProjectId = Guid.NewGuid();
    private DateTimeOffset currentProjectCreatedAt = DateTimeOffset.UtcNow;
    /// <summary>
    /// Starts empty. EditProjectInformationCommand replaces it, NewWorkspaceCommand resets it, and
    /// each change is pushed to blueprintPublishingWorkspace as well, so the field and the
    /// workspace hold the same value.
    /// </summary>
    private ProjectPublishingInformation publishingInformation = ProjectPublishingInformation.Empty;
    /// <summary>
    /// Starts as BestAvailable and changes only when EstimateCommand finishes CreateEstimate.
    /// QuantityTakeoffCommand uses this value without prompting, so it prices with the supplier
    /// from the last successful estimate.
    /// </summary>
    private SupplierSelection currentEstimateSupplier = SupplierSelection.BestAvailable;
    /// <summary>
    /// Placeholder text shown until a license check replaces it.
    /// </summary>
    private string licenseStatus = "License: checking...";

    /// <summary>
    /// Autosave interval presets.
    /// </summary>
    public IReadOnlyList<int> AutosaveIntervalOptions { get; } = [5, 10, 15, 30, 60];

    public MainWindowViewModel(
        CadCanvasViewModel canvas,
        ICommandHistory commandHistory,
        BuildingModelDocument document,
        RoomModel roomModel,
        ISettingsStore settingsStore,
        ApplicationPaths paths,
        IProjectJsonPersistenceService projectPersistenceService,
        ProjectDocumentRestorer projectDocumentRestorer,
        IProjectInformationWindowService projectInformationWindowService,
        ILevelManagerWindowService levelManagerWindowService,
        IThreeDViewerWindowService threeDViewerWindowService,
        ITitleBlockManagerWindowService titleBlockManagerWindowService,
        IBlueprintSheetEditorWindowService blueprintSheetEditorWindowService,
        IPrintStyleManagerWindowService printStyleManagerWindowService,
        BlueprintPublishingWorkspace blueprintPublishingWorkspace,
        IBlueprintTemplateRepository blueprintTemplateRepository,
        INormalizedMaterialCatalogProjectionService materialProjectionService,
        IMasterMaterialRepository masterMaterialRepository,
        ISupplierRepository supplierRepository,
        ISupplierMaterialMappingRepository supplierMappingRepository,
        ISupplierMaterialImportService supplierImportService,
        ISupplierMaterialCsvSerializer supplierCsvSerializer,
        IProfessionalMaterialsWindowService professionalMaterialsWindowService,
        ISymbolManagerWindowService symbolManagerWindowService,
        IFileDialogService fileDialogService,
        IAnalysisResultsService analysisResultsService,
        IProjectLoadingDialogService projectLoadingDialogService,
        ISupplierSelectionService supplierSelectionService,
        IEstimateRatesManagerWindowService estimateRatesManagerWindowService,
        IStructuralProfileManagerWindowService structuralProfileManagerWindowService,
        ILicenseService licenseService,
        ILicenseActivationClient licenseActivationClient,
        ILicenseClaimStore licenseClaimStore,
        ILicenseRefreshService licenseRefreshService,
        IDeviceFingerprintProvider deviceFingerprintProvider,
        ILicenseActivationDialogService licenseActivationDialogService,
        ILicenseGateService licenseGateService,
        ILicenseSettingsWindowService licenseSettingsWindowService,
        IUserGuideWindowService userGuideWindowService,
        IExternalLinkService externalLinkService,
        IBuildingValidationEngine validationEngine,
        IStructuralAnalysisService structuralAnalysisService,
        IPlumbingNetworkAnalysisService plumbingNetworkAnalysisService,
        PlumbingValidationProfile plumbingValidationProfile,
        IHvacSystemAnalysisService hvacSystemAnalysisService,
        HvacValidationProfile hvacValidationProfile,
        IQuantityTakeoffService quantityTakeoffService,
        ICostEstimator costEstimator,
        IEstimateService estimateService,
        PricingScenario pricingScenario,
        ICutListOptimizationEngine cutListOptimizationEngine,
        CutOptimizationProfile cutOptimizationProfile,
        IConstructionReportGenerator constructionReportGenerator,
        IStructuralAnalysisReportGenerator structuralAnalysisReportGenerator,
        IHvacSystemReportGenerator hvacSystemReportGenerator,
        ICutListReportGenerator cutListReportGenerator,
        IRoomScheduleGenerator roomScheduleGenerator,
        IReportExportService reportExportService,
        IReportExportNotificationService reportExportNotificationService,
        IApplicationLifetime applicationLifetime)
    {
        // Every parameter is null-checked, and a null throws ArgumentNullException from the
        // constructor. Services used outside the constructor are kept in fields. Some that are
        // only checked with ThrowIfNull are not stored; the command lambdas below capture those
        // parameters directly.
        Canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
        this.document = document ?? throw new ArgumentNullException(nameof(document));
        this.roomModel = roomModel ?? throw new ArgumentNullException(nameof(roomModel));
        this.settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        this.paths = paths ?? throw new ArgumentNullException(nameof(paths));
        this.projectPersistenceService = projectPersistenceService
            ?? throw new ArgumentNullException(nameof(projectPersistenceService));
        this.projectDocumentRestorer = projectDocumentRestorer
            ?? throw new ArgumentNullException(nameof(projectDocumentRestorer));
        ArgumentNullException.ThrowIfNull(projectInformationWindowService);
        ArgumentNullException.ThrowIfNull(levelManagerWindowService);
        ArgumentNullException.ThrowIfNull(threeDViewerWindowService);
        ArgumentNullException.ThrowIfNull(titleBlockManagerWindowService);
        ArgumentNullException.ThrowIfNull(blueprintSheetEditorWindowService);
        ArgumentNullException.ThrowIfNull(printStyleManagerWindowService);
        this.blueprintPublishingWorkspace = blueprintPublishingWorkspace
            ?? throw new ArgumentNullException(nameof(blueprintPublishingWorkspace));
        this.blueprintTemplateRepository = blueprintTemplateRepository
            ?? throw new ArgumentNullException(nameof(blueprintTemplateRepository));
        this.materialProjectionService = materialProjectionService
            ?? throw new ArgumentNullException(nameof(materialProjectionService));
        this.masterMaterialRepository = masterMaterialRepository
            ?? throw new ArgumentNullException(nameof(masterMaterialRepository));
        this.supplierRepository = supplierRepository
            ?? throw new ArgumentNullException(nameof(supplierRepository));
        this.supplierMappingRepository = supplierMappingRepository
            ?? throw new ArgumentNullException(nameof(supplierMappingRepository));
        this.supplierImportService = supplierImportService
            ?? throw new ArgumentNullException(nameof(supplierImportService));
        this.supplierCsvSerializer = supplierCsvSerializer
            ?? throw new ArgumentNullException(nameof(supplierCsvSerializer));
        ArgumentNullException.ThrowIfNull(professionalMaterialsWindowService);
        ArgumentNullException.ThrowIfNull(symbolManagerWindowService);
        this.fileDialogService = fileDialogService
            ?? throw new ArgumentNullException(nameof(fileDialogService));
        this.analysisResultsService = analysisResultsService
            ?? throw new ArgumentNullException(nameof(analysisResultsService));
        this.projectLoadingDialogService = projectLoadingDialogService
            ?? throw new ArgumentNullException(nameof(projectLoadingDialogService));
        this.supplierSelectionService = supplierSelectionService
            ?? throw new ArgumentNullException(nameof(supplierSelectionService));
        this.estimateRatesManagerWindowService = estimateRatesManagerWindowService
            ?? throw new ArgumentNullException(nameof(estimateRatesManagerWindowService));
        this.structuralProfileManagerWindowService = structuralProfileManagerWindowService
            ?? throw new ArgumentNullException(nameof(structuralProfileManagerWindowService));
        this.licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        this.licenseActivationClient = licenseActivationClient
            ?? throw new ArgumentNullException(nameof(licenseActivationClient));
        this.licenseClaimStore = licenseClaimStore ?? throw new ArgumentNullException(nameof(licenseClaimStore));
        this.licenseRefreshService = licenseRefreshService
            ?? throw new ArgumentNullException(nameof(licenseRefreshService));
        this.deviceFingerprintProvider = deviceFingerprintProvider
            ?? throw new ArgumentNullException(nameof(deviceFingerprintProvider));
        this.licenseActivationDialogService = licenseActivationDialogService
            ?? throw new ArgumentNullException(nameof(licenseActivationDialogService));
        this.licenseGateService = licenseGateService
            ?? throw new ArgumentNullException(nameof(licenseGateService));
        ArgumentNullException.ThrowIfNull(licenseSettingsWindowService);
        ArgumentNullException.ThrowIfNull(userGuideWindowService);
        this.externalLinkService = externalLinkService ?? throw new ArgumentNullException(nameof(externalLinkService));
        this.quantityTakeoffService = quantityTakeoffService
            ?? throw new ArgumentNullException(nameof(quantityTakeoffService));
        this.estimateService = estimateService ?? throw new ArgumentNullException(nameof(estimateService));
        this.pricingScenario = pricingScenario ?? throw new ArgumentNullException(nameof(pricingScenario));
        this.commandHistory = commandHistory
            ?? throw new ArgumentNullException(nameof(commandHistory));
        this.validationEngine = validationEngine
            ?? throw new ArgumentNullException(nameof(validationEngine));
        this.structuralAnalysisService = structuralAnalysisService
            ?? throw new ArgumentNullException(nameof(structuralAnalysisService));
        this.hvacSystemReportGenerator = hvacSystemReportGenerator
            ?? throw new ArgumentNullException(nameof(hvacSystemReportGenerator));
        this.hvacSystemAnalysisService = hvacSystemAnalysisService
            ?? throw new ArgumentNullException(nameof(hvacSystemAnalysisService));
        this.hvacValidationProfile = hvacValidationProfile
            ?? throw new ArgumentNullException(nameof(hvacValidationProfile));
        ArgumentNullException.ThrowIfNull(plumbingNetworkAnalysisService);
        ArgumentNullException.ThrowIfNull(plumbingValidationProfile);
        ArgumentNullException.ThrowIfNull(costEstimator);
        ArgumentNullException.ThrowIfNull(cutListOptimizationEngine);
        ArgumentNullException.ThrowIfNull(cutOptimizationProfile);
        ArgumentNullException.ThrowIfNull(constructionReportGenerator);
        ArgumentNullException.ThrowIfNull(structuralAnalysisReportGenerator);
        ArgumentNullException.ThrowIfNull(cutListReportGenerator);
        ArgumentNullException.ThrowIfNull(roomScheduleGenerator);
        ArgumentNullException.ThrowIfNull(reportExportService);
        ArgumentNullException.ThrowIfNull(reportExportNotificationService);
        // Undo runs before the status is built, so the status reads LastRedoCommand after the
        // step. For example, undoing a command named "Move wall" gives "Undid Move wall". If that
        // property is null, the status is just "Undo". The command is enabled only while CanUndo
        // is true.
        UndoCommand = new RelayCommand(() =>
        {
            this.commandHistory.Undo();
            Status = this.commandHistory.LastRedoCommand is null
                ? "Undo"
                : "Undid " + this.commandHistory.LastRedoCommand.Name;
        }, () => this.commandHistory.CanUndo);
        // The mirror of undo: after Redo the status names LastUndoCommand, falling back to "Redo".
        // The command is enabled only while CanRedo is true.
        RedoCommand = new RelayCommand(() =>
        {
            this.commandHistory.Redo();
            Status = this.commandHistory.LastUndoCommand is null
                ? "Redo"
                : "Redid " + this.commandHistory.LastUndoCommand.Name;
        }, () => this.commandHistory.CanRedo);
        // Each change to the history re-raises CanExecuteChanged on both commands, so bound
        // buttons re-query CanUndo and CanRedo. The CanUndo and CanRedo properties are raised too,
        // for bindings that use them directly. The casts hold because both properties were just
        // given RelayCommand instances.
        this.commandHistory.Changed += (_, _) =>
        {
            ((RelayCommand)UndoCommand).NotifyCanExecuteChanged();
            ((RelayCommand)RedoCommand).NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanUndo));
            OnPropertyChanged(nameof(CanRedo));
        };
        // Resets the canvas and clears the undo history, so undo cannot step back into the
        // previous drawing. It then gives the project a new id and creation time and clears the
        // publishing data: project information, sheets, structural grid, revisions and drawing
        // issues. currentSettings and currentEstimateSupplier are left as they are.
        NewWorkspaceCommand = new RelayCommand(() =>
        {
            Canvas.ResetWorkspace();
            commandHistory.Clear();
            currentProjectId = Guid.NewGuid();
            currentProjectCreatedAt = DateTimeOffset.UtcNow;
            publishingInformation = ProjectPublishingInformation.Empty;
            blueprintPublishingWorkspace.SetProjectInformation(publishingInformation);
            blueprintPublishingWorkspace.ReplaceSheets(Array.Empty<BlueprintSheet>());
            blueprintPublishingWorkspace.ReplaceStructuralGrid(StructuralGridSystem.Empty);
            blueprintPublishingWorkspace.ReplaceIssueControl(
                Array.Empty<BlueprintRevision>(),
                Array.Empty<BlueprintDrawingIssue>());
            Status = "New workspace";
        });
        EditProjectInformationCommand = new RelayCommand(() =>
        {
            // The editor gets the current information and returns null on cancel. In that case
            // nothing changes and Status is not touched.
            ProjectPublishingInformation? updated = projectInformationWindowService.Edit(publishingInformation);
            if (updated is null)
            {
                return;
            }

            // The field and the publishing workspace are updated together so they cannot drift
            // apart.
            publishingInformation = updated;
            blueprintPublishingWorkspace.SetProjectInformation(updated);
            // A blank or whitespace project name falls back to the generic message. Otherwise the
            // name is quoted, for example "updated for 'Smith House'".
            Status = string.IsNullOrWhiteSpace(updated.ProjectName)
                ? "Project publishing information updated."
                : $"Project publishing information updated for '{updated.ProjectName}'.";
        });
        // Window commands share one pattern: await EnsureLicenseAsync for a feature and a display
        // name, and return without showing anything when it yields false. Title blocks, blueprint
        // sheets and print styles all check the BlueprintPublishing feature.
        OpenTitleBlockManagerCommand = new AsyncRelayCommand(async () =>
        {
            if (!await EnsureLicenseAsync(LicensedFeature.BlueprintPublishing, "Title block manager"))
            {
                return;
            }

            titleBlockManagerWindowService.Show();
        });
        OpenLevelManagerCommand = new AsyncRelayCommand(async () =>
        {
            if (!await EnsureLicenseAsync(LicensedFeature.MultiStoryModel, "Multi-story level management"))
            {
                return;
            }

            levelManagerWindowService.Show();
        });
        OpenThreeDViewerCommand = new AsyncRelayCommand(async () =>
        {
            if (!await EnsureLicenseAsync(LicensedFeature.ThreeDView, "3D viewer"))
            {
                return;
            }

            threeDViewerWindowService.Show();
        });
        OpenBlueprintSheetsCommand = new AsyncRelayCommand(async () =>
        {
            if (!await EnsureLicenseAsync(LicensedFeature.BlueprintPublishing, "Blueprint sheets"))
            {
                return;
            }

            blueprintSheetEditorWindowService.Show();
        });
        OpenPrintStyleManagerCommand = new AsyncRelayCommand(async () =>
        {
            if (!await EnsureLicenseAsync(LicensedFeature.BlueprintPublishing, "Print style manager"))
            {
                return;
            }

            printStyleManagerWindowService.Show();
        });
        OpenSymbolManagerCommand = new AsyncRelayCommand(async () =>
        {
            if (!await EnsureLicenseAsync(LicensedFeature.ParametricSymbols, "Symbols and cabinets"))
            {
                return;
            }

            symbolManagerWindowService.Show();
            // The symbol list is refreshed after Show returns, so the count in the status is taken
            // from Canvas.AvailableSymbols after that refresh.
            await Canvas.RefreshSymbolsAsync();
            Status = $"Symbol library refreshed: {Canvas.AvailableSymbols.Count} symbol(s) available.";
        });
        ToggleToolboxCommand = new RelayCommand(ToggleToolbox);
        // A synchronous RelayCommand that blocks on each SaveAsync and LoadAsync with
        // GetAwaiter().GetResult(). That call rethrows the original exception rather than an
        // AggregateException, so the catch below sees the real failure type and message.
        SaveProjectCommand = new RelayCommand(() =>
        {
            // The projects folder is created first so that the save dialog can open in it; a null
            // path means the user cancelled.
            Directory.CreateDirectory(paths.ProjectsDirectory);
            string? path = fileDialogService.SelectProjectSavePath(
                paths.ProjectsDirectory,
                "TordaVel Project.ffjson");
            if (path is null)
            {
                return;
            }

            try
            {
                // A single request is built and written to both targets, so the chosen file and
                // the latest-project file get the same content.
                ProjectSaveRequest request = CreateSaveRequest(commandHistory);
                projectPersistenceService.SaveAsync(request, path).GetAwaiter().GetResult();
                string latestProjectPath = LatestProjectPath();
                // Full paths are compared case-insensitively, so a relative path or one spelled in
                // different case still counts as the same file. For example, C:\Projects\a.ffjson
                // and c:\projects\A.FFJSON match, and the second write is skipped.
                if (!string.Equals(
                    Path.GetFullPath(path),
                    Path.GetFullPath(latestProjectPath),
                    StringComparison.OrdinalIgnoreCase))
                {
                    projectPersistenceService.SaveAsync(request, latestProjectPath).GetAwaiter().GetResult();
                }

                // The loaded result is thrown away; the reload only proves the file reads back. If
                // it throws, the catch reports a failed save, so "saved and verified" appears only
                // after a successful round trip.
                projectPersistenceService.LoadAsync(path).GetAwaiter().GetResult();
                Status = "Project saved and verified: " + path;
            }
            catch (Exception ex)
            {
                // Any exception is caught here. The status shows only the message, while the
                // results window gets the full ToString with its stack trace.
                Status = "Project save failed: " + ex.Message;
                analysisResultsService.Show("Project Save Failed", ex.ToString());
            }
        });
        // Opening a chosen file passes isLastProject false, while LoadLastProjectCommand passes
        // true. The two also differ in the error title.
        LoadProjectCommand = new AsyncRelayCommand(async () =>
        {
            // The folder is created so the open dialog has a starting location. Cancelling the
            // dialog returns null and nothing is loaded.
            Directory.CreateDirectory(paths.ProjectsDirectory);
            string? path = fileDialogService.SelectTordaVelProject(paths.ProjectsDirectory);
            if (path is null)
            {
                return;
            }

            await LoadProjectFromPathAsync(path, "Project Load Failed", isLastProject: false).ConfigureAwait(true);
        });
        LoadLastProjectCommand = new AsyncRelayCommand(async () =>
        {
            // The file is checked before loading, so a missing last project gives a guiding
            // message with the expected path instead of a load error.
            string path = LatestProjectPath();
            if (!File.Exists(path))
            {
                Status = "No last project found at: " + path;
                analysisResultsService.Show(
                    "Load Last Project",
                    "No last project file exists yet.\n\nSave a project first to create:\n" + path);
                return;
            }

            await LoadProjectFromPathAsync(path, "Load Last Project Failed", isLastProject: true).ConfigureAwait(true);
        });
        // The toggle sends any value other than Imperial to Imperial. Imperial goes to Metric, and
        // Metric or any other value goes to Imperial.
        SetImperialUnitsCommand = new RelayCommand(() => SetUnitDisplaySystem(UnitDisplaySystem.Imperial));
        SetMetricUnitsCommand = new RelayCommand(() => SetUnitDisplaySystem(UnitDisplaySystem.Metric));
        ToggleUnitsCommand = new RelayCommand(() =>
            SetUnitDisplaySystem(currentSettings.UnitDisplaySystem == UnitDisplaySystem.Imperial
                ? UnitDisplaySystem.Metric
                : UnitDisplaySystem.Imperial));
        ApplyEstimateRatesCommand = new RelayCommand(() =>
        {
            // Uses the synchronous EnsureLicense because this is a plain RelayCommand.
            if (!EnsureLicense(LicensedFeature.Estimating, "Estimate rate settings"))
            {
                return;
            }

            ApplyEstimateRates();
        });
        OpenEstimateRatesManagerCommand = new AsyncRelayCommand(async () =>
        {
            if (!await EnsureLicenseAsync(LicensedFeature.Estimating, "Estimate rates manager"))
            {
                return;
            }

            // The manager gets the current settings and returns changed settings, or null on
            // cancel. Only a non-null result goes through ApplySettings, and the status then names
            // the saved pricing profile.
            var updated = await estimateRatesManagerWindowService
                .EditAsync(currentSettings)
                .ConfigureAwait(true);
            if (updated is null)
            {
                return;
            }

            ApplySettings(updated);
            Status = $"Estimate pricing profile saved: {updated.EstimatePricingProfile.Name}.";
        });
        OpenStructuralProfileManagerCommand = new AsyncRelayCommand(async () =>
        {
            if (!await EnsureLicenseAsync(LicensedFeature.StructuralValidation, "Structural profile manager"))
            {
                return;
            }

            // Same flow as the rates manager, but the status names the structural analysis profile
            // from the returned settings.
            var updated = await structuralProfileManagerWindowService
                .EditAsync(currentSettings)
                .ConfigureAwait(true);
            if (updated is null)
            {
                return;
            }

            ApplySettings(updated);
            Status = $"Structural profile saved: {updated.StructuralAnalysisProfile.Name}.";
        });
        ValidateModelCommand = new RelayCommand(() =>
        {
            if (!EnsureLicense(LicensedFeature.StructuralValidation, "Model validation"))
            {
                return;
            }

            try
            {
                // Refresh runs before Validate, so the engine receives roomModel.Rooms as they
                // stand after the refresh. RoomScheduleCommand uses the same order.
                roomModel.Refresh();
                ValidationReport report = validationEngine.Validate(document, roomModel.Rooms);
                // The issue and error counts both come from report.Issues, while warnings and
                // recommendations come from their own lists. For example, 5 issues with 2 at Error
                // severity, 3 warnings and 1 recommendation gives "5 issue(s), 2 error(s), 3
                // warning(s), 1 recommendation(s)".
                Status = $"Validation: {report.Issues.Count} issue(s), {report.Issues.Count(issue => issue.Severity == ValidationSeverity.Error)} error(s), {report.Warnings.Count} warning(s), {report.Recommendations.Count} recommendation(s).";
                analysisResultsService.Show(
                    "Model Validation",
                    SafeValidationDetails(
                        report.Issues,
                        report.ProfileId,
                        currentSettings.UnitDisplaySystem));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                Status = "Validation failed: " + ex.Message;
                analysisResultsService.Show(
                    "Model Validation Failed",
                    "Model validation could not complete." + Environment.NewLine + Environment.NewLine + ex);
            }
        });
        StructuralAnalysisCommand = new RelayCommand(() =>
        {
            if (!EnsureLicense(LicensedFeature.StructuralValidation, "Structural analysis"))
            {
                return;
            }

            try
            {
                // A level id is passed only when the canvas shows the active level alone.
                // Otherwise the id is null and the whole project is analysed. If the filter is on
                // but there is no active level, the id is also null.
                Guid? activeLevelId = Canvas.ShowActiveLevelOnly ? Canvas.ActiveLevel?.Id : null;
                StructuralAnalysisProfile profile = StructuralAnalysisProfileCatalog.FromSettings(
                    currentSettings.StructuralAnalysisProfile);
                StructuralAnalysisResult result = structuralAnalysisService.Analyze(
                    document,
                    new StructuralAnalysisOptions(profile, activeLevelId));
                // Errors and warnings are counted from the findings and added as a summary line
                // below the details. The status line instead reports node, connection and total
                // finding counts.
                int errorCount = result.Findings.Count(finding =>
                    finding.Severity == StructuralAnalysisSeverity.Error);
                int warningCount = result.Findings.Count(finding =>
                    finding.Severity == StructuralAnalysisSeverity.Warning);
                Status = $"Structural analysis: {result.LoadPathNodes.Count} node(s), {result.LoadPathConnections.Count} connection(s), {result.Findings.Count} finding(s).";
                analysisResultsService.Show(
                    "Structural Analysis",
                    StructuralAnalysisDetails(
                        result,
                        document.Elements,
                        currentSettings.UnitDisplaySystem,
                        Canvas.ShowActiveLevelOnly ? Canvas.ActiveLevel : null)
                    + Environment.NewLine + Environment.NewLine
                    + $"Summary: {errorCount} error(s), {warningCount} warning(s).");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                Status = "Structural analysis failed: " + ex.Message;
                analysisResultsService.Show(
                    "Structural Analysis Failed",
                    "Structural analysis could not complete." + Environment.NewLine + Environment.NewLine + ex);
            }
        });
        AnalyzePlumbingCommand = new RelayCommand(() =>
        {
            if (!EnsureLicense(LicensedFeature.MepAnalysis, "Plumbing analysis"))
            {
                return;
            }

            // This command has no try/catch, so an exception from Analyze or PlumbingDetails
            // leaves the lambda without any status update.
            PlumbingNetworkReport report = plumbingNetworkAnalysisService.Analyze(document, plumbingValidationProfile);
            int errorCount = report.Issues.Count(issue =>
                issue.Severity == ValidationSeverity.Error);
            int warningCount = report.Issues.Count(issue =>
                issue.Severity == ValidationSeverity.Warning);
            Status = $"Plumbing analysis: {report.Issues.Count} issue(s), {errorCount} error(s), {warningCount} warning(s).";
            analysisResultsService.Show(
                "Plumbing Network Analysis",
                PlumbingDetails(report, currentSettings.UnitDisplaySystem));
        });
        AnalyzeHvacCommand = new RelayCommand(() =>
        {
            if (!EnsureLicense(LicensedFeature.HvacAnalysis, "HVAC analysis"))
            {
                return;
            }

            try
            {
                HvacSystemAnalysisReport report = hvacSystemAnalysisService.Analyze(document, hvacValidationProfile);
                int errorCount = report.Issues.Count(issue =>
                    issue.Severity == ValidationSeverity.Error);
                int warningCount = report.Issues.Count(issue =>
                    issue.Severity == ValidationSeverity.Warning);
                Status = $"HVAC analysis: {report.Issues.Count} issue(s), {errorCount} error(s), {warningCount} warning(s).";
                analysisResultsService.Show(
                    "HVAC System Analysis",
                    HvacAnalysisDetails(report, currentSettings.UnitDisplaySystem));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                Status = "HVAC analysis failed: " + ex.Message;
                analysisResultsService.Show(
                    "HVAC Analysis Failed",
                    "HVAC analysis could not complete." + Environment.NewLine + Environment.NewLine + ex);
            }
        });
        HvacSystemReportCommand = new RelayCommand(() =>
        {
            if (!EnsureLicense(LicensedFeature.HvacAnalysis, "HVAC system report"))
            {
                return;
            }

            try
            {
                // When the canvas is limited to the active level, that level is passed along with
                // its id and the ShowActiveLevelOnly flag. The display setting is mapped onto the
                // report's own unit type: Imperial stays Imperial, and anything else becomes
                // Metric.
                var activeLevel = Canvas.ShowActiveLevelOnly ? Canvas.ActiveLevel : null;
                ReportWorkbook workbook = hvacSystemReportGenerator.Generate(new HvacSystemReportRequest(
                    document.Elements,
                    document.Levels,
                    currentSettings.UnitDisplaySystem == UnitDisplaySystem.Imperial
                        ? ReportUnitSystem.Imperial
                        : ReportUnitSystem.Metric,
                    activeLevel?.Id,
                    Canvas.ShowActiveLevelOnly));
                // With no active level selected, every HvacElement is counted; otherwise only
                // elements whose LevelId matches. For example, 12 HVAC elements with 4 on the
                // active level give 4 when filtered and 12 when not. The status names the level
                // only in the filtered case.
                int hvacCount = document.Elements.OfType<HvacElement>()
                    .Count(element => activeLevel is null || element.LevelId == activeLevel.Id);
                Status = activeLevel is null
                    ? $"HVAC system report: {hvacCount} HVAC element(s)."
                    : $"HVAC system report: {hvacCount} HVAC element(s) on {activeLevel.Name}.";
                analysisResultsService.Show("HVAC System Report", WorkbookDetails(workbook));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                Status = "HVAC system report failed: " + ex.Message;
                analysisResultsService.Show(
                    "HVAC System Report Failed",
                    "The HVAC system report could not be generated." + Environment.NewLine + Environment.NewLine + ex);
            }
        });
        QuantityTakeoffCommand = new RelayCommand(() =>
        {
            if (!EnsureLicense(LicensedFeature.QuantityTakeoff, "Quantity takeoff"))
            {
                return;
            }

            // No supplier prompt here. The estimate uses currentEstimateSupplier and is built only
            // to feed the level breakdown. The status total comes from the takeoff report, not
            // from the estimate.
            QuantityTakeoffReport report = CreateCatalogTakeoff();
            EstimateReport estimate = CreateEstimate(currentEstimateSupplier);
            LevelCostBreakdownReport levelBreakdown = CreateLevelBreakdown(report, estimate);
            Status = $"Quantity takeoff: {report.Lines.Count} line(s), {FormatCurrency(report.TotalCost, report.CurrencyCode)} total material cost.";
            analysisResultsService.Show(
                "Quantity Takeoff",
                TakeoffDetails(report, currentSettings.UnitDisplaySystem)
                + LevelQuantityDetails(levelBreakdown, currentSettings.UnitDisplaySystem));
        });
        CostSummaryCommand = new AsyncRelayCommand(async () =>
        {
            if (!await EnsureLicenseAsync(LicensedFeature.Estimating, "Cost summary"))
            {
                return;
            }

            try
            {
                // A null selection means the supplier prompt was cancelled, and the command ends
                // silently. Unlike EstimateCommand, this command does not store the selection in
                // currentEstimateSupplier.
                SupplierSelection? selection = await SelectEstimateSupplierAsync().ConfigureAwait(true);
                if (selection is null)
                {
                    return;
                }

                EstimateReport report = CreateEstimate(selection);
                // The status reports the project's direct cost, not its total, together with the
                // number of priced lines and the supplier's display name.
                Status =
                    $"Element cost summary: {FormatCurrency(report.ProjectTotal.DirectCost, report.CurrencyCode)} direct cost from {report.Lines.Count} priced line(s) using {selection.DisplayName}.";
                analysisResultsService.Show(
                    "Building Element Cost Summary",
                    CostSummaryDetails(report, selection));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                Status = "Cost summary failed: " + ex.Message;
                analysisResultsService.Show(
                    "Cost Summary Failed",
                    "The cost summary could not be generated." + Environment.NewLine + Environment.NewLine + ex);
            }
        });
        CabinetCostSummaryCommand = new AsyncRelayCommand(async () =>
        {
            // Cabinet costing checks the ParametricSymbols feature, not Estimating.
            if (!await EnsureLicenseAsync(LicensedFeature.ParametricSymbols, "Prefab cabinet cost summary"))
            {
                return;
            }

            try
            {
                SupplierSelection? selection = await SelectEstimateSupplierAsync().ConfigureAwait(true);
                if (selection is null)
                {
                    return;
                }

                // The cabinet report is built asynchronously and awaited with
                // ConfigureAwait(true), so Status and the results window are updated back on the
                // original context.
                CabinetCostReport report = await CreateCabinetCostReportAsync(selection).ConfigureAwait(true);
                Status = $"Cabinet cost summary: {FormatCurrency(report.Total, report.CurrencyCode)} from {report.Lines.Count} cabinet(s).";
                analysisResultsService.Show(
                    "Prefab Cabinet Cost Summary",
                    CabinetCostDetails(report, currentSettings.UnitDisplaySystem));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                Status = "Cabinet cost summary failed: " + ex.Message;
                analysisResultsService.Show(
                    "Cabinet Cost Summary Failed",
                    "The cabinet cost summary could not be generated." + Environment.NewLine + Environment.NewLine + ex);
            }
        });
        OpenProfessionalMaterialsCommand = new AsyncRelayCommand(async () =>
        {
            if (!await EnsureLicenseAsync(LicensedFeature.ProfessionalMaterials, "Professional materials manager"))
            {
                return;
            }

            professionalMaterialsWindowService.Show();
        });
        ImportSupplierMaterialsCommand = new AsyncRelayCommand(async () =>
        {
            if (!await EnsureLicenseAsync(LicensedFeature.ProfessionalMaterials, "Supplier material import"))
            {
                return;
            }

            // Import and export use the same ProfessionalMaterials check. All their work,
            // including any error handling, is in the awaited methods.
            await ImportSupplierMaterialsAsync().ConfigureAwait(true);
        });
        ExportSupplierMappingsCommand = new AsyncRelayCommand(async () =>
        {
            if (!await EnsureLicenseAsync(LicensedFeature.ProfessionalMaterials, "Supplier material export"))
            {
                return;
            }

            await ExportSupplierMappingsAsync().ConfigureAwait(true);
        });
        EstimateCommand = new AsyncRelayCommand(async () =>
        {
            if (!await EnsureLicenseAsync(LicensedFeature.Estimating, "Estimate"))
            {
                return;
            }

            try
            {
                SupplierSelection? selection = await SelectEstimateSupplierAsync().ConfigureAwait(true);
                if (selection is null)
                {
                    return;
                }

                EstimateReport report = CreateEstimate(selection);
                // The supplier is stored only after CreateEstimate returns. If the estimate
                // throws, the previous supplier stays for later takeoffs.
                currentEstimateSupplier = selection;
                // A fresh takeoff is built for the level breakdown rather than reused from
                // elsewhere. The estimate details are formatted with the profit margin rate of the
                // current pricing profile.
                QuantityTakeoffReport takeoff = CreateCatalogTakeoff();
                LevelCostBreakdownReport levelBreakdown = CreateLevelBreakdown(takeoff, report);
                Status = $"Estimate: {FormatCurrency(report.ProjectTotal.Total, report.CurrencyCode)} project total ({report.Lines.Count} line(s), {report.TradeTotals.Count} trade(s)).";
                analysisResultsService.Show(
                    "Estimate — " + report.ScenarioName,
                    EstimateDetails(report, currentSettings.EstimatePricingProfile.ProfitMarginRate)
                    + LevelEstimateDetails(levelBreakdown));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                Status = "Estimate failed: " + ex.Message;
                analysisResultsService.Show(
                    "Estimate Failed",
                    "The estimate could not be generated." + Environment.NewLine + Environment.NewLine + ex);
            }
        });
        CutListOptimizationCommand = new RelayCommand(() =>
        {
            if (!EnsureLicense(LicensedFeature.QuantityTakeoff, "Cut list optimization"))
            {
                return;
            }

            try
            {
                QuantityTakeoffReport takeoff = CreateCatalogTakeoff();
                // The catalog takeoff is passed to the optimizer together with the injected cut
                // profile. The status reports the material count and the total savings in the
                // report's currency.
                CutListOptimizationReport report = cutListOptimizationEngine.Optimize(
                    new CutListOptimizationRequest(takeoff, cutOptimizationProfile));
                Status = $"Cut list optimization: {report.Materials.Count} material(s), {FormatCurrency(report.TotalSavings, report.CurrencyCode)} savings.";
                analysisResultsService.Show(
                    "Cut List Optimization",
                    CutListDetails(report, currentSettings.UnitDisplaySystem));
            }
            catch (Exception ex)
            {
                Status = "Cut list optimization failed: " + ex.Message;
                analysisResultsService.Show("Cut List Optimization Failed", ex.Message);
            }
        });
        RoomScheduleCommand = new RelayCommand(() =>
        {
            if (!EnsureLicense(LicensedFeature.ConstructionReporting, "Room schedule"))
            {
                return;
            }

            roomModel.Refresh();
            // No try/catch wraps this command. The status is set after the window is shown and
            // always labels the summed area "m²", whatever the unit setting. The 0.### format
            // keeps up to three decimals, so a total of 12.3456 shows as 12.346 and 12.5 as 12.5.
            IReadOnlyList<RoomScheduleRow> rows = roomScheduleGenerator.Create(roomModel.Rooms);
            analysisResultsService.Show(
                "Room Schedule",
                RoomDetails(rows, currentSettings.UnitDisplaySystem));
            Status = $"Room schedule: {rows.Count} room(s), {rows.Sum(row => row.Area):0.###} m² total area.";
        });
        ConstructionReportsCommand = new AsyncRelayCommand(async () =>
        {
            if (!await EnsureLicenseAsync(LicensedFeature.ConstructionReporting, "Construction reports"))
            {
                return;
            }

            try
            {
                // Construction reports prompt for a supplier each time. Cancelling the prompt
                // stops before any workbook is built or any file is written.
                SupplierSelection? selection = await SelectEstimateSupplierAsync().ConfigureAwait(true);
                if (selection is null)
                {
                    return;
                }

                ReportWorkbook workbook = await CreateConstructionWorkbookAsync(
                        constructionReportGenerator,
                        selection)
                    .ConfigureAwait(true);
                // The workbook is written under the base name "construction-report". The returned
                // paths go to the notification service in full, while the status lists only file
                // names after the exports folder.
                IReadOnlyList<string> exportedFiles = ExportWorkbook(
                    reportExportService,
                    workbook,
                    "construction-report");
                reportExportNotificationService.NotifyFilesWritten(
                    "Construction reports generated.",
                    exportedFiles);
                Status = $"Reports saved to {paths.ExportsDirectory}: {string.Join(", ", exportedFiles.Select(Path.GetFileName))}.";
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                Status = "Construction report generation failed: " + ex.Message;
                analysisResultsService.Show(
                    "Construction Report Failed",
                    "The construction reports could not be generated." + Environment.NewLine + Environment.NewLine + ex);
            }
        });
        StructuralAnalysisReportCommand = new RelayCommand(() =>
        {
            if (!EnsureLicense(LicensedFeature.StructuralValidation, "Structural analysis report"))
            {
                return;
            }

            try
            {
                // The active level scopes both the analysis, through its id, and the report label.
                // The label is "Project" when the whole model is used, or the level name with its
                // abbreviation, for example "Ground Floor (GF)".
                BuildingLevel? activeLevel = Canvas.ShowActiveLevelOnly
                    ? Canvas.ActiveLevel
                    : null;
                StructuralAnalysisProfile profile = StructuralAnalysisProfileCatalog.FromSettings(
                    currentSettings.StructuralAnalysisProfile);
                // The analysis is re-run here instead of reusing an earlier result, so the report
                // reflects the model and profile at the moment of export.
                StructuralAnalysisResult analysis = structuralAnalysisService.Analyze(
                    document,
                    new StructuralAnalysisOptions(profile, activeLevel?.Id));
                ReportWorkbook workbook = structuralAnalysisReportGenerator.Generate(
                    new StructuralAnalysisReportRequest(
                        analysis,
                        document.Elements,
                        currentSettings.UnitDisplaySystem == UnitDisplaySystem.Imperial
                            ? ReportUnitSystem.Imperial
                            : ReportUnitSystem.Metric,
                        activeLevel is null ? "Project" : $"{activeLevel.Name} ({activeLevel.Abbreviation})"));
                IReadOnlyList<string> exportedFiles = ExportWorkbook(
                    reportExportService,
                    workbook,
                    "structural-analysis-report");
                reportExportNotificationService.NotifyFilesWritten(
                    "Structural analysis report generated.",
                    exportedFiles);
                Status = $"Structural report saved to {paths.ExportsDirectory}: {string.Join(", ", exportedFiles.Select(Path.GetFileName))}.";
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                Status = "Structural analysis report failed: " + ex.Message;
                analysisResultsService.Show(
                    "Structural Analysis Report Failed",
                    "The structural analysis report could not be generated." + Environment.NewLine + Environment.NewLine + ex);
            }
        });
        // Same pipeline as ConstructionReportsCommand: supplier prompt, workbook, export under
        // "construction-report", notification. Only the messages and window titles differ.
        ExportConstructionReportsCommand = new AsyncRelayCommand(async () =>
        {
            if (!await EnsureLicenseAsync(LicensedFeature.ConstructionReporting, "Construction report export"))
            {
                return;
            }

            try
            {
                SupplierSelection? selection = await SelectEstimateSupplierAsync().ConfigureAwait(true);
                if (selection is null)
                {
                    return;
                }

                ReportWorkbook workbook = await CreateConstructionWorkbookAsync(
                        constructionReportGenerator,
                        selection)
                    .ConfigureAwait(true);
                IReadOnlyList<string> exportedFiles = ExportWorkbook(
                    reportExportService,
                    workbook,
                    "construction-report");
                reportExportNotificationService.NotifyFilesWritten(
                    "Construction reports exported.",
                    exportedFiles);
                Status = $"Reports saved to {paths.ExportsDirectory}: {string.Join(", ", exportedFiles.Select(Path.GetFileName))}.";
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                Status = "Construction report export failed: " + ex.Message;
                analysisResultsService.Show(
                    "Construction Report Export Failed",
                    "The construction reports could not be exported." + Environment.NewLine + Environment.NewLine + ex);
            }
        });
        CutListReportCommand = new RelayCommand(() =>
        {
            if (!EnsureLicense(LicensedFeature.ConstructionReporting, "Cut list report"))
            {
                return;
            }

            try
            {
                // Takeoff, optimization, workbook and export run in that order, and each step
                // feeds the next. The first two steps match CutListOptimizationCommand.
                QuantityTakeoffReport takeoff = CreateCatalogTakeoff();
                CutListOptimizationReport optimization = cutListOptimizationEngine.Optimize(
                    new CutListOptimizationRequest(takeoff, cutOptimizationProfile));
                ReportWorkbook workbook = cutListReportGenerator.Generate(optimization);
                IReadOnlyList<string> exportedFiles = ExportWorkbook(
                    reportExportService,
                    workbook,
                    "cut-list-report");
                reportExportNotificationService.NotifyFilesWritten(
                    "Cut list report generated.",
                    exportedFiles);
                Status = $"Cut list report saved to {paths.ExportsDirectory}: {string.Join(", ", exportedFiles.Select(Path.GetFileName))}.";
            }
            catch (Exception ex)
            {
                Status = "Cut list report failed: " + ex.Message;
                analysisResultsService.Show("Cut List Report Failed", ex.Message);
            }
        });
        // The license commands point to instance methods rather than inline lambdas, and none of
        // them checks a license first.
        ActivateLicenseCommand = new AsyncRelayCommand(ActivateLicenseAsync);
        // A manual refresh forces the online check, which is passed as force
        // true.
        RefreshLicenseStatusCommand = new AsyncRelayCommand(() => RefreshOnlineLicenseStatusAsync(force: true));
        ShowLicenseDetailsCommand = new AsyncRelayCommand(ShowLicenseDetailsAsync);
        DeactivateLicenseCommand = new AsyncRelayCommand(DeactivateLicenseAsync);
        OpenLicenseSettingsCommand = new AsyncRelayCommand(async () =>
        {
            // The settings window returns null on cancel. Otherwise ApplySettings runs before the
            // awaited license status refresh, and only then is the status written.
            AppSettings? updated = await licenseSettingsWindowService.EditAsync(currentSettings).ConfigureAwait(true);
            if (updated is null)
            {
                return;
            }

            ApplySettings(updated);
            await RefreshLicenseStatusAsync().ConfigureAwait(true);
            // A blank or whitespace service address selects the local development activation
            // message. Otherwise the message ends with the configured address.
            Status = string.IsNullOrWhiteSpace(updated.LicensingServiceBaseUrl)
                ? "License settings saved. Local development activation is active."
                : "License settings saved. Online licensing: " + updated.LicensingServiceBaseUrl;
        });
        PurchaseLicenseCommand = new RelayCommand(() =>
        {
            // If the link service throws, the status shows the error and the results window gives
            // the same address so the user can open it by hand.
            try
            {
                externalLinkService.Open("https://store.vendor.example/TordaVel/purchase.php");
                Status = "Opened TordaVel license purchase page.";
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                Status = "Purchase page could not be opened: " + ex.Message;
                analysisResultsService.Show(
                    "Purchase License",
                    "Open this page in your browser:" + Environment.NewLine + Environment.NewLine
                        + "https://store.vendor.example/TordaVel/purchase.php");
            }
        });
        // The user guide and exit commands are bound straight to the service methods.
        OpenUserGuideCommand = new RelayCommand(userGuideWindowService.Show);
        // applicationLifetime is the last parameter checked, after every other command has been
        // created. A null still makes the constructor throw.
        ArgumentNullException.ThrowIfNull(applicationLifetime);
        ExitCommand = new RelayCommand(applicationLifetime.Exit);
    }
}
