/*
 * Holds one part of a partial main-window view model: the services, repositories, dialog helpers
 * and model objects its members work with, all kept in readonly fields that can be set only during
 * construction. Only the toolbox flag stays writable afterwards, and the autosave-interval event
 * passes a new TimeSpan to its subscribers.
 */
using System;
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Drawing;
using TordaVel.Estimating;
using TordaVel.Geometry;
using TordaVel.Licensing;
using TordaVel.Materials;
using TordaVel.Persistence.Projects;
using TordaVel.Reporting;
using TordaVel.Reporting.Blueprints;
using TordaVel.UI.Services;
using TordaVel.Validation;
using Microsoft.Extensions.Logging;
using ItemCollection = System.Windows.Controls.ItemCollection;

namespace TordaVel.UI.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Like every field down to the blueprint template repository, this reference is fixed once
    /// construction ends, so replacing a service means creating a new view model instance.
    /// </summary>
    private readonly ISettingsStore settingsStore;

    private readonly ICommandHistory commandHistory;

    /// <summary>
    /// The document and room model are held as concrete types rather than interfaces, so every
    /// member of this class works on the same instances for the life of the view model.
    /// </summary>
    private readonly BuildingModelDocument document;

    private readonly RoomModel roomModel;

    private readonly IQuantityTakeoffService quantityTakeoffService;

    private readonly IEstimateService estimateService;

    private readonly IBuildingValidationEngine validationEngine;

    private readonly IStructuralAnalysisService structuralAnalysisService;

    private readonly IHvacSystemReportGenerator hvacSystemReportGenerator;

    private readonly IHvacSystemAnalysisService hvacSystemAnalysisService;

    /// <summary>
    /// The profile and pricing scenario are also concrete objects, and their references are
    /// readonly, so any change to them must go through their own members rather than assigning a
    /// new object here.
    /// </summary>
    private readonly HvacValidationProfile hvacValidationProfile;

    private readonly PricingScenario pricingScenario;

    private readonly IProjectJsonPersistenceService projectPersistenceService;

    private readonly ProjectDocumentRestorer projectDocumentRestorer;

    private readonly INormalizedMaterialCatalogProjectionService materialProjectionService;

    private readonly IMasterMaterialRepository masterMaterialRepository;

    private readonly ISupplierRepository supplierRepository;

    private readonly ISupplierMaterialMappingRepository supplierMappingRepository;

    private readonly ISupplierMaterialImportService supplierImportService;

    private readonly ISupplierMaterialCsvSerializer supplierCsvSerializer;

    private readonly IFileDialogService fileDialogService;

    private readonly IAnalysisResultsService analysisResultsService;

    private readonly IProjectLoadingDialogService projectLoadingDialogService;

    private readonly ISupplierSelectionService supplierSelectionService;

    private readonly IEstimateRatesManagerWindowService estimateRatesManagerWindowService;

    private readonly IStructuralProfileManagerWindowService structuralProfileManagerWindowService;

    private readonly ILicenseService licenseService;

    private readonly ILicenseActivationClient licenseActivationClient;

    private readonly ILicenseClaimStore licenseClaimStore;

    private readonly ILicenseRefreshService licenseRefreshService;

    private readonly IDeviceFingerprintProvider deviceFingerprintProvider;

    private readonly ILicenseActivationDialogService licenseActivationDialogService;

    private readonly ILicenseGateService licenseGateService;

    private readonly IExternalLinkService externalLinkService;

    private readonly ApplicationPaths paths;

    private readonly BlueprintPublishingWorkspace blueprintPublishingWorkspace;

    private readonly IBlueprintTemplateRepository blueprintTemplateRepository;

    /// <summary>
    /// This is the only field that is not readonly, so it is the only state here that can change
    /// after construction; it starts as false, the default for bool.
    /// </summary>
    private bool isToolboxCollapsed;

    /// <summary>
    /// Raised when the current project's autosave interval should take effect right now
    /// without a restart.
    /// </summary>
    public event EventHandler<TimeSpan>? AutosaveIntervalChanged;
}
