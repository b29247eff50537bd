/*
 * Drives the main window: it exposes the commands the window binds to, the unit, autosave and
 * estimate-rate settings, the license status flows, the toolbox layout state and project loading
 * and saving. Settings live in one currentSettings record. Edits replace that record with a `with`
 * copy and usually persist it at once through settingsStore. License operations run
 * asynchronously, report through Status and pop up full error text through analysisResultsService.
 * Loading a project runs RestoreProjectDocument, which restores the document before calling
 * ApplySettings and then pushes layer, label and camera state into Canvas. CreateSaveRequest reads
 * that same state back out of Canvas for saving and autosave.
 */
using System.Windows;
using TordaVel.Core.Configuration;
using TordaVel.Drawing;
using TordaVel.BuildingModel;
using TordaVel.Estimating;
using TordaVel.Materials;
using TordaVel.Persistence.Projects;
using TordaVel.UI.Services;
using TordaVel.Licensing;

namespace TordaVel.UI.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    public string Title => "TordaVel";

    /// <summary>
    /// Canvas receives unit changes, layer visibility, room labels and camera position here, and is
    /// read back when a save request is built.
    /// </summary>
    public CadCanvasViewModel Canvas { get; }

    /// <summary>
    /// Every command is a get-only property, so each can only be assigned during construction.
    /// </summary>
    public System.Windows.Input.ICommand NewWorkspaceCommand { get; }

    public System.Windows.Input.ICommand ToggleToolboxCommand { get; }

    public System.Windows.Input.ICommand EditProjectInformationCommand { get; }

    public System.Windows.Input.ICommand OpenLevelManagerCommand { get; }

    public System.Windows.Input.ICommand OpenThreeDViewerCommand { get; }

    public System.Windows.Input.ICommand OpenTitleBlockManagerCommand { get; }

    public System.Windows.Input.ICommand OpenBlueprintSheetsCommand { get; }

    public System.Windows.Input.ICommand OpenPrintStyleManagerCommand { get; }

    public System.Windows.Input.ICommand SaveProjectCommand { get; }

    public System.Windows.Input.ICommand LoadProjectCommand { get; }

    public System.Windows.Input.ICommand LoadLastProjectCommand { get; }

    public System.Windows.Input.ICommand SetImperialUnitsCommand { get; }

    public System.Windows.Input.ICommand SetMetricUnitsCommand { get; }

    public System.Windows.Input.ICommand ToggleUnitsCommand { get; }

    public System.Windows.Input.ICommand ApplyEstimateRatesCommand { get; }

    public System.Windows.Input.ICommand OpenEstimateRatesManagerCommand { get; }

    public System.Windows.Input.ICommand OpenStructuralProfileManagerCommand { get; }

    public System.Windows.Input.ICommand UndoCommand { get; }

    public System.Windows.Input.ICommand RedoCommand { get; }

    public System.Windows.Input.ICommand ValidateModelCommand { get; }

    public System.Windows.Input.ICommand StructuralAnalysisCommand { get; }

    public System.Windows.Input.ICommand AnalyzePlumbingCommand { get; }

    public System.Windows.Input.ICommand AnalyzeHvacCommand { get; }

    public System.Windows.Input.ICommand HvacSystemReportCommand { get; }

    public System.Windows.Input.ICommand QuantityTakeoffCommand { get; }

    public System.Windows.Input.ICommand CostSummaryCommand { get; }

    public System.Windows.Input.ICommand CabinetCostSummaryCommand { get; }

    public System.Windows.Input.ICommand OpenProfessionalMaterialsCommand { get; }

    public System.Windows.Input.ICommand OpenSymbolManagerCommand { get; }

    public System.Windows.Input.ICommand ImportSupplierMaterialsCommand { get; }

    public System.Windows.Input.ICommand ExportSupplierMappingsCommand { get; }

    public System.Windows.Input.ICommand EstimateCommand { get; }

    public System.Windows.Input.ICommand CutListOptimizationCommand { get; }

    public System.Windows.Input.ICommand RoomScheduleCommand { get; }

    public System.Windows.Input.ICommand ConstructionReportsCommand { get; }

    public System.Windows.Input.ICommand StructuralAnalysisReportCommand { get; }

    public System.Windows.Input.ICommand ExportConstructionReportsCommand { get; }

    public System.Windows.Input.ICommand CutListReportCommand { get; }

    public System.Windows.Input.ICommand ActivateLicenseCommand { get; }

    public System.Windows.Input.ICommand RefreshLicenseStatusCommand { get; }

    public System.Windows.Input.ICommand ShowLicenseDetailsCommand { get; }

    public System.Windows.Input.ICommand DeactivateLicenseCommand { get; }

    public System.Windows.Input.ICommand OpenLicenseSettingsCommand { get; }

    public System.Windows.Input.ICommand PurchaseLicenseCommand { get; }

    public System.Windows.Input.ICommand OpenUserGuideCommand { get; }

    public System.Windows.Input.ICommand ExitCommand { get; }

    /// <summary>
    /// Computed on every read from the command's CanExecute with a null parameter; nothing in this
    /// file raises change notification for it.
    /// </summary>
    public bool CanUndo => UndoCommand.CanExecute(null);

    public bool CanRedo => RedoCommand.CanExecute(null);

    /// <summary>
    /// Both flags read currentSettings directly, so if the unit system is neither Imperial nor
    /// Metric, both are false.
    /// </summary>
    public bool IsImperialUnits => currentSettings.UnitDisplaySystem == UnitDisplaySystem.Imperial;

    public bool IsMetricUnits => currentSettings.UnitDisplaySystem == UnitDisplaySystem.Metric;

    /// <summary>
    /// Any non-imperial system, not just Metric, shows the "m" glyph and the metric tooltip.
    /// </summary>
    public string UnitsToolbarGlyph => IsImperialUnits ? "in" : "m";

    public string UnitsToolbarToolTip => IsImperialUnits
        ? "Units: Imperial / Architectural. Click to switch to Metric."
        : "Units: Metric / Standard. Click to switch to Imperial.";

    /// <summary>
    /// Written only by RefreshLicenseStatusAsync, which maps the evaluated license code to this
    /// label.
    /// </summary>
    public string LicenseStatus
    {
        get => licenseStatus;
        private set => SetProperty(ref licenseStatus, value);
    }

    /// <summary>
    /// The getter reports the stored interval snapped to an allowed option, so a stored 12 minutes
    /// reads as 10.
    /// </summary>
    public int SelectedAutosaveIntervalMinutes
    {
        get => (int)NormalizeAutosaveInterval(currentSettings.AutoSaveInterval).TotalMinutes;
        set
        {
            // Values not offered in AutosaveIntervalOptions are ignored silently, with no status
            // message.
            if (!AutosaveIntervalOptions.Contains(value))
            {
                return;
            }

            var interval = TimeSpan.FromMinutes(value);
            // Compares against the snapped value: with 12 minutes stored, choosing 10 counts as no
            // change, and the stored 12 stays as it is.
            if (NormalizeAutosaveInterval(currentSettings.AutoSaveInterval) == interval)
            {
                return;
            }

            currentSettings = currentSettings with { AutoSaveInterval = interval };
            // Blocks until the store finishes, so the saved settings match currentSettings before
            // listeners hear of the change.
            settingsStore.SaveAsync(currentSettings).GetAwaiter().GetResult();
            OnPropertyChanged();
            // Subscribers receive the new interval itself rather than having to read the settings
            // back.
            AutosaveIntervalChanged?.Invoke(this, interval);
            Status = $"Autosave interval set to {value} minutes.";
        }
    }

    /// <summary>
    /// Holds raw text from the input box; it is validated and converted only when
    /// ApplyEstimateRates runs.
    /// </summary>
    public string EstimateSalesTaxPercent
    {
        get => estimateSalesTaxPercent;
        set => SetProperty(ref estimateSalesTaxPercent, value);
    }

    public string EstimateMarkupPercent
    {
        get => estimateMarkupPercent;
        set => SetProperty(ref estimateMarkupPercent, value);
    }

    public bool IsToolboxCollapsed
    {
        get => isToolboxCollapsed;
        private set
        {
            // The dependent toggle glyph and splitter width are re-announced only when the
            // collapsed flag actually changes.
            if (!SetProperty(ref isToolboxCollapsed, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ToolboxToggleText));
            OnPropertyChanged(nameof(ToolboxSplitterWidth));
        }
    }

    /// <summary>
    /// Shows "›" while collapsed and "‹" while expanded.
    /// </summary>
    public string ToolboxToggleText => IsToolboxCollapsed ? "›" : "‹";

    public bool IsQuickAccessToolbarVisible
    {
        get => isQuickAccessToolbarVisible;
        set => SetProperty(ref isQuickAccessToolbarVisible, value);
    }

    public GridLength ToolboxColumnWidth
    {
        get => toolboxColumnWidth;
        set
        {
            if (!SetProperty(ref toolboxColumnWidth, value))
            {
                return;
            }

            // Only fixed widths of at least 180 set while expanded are remembered, so star or auto
            // widths and the 34-pixel collapsed width never replace the restore width.
            if (!IsToolboxCollapsed && value.IsAbsolute && value.Value >= 180)
            {
                lastExpandedToolboxColumnWidth = value;
            }
        }
    }

    /// <summary>
    /// Hides the splitter while collapsed, so the user cannot drag the collapsed column wider.
    /// </summary>
    public GridLength ToolboxSplitterWidth => IsToolboxCollapsed ? new GridLength(0) : new GridLength(5);

    public string Status
    {
        get => status;
        // Private, so code off the UI thread goes through SetStatusFromAnyThread instead.
        private set => SetProperty(ref status, value);
    }

    /// <summary>
    /// Blocks the caller until the asynchronous license check completes and returns whether access
    /// was granted.
    /// </summary>
    private bool EnsureLicense(TordaVel.Licensing.LicensedFeature feature, string featureName)
    {
        var task = EnsureLicenseAsync(feature, featureName);
        return task.GetAwaiter().GetResult();
    }

    private async Task<bool> EnsureLicenseAsync(TordaVel.Licensing.LicensedFeature feature, string featureName)
    {
        // ConfigureAwait(false) lets the rest run off the UI thread, which is why the denial
        // message goes through SetStatusFromAnyThread.
        var granted = await licenseGateService
            .EnsureAccessAsync(feature, featureName)
            .ConfigureAwait(false);

        if (!granted)
        {
            SetStatusFromAnyThread(featureName + " requires a different TordaVel license.");
        }

        return granted;
    }

    private void SetStatusFromAnyThread(string value)
    {
        // With no running Application there is no dispatcher, and the status is set directly on
        // the calling thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Status = value;
            return;
        }

        // Queues the update without waiting for it, so the caller returns before Status changes.
        _ = dispatcher.BeginInvoke(() => Status = value);
    }

    public async Task RefreshLicenseStatusAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so LicenseStatus and Status
            // are set back on the UI thread.
            var evaluation = await licenseService
                .GetCurrentLicenseAsync()
                .ConfigureAwait(true);

            // Known codes get fixed labels, and any other code falls back to its enum name, such
            // as "License: X".
            LicenseStatus = evaluation.Status switch
            {
                TordaVel.Licensing.LicenseStatusCode.Trial => "License: Trial",
                TordaVel.Licensing.LicenseStatusCode.Activated => "License: Full",
                TordaVel.Licensing.LicenseStatusCode.OfflineGrace => "License: Offline Grace",
                TordaVel.Licensing.LicenseStatusCode.Unlicensed => "License: Unlicensed",
                TordaVel.Licensing.LicenseStatusCode.Expired => "License: Expired",
                TordaVel.Licensing.LicenseStatusCode.DeviceLimitExceeded => "License: Device Limit Exceeded",
                TordaVel.Licensing.LicenseStatusCode.Revoked => "License: Revoked",
                TordaVel.Licensing.LicenseStatusCode.Invalid => "License: Invalid",
                _ => $"License: {evaluation.Status}",
            };

            // After a successful read, Status shows the evaluation's own message.
            Status = evaluation.Message;
        }
        catch (Exception exception)
            when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            // Any failure other than out-of-memory or stack overflow leaves the label at "License:
            // Error" and shows the whole exception text.
            LicenseStatus = "License: Error";
            Status = "License status failed: " + exception.Message;

            analysisResultsService.Show(
                "License Status Failed",
                $"TordaVel could not read the local license status.{Environment.NewLine}{Environment.NewLine}{exception}");
        }
    }

    public async Task RefreshOnlineLicenseStatusAsync(bool force = true)
    {
        try
        {
            // Performs the online refresh first; force is passed through unchanged.
            var refresh = await licenseRefreshService
                .RefreshAsync(force)
                .ConfigureAwait(true);

            // Re-reads the local license so the label reflects the refresh, then replaces the
            // status message that this call set.
            await RefreshLicenseStatusAsync().ConfigureAwait(true);

            Status = refresh.Status switch
            {
                LicenseRefreshStatus.Refreshed => "License refreshed: " + refresh.Message,
                LicenseRefreshStatus.Current => "License validation is current.",
                LicenseRefreshStatus.NotApplicable => refresh.Message,
                LicenseRefreshStatus.Rejected => "License rejected: " + refresh.Message,
                LicenseRefreshStatus.TransientFailure =>
                    "License validation unavailable: " + refresh.Message,
                _ => refresh.Message,
            };
        }
        catch (Exception exception)
            when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            // Even when the online step throws, the label is re-read from local state.
            // RefreshLicenseStatusAsync catches its own failures, so this await does not escape
            // the catch block.
            await RefreshLicenseStatusAsync().ConfigureAwait(true);

            Status = "Online license refresh failed: " + exception.Message;

            analysisResultsService.Show(
                "License Refresh Failed",
                $"TordaVel could not refresh the license online.{Environment.NewLine}{Environment.NewLine}{exception}");
        }
    }

    private async Task ActivateLicenseAsync()
    {
        // A null key means the prompt was cancelled; the method returns without touching Status.
        var licenseKey = licenseActivationDialogService.PromptForLicenseKey();
        if (licenseKey is null)
        {
            return;
        }

        try
        {
            var fingerprint = deviceFingerprintProvider.GetFingerprint();
            // The request carries the key, this device's fingerprint, the assembly version (or
            // "unknown" when absent) and the machine name.
            var request = new TordaVel.Licensing.LicenseActivationRequest(
                licenseKey,
                fingerprint,
                typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString() ?? "unknown",
                Environment.MachineName);

            var result = await licenseActivationClient
                .ActivateAsync(request)
                .ConfigureAwait(true);

            // A reported success without a claim is treated as a failure, because there would be
            // nothing to store.
            if (!result.Succeeded || result.Claim is null)
            {
                Status = "License activation failed: " + result.Message;

                analysisResultsService.Show("License Activation Failed", result.Message);

                // The label is refreshed even on failure, so it shows the current local state.
                await RefreshLicenseStatusAsync().ConfigureAwait(true);
                return;
            }

            // The claim is stored before the status refresh, so the new evaluation sees the
            // activated license.
            await licenseClaimStore
                .SaveAsync(result.Claim)
                .ConfigureAwait(true);

            await RefreshLicenseStatusAsync().ConfigureAwait(true);

            analysisResultsService.Show(
                "License Activated",
                LicenseActivationDetails(result.Claim));
        }
        catch (Exception exception)
            when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            Status = "License activation failed: " + exception.Message;

            analysisResultsService.Show(
                "License Activation Failed",
                $"TordaVel could not activate the license.{Environment.NewLine}{Environment.NewLine}{exception}");
        }
    }

    private async Task ShowLicenseDetailsAsync()
    {
        try
        {
            var evaluation = await licenseService
                .GetCurrentLicenseAsync()
                .ConfigureAwait(true);

            // The claim can be null, for example when nothing is activated; LicenseDetails
            // receives it as returned.
            var claim = await licenseClaimStore
                .LoadAsync()
                .ConfigureAwait(true);

            analysisResultsService.Show(
                "TordaVel License Details",
                LicenseDetails(evaluation, claim));

            Status = "License details displayed.";
        }
        catch (Exception exception)
            when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            Status = "License details failed: " + exception.Message;

            analysisResultsService.Show(
                "License Details Failed",
                $"TordaVel could not read license details.{Environment.NewLine}{Environment.NewLine}{exception}");
        }
    }

    private async Task DeactivateLicenseAsync()
    {
        try
        {
            var claim = await licenseClaimStore
                .LoadAsync()
                .ConfigureAwait(true);

            // The server is asked to deactivate only when a local claim exists; without one, the
            // method just clears local state.
            if (claim is not null)
            {
                await licenseActivationClient
                    .DeactivateAsync(
                        new TordaVel.Licensing.LicenseDeactivationRequest(
                            claim.LicenseId,
                            deviceFingerprintProvider.GetFingerprint()))
                    .ConfigureAwait(true);
            }

            // If DeactivateAsync throws, this clear is skipped and the local claim stays in place.
            await licenseClaimStore
                .ClearAsync()
                .ConfigureAwait(true);

            await RefreshLicenseStatusAsync().ConfigureAwait(true);

            Status = "Local TordaVel license removed from this device.";
        }
        catch (Exception exception)
            when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            Status = "License deactivation failed: " + exception.Message;

            analysisResultsService.Show(
                "License Deactivation Failed",
                $"TordaVel could not remove the local license.{Environment.NewLine}{Environment.NewLine}{exception}");
        }
    }
    public void ApplySettings(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Pricing merge rule: a non-empty supplied profile always wins. An empty one is replaced
        // by the previous profile when that profile is non-empty. When both are empty, the
        // supplied one is used.
        var previousPricingProfile = currentSettings.EstimatePricingProfile;
        var suppliedPricingProfile = settings.EstimatePricingProfile;
        var hasSuppliedPricing = !IsEmptyPricingProfile(suppliedPricingProfile);
        // The autosave interval is snapped before storing. For example, settings carrying 20
        // minutes are stored as 15.
        currentSettings = settings with
        {
            AutoSaveInterval = NormalizeAutosaveInterval(settings.AutoSaveInterval),
            EstimatePricingProfile = hasSuppliedPricing || IsEmptyPricingProfile(previousPricingProfile) ? suppliedPricingProfile : previousPricingProfile,
        };
        // Unlike SetUnitDisplaySystem, this applies the units to the canvas but does not save the
        // settings to settingsStore.
        Canvas.ApplyUnitDisplaySystem(currentSettings.UnitDisplaySystem);
        EstimateSalesTaxPercent = FormatPercentInput(currentSettings.EstimateSalesTaxRate);
        EstimateMarkupPercent = FormatPercentInput(currentSettings.EstimateMarkupRate);
        // A preferred supplier id becomes a selection named by PreferredSupplierName, or by the
        // id's string form when no name is set; without an id, the best available supplier is
        // used.
        this.currentEstimateSupplier = currentSettings.EstimatePricingProfile.PreferredSupplierId is Guid preferredId
            ? new SupplierSelection(preferredId, currentSettings.EstimatePricingProfile.PreferredSupplierName ?? preferredId.ToString())
            : SupplierSelection.BestAvailable;
        OnPropertyChanged(nameof(IsImperialUnits));
        OnPropertyChanged(nameof(IsMetricUnits));
        OnPropertyChanged(nameof(UnitsToolbarGlyph));
        OnPropertyChanged(nameof(UnitsToolbarToolTip));
        OnPropertyChanged(nameof(SelectedAutosaveIntervalMinutes));
        // Raised on every call, even when the interval has not changed.
        AutosaveIntervalChanged?.Invoke(this, currentSettings.AutoSaveInterval);
        // Uses the argument's theme and units, which the merge above leaves unchanged.
        Status = $"{settings.Theme} theme · {settings.UnitDisplaySystem} units · Ready";
    }

    /// <summary>
    /// Counts as empty only when the profit margin is zero, no supplier id is set and all three
    /// rate collections are empty; a profile holding only a supplier name is still empty.
    /// </summary>
    private static bool IsEmptyPricingProfile(EstimatePricingProfileSettings profile) => profile.ProfitMarginRate == 0m && profile.PreferredSupplierId is null && profile.LaborRates.Count == 0 && profile.EquipmentRates.Count == 0 && profile.DefaultWasteFactors.Count == 0;

    private void SetUnitDisplaySystem(UnitDisplaySystem unitSystem)
    {
        // Replaces and persists the whole settings record, then applies the units to the canvas
        // and refreshes only the unit-dependent bindings.
        currentSettings = currentSettings with { UnitDisplaySystem = unitSystem };
        settingsStore.SaveAsync(currentSettings).GetAwaiter().GetResult();
        Canvas.ApplyUnitDisplaySystem(unitSystem);
        OnPropertyChanged(nameof(IsImperialUnits));
        OnPropertyChanged(nameof(IsMetricUnits));
        OnPropertyChanged(nameof(UnitsToolbarGlyph));
        OnPropertyChanged(nameof(UnitsToolbarToolTip));
        Status = $"Units changed to {unitSystem}.";
    }

    private void ApplyEstimateRates()
    {
        // Both inputs must parse; if either fails, the settings stay as they were and the text
        // boxes keep what the user typed.
        if (!TryParsePercent(EstimateSalesTaxPercent, out var salesTaxRate)
            || !TryParsePercent(EstimateMarkupPercent, out var markupRate))
        {
            Status = "Estimate rates must be percentages from 0 through 99.999.";
            return;
        }

        currentSettings = currentSettings with
        {
            EstimateSalesTaxRate = salesTaxRate,
            EstimateMarkupRate = markupRate,
        };
        settingsStore.SaveAsync(currentSettings).GetAwaiter().GetResult();
        // Rewrites both inputs from the parsed rates, so they show the formatted values that were
        // saved.
        EstimateSalesTaxPercent = FormatPercentInput(salesTaxRate);
        EstimateMarkupPercent = FormatPercentInput(markupRate);
        // The P3 format multiplies by 100, so a stored rate of 0.0825 is shown as about 8.250%,
        // with spacing set by the current culture.
        Status = $"Estimate rates saved: sales tax {salesTaxRate:P3}, markup {markupRate:P3}.";
    }

    private void ToggleToolbox()
    {
        if (IsToolboxCollapsed)
        {
            // A remembered width below 180 falls back to 260. The width is set while the flag is
            // still collapsed, so the setter does not record it again.
            ToolboxColumnWidth = lastExpandedToolboxColumnWidth.Value < 180
                ? new GridLength(260)
                : lastExpandedToolboxColumnWidth;
            IsToolboxCollapsed = false;
            Status = "Toolbox expanded.";
            return;
        }

        // Records the current width before collapsing so that expanding can restore it.
        if (ToolboxColumnWidth.IsAbsolute && ToolboxColumnWidth.Value >= 180)
        {
            lastExpandedToolboxColumnWidth = ToolboxColumnWidth;
        }

        // The flag is set before narrowing to 34, so the setter never treats 34 as an expanded
        // width.
        IsToolboxCollapsed = true;
        ToolboxColumnWidth = new GridLength(34);
        Status = "Toolbox collapsed.";
    }

    /// <summary>
    /// Autosave builds the same request as a manual save, using the history it is given.
    /// </summary>
    public ProjectSaveRequest CreateAutosaveRequest(ICommandHistory commandHistory)
        => CreateSaveRequest(commandHistory);

    private async Task LoadProjectFromPathAsync(string path, string failureTitle, bool isLastProject)
    {
        try
        {
            Status = isLastProject
                ? "Loading last project: " + path
                : "Loading project: " + path;

            // The using declaration disposes the loading dialog when the method exits, on failure
            // as well as on success.
            using var loadingDialog = projectLoadingDialogService.Show("Loading project...");

            // LoadAsync runs on a pool thread, and ConfigureAwait(true) returns to the UI context
            // before the document is restored.
            var loaded = await Task
                .Run(() => projectPersistenceService.LoadAsync(path))
                .ConfigureAwait(true);

            RestoreProjectDocument(loaded);
            Status = isLastProject
                ? $"Loaded last project '{loaded.Name}' with {loaded.Elements.Count} element(s): {path}"
                : $"Loaded project '{loaded.Name}' with {loaded.Elements.Count} element(s): {path}";
        }
        catch (Exception exception)
        {
            Status = isLastProject
                ? "Load last project failed: " + exception.Message
                : "Project load failed: " + exception.Message;
            analysisResultsService.Show(failureTitle, exception.ToString());
        }
    }

    public void RestoreProjectDocument(ProjectPersistenceDocument loaded)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        // The loaded contents go into the existing document instance rather than a new one, so
        // anything already holding document keeps a valid reference.
        projectDocumentRestorer.Restore(loaded, document);
        currentProjectId = loaded.ProjectId;
        currentProjectCreatedAt = loaded.CreatedAt;
        publishingInformation = loaded.PublishingInformation;
        blueprintPublishingWorkspace.SetProjectInformation(publishingInformation);
        RestoreBlueprintPublishing(loaded.BlueprintPublishing);
        // Clearing history after the restore keeps undo from stepping back into the previous
        // project's edits.
        commandHistory.Clear();
        // Runs the pricing merge, so a project saved with an empty pricing profile keeps the
        // profile already in memory.
        ApplySettings(loaded.Settings);
        Canvas.ShowElectrical = loaded.ElectricalSettings.IsLayerVisible;
        Canvas.ShowPlumbingColdWater = loaded.PlumbingSettings.IsColdWaterLayerVisible;
        Canvas.ShowPlumbingHotWater = loaded.PlumbingSettings.IsHotWaterLayerVisible;
        Canvas.ShowPlumbingDrainWaste = loaded.PlumbingSettings.IsDrainWasteLayerVisible;
        Canvas.ShowPlumbingVent = loaded.PlumbingSettings.IsVentLayerVisible;
        Canvas.ShowPlumbingFixtures = loaded.PlumbingSettings.IsFixtureLayerVisible;
        Canvas.ShowPlumbingAnnotations = loaded.PlumbingSettings.IsAnnotationLayerVisible;
        // Missing layer or label lists are treated as empty instead of failing.
        Canvas.RestoreLayerVisibility((loaded.LayerVisibility ?? []).Select(layer => new KeyValuePair<string, bool>(layer.Name, layer.IsVisible)));
        Canvas.RestoreRoomLabels((loaded.RoomLabels ?? []).Select(label => new RoomLabelAnnotation(label.Id, label.RoomId, label.Anchor, label.Text)));
        // Camera and active level are restored last, after layers and labels are in place.
        Canvas.RestoreWorkspace(new TordaVel.Geometry.Point2D(loaded.Camera.CenterX, loaded.Camera.CenterY), loaded.Camera.Zoom, loaded.ActiveLevelId);
    }

    public static TimeSpan NormalizeAutosaveInterval(TimeSpan interval)
    {
        // Rounds to whole minutes, then picks the closest allowed option, with ties going to the
        // smaller one. For example, 12.4 rounds to 12 and becomes 10; 45 is 15 from both 30 and 60
        // and becomes 30; zero or negative values become 5.
        var minutes = (int)Math.Round(interval.TotalMinutes);
        return TimeSpan.FromMinutes(
            new[] { 5, 10, 15, 30, 60 }
                .OrderBy(candidate => Math.Abs(candidate - minutes))
                .ThenBy(candidate => candidate)
                .First());
    }

    private ProjectSaveRequest CreateSaveRequest(ICommandHistory commandHistory)
    {
        // A blank or whitespace project name is saved under a fixed default name.
        var projectName = string.IsNullOrWhiteSpace(publishingInformation.ProjectName)
            ? "TordaVel Project"
            : publishingInformation.ProjectName;
        // Only the names of the single latest undo and redo commands go into the history snapshot.
        // Electrical settings keep defaults apart from layer visibility, and an absent active
        // level is saved as null.
        return new ProjectSaveRequest(
            currentProjectId,
            projectName,
            document,
            currentSettings,
            new ProjectCameraState(
                Canvas.Viewport.Center.X,
                Canvas.Viewport.Center.Y,
                Canvas.Viewport.Zoom,
                0d),
            new UndoHistorySnapshot(
                commandHistory.LastUndoCommand is { } undoCommand ? [undoCommand.Name] : [],
                commandHistory.LastRedoCommand is { } redoCommand ? [redoCommand.Name] : [],
                int.MaxValue),
            CurrentMaterialCatalog(document),
            currentProjectCreatedAt,
            publishingInformation,
            CaptureBlueprintPublishing(),
            PersistedElectricalSettings.Default with { IsLayerVisible = Canvas.ShowElectrical },
            new PersistedPlumbingSettings(true, Canvas.ShowPlumbingColdWater, Canvas.ShowPlumbingHotWater, Canvas.ShowPlumbingDrainWaste, Canvas.ShowPlumbingVent, Canvas.ShowPlumbingFixtures, Canvas.ShowPlumbingAnnotations),
	            ActiveLevelId: Canvas.ActiveLevel?.Id,
	            RoomLabels: Canvas.RoomLabels.Select(label => new PersistedRoomLabel(label.Id, label.RoomId, label.Anchor, label.Text)).ToArray(),
	            LayerVisibility: Canvas.CaptureLayerVisibility().Select(layer => new PersistedLayerVisibility(layer.Key, layer.Value)).ToArray());
    }
}
