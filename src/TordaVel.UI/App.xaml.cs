/*
 * Starts the WPF application. It shows a splash window, builds an in-memory configuration and a
 * dependency-injection container, then initializes the SQLite database and migrates the legacy
 * material catalog. It then loads settings into the main view model, refreshes the online license
 * status and offers autosave recovery before showing the main window. Exceptions during startup
 * are caught, reported and end the process with exit code -1. Once the container exists, handlers
 * route later dispatcher, task and AppDomain exceptions to the error report service. On exit,
 * autosave is stopped before the container is disposed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Drawing;
using TordaVel.Estimating;
using TordaVel.Licensing;
using TordaVel.Materials;
using TordaVel.Persistence;
using TordaVel.Persistence.Materials;
using TordaVel.Persistence.Projects;
using TordaVel.Persistence.Symbols;
using TordaVel.Reporting;
using TordaVel.Reporting.Blueprints;
using TordaVel.ThreeD;
using TordaVel.UI.Services;
using TordaVel.UI.Services.ThreeD;
using TordaVel.UI.ViewModels;
using TordaVel.Validation;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace TordaVel.UI;

public partial class App : Application
{
    /// <summary>
    /// Stays null until BuildServiceProvider succeeds, so the catch block and OnExit reach it only
    /// through null-conditional calls.
    /// </summary>
    private ServiceProvider? serviceProvider;
    /// <summary>
    /// Set on the first registration so that a repeat call cannot attach a second copy of each
    /// exception handler.
    /// </summary>
    private bool unhandledExceptionHandlersRegistered;

    /// <summary>
    /// WPF's OnStartup override cannot return a Task, so the method is async void. The try/catch
    /// wraps every step so that an awaited failure ends in an error report and an explicit
    /// Shutdown, rather than an app left running with no window.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        SplashWindow? splash = null;

        try
        {
            // Under the default OnLastWindowClose mode, the application would end when the splash
            // closes or if it were the only window. This keeps the process alive until the mode is
            // switched to OnMainWindowClose after the main window is shown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            splash = new SplashWindow();
            splash.Show();
            // The delay starts now and runs alongside initialization, and it is awaited only just
            // before the main window is shown. The splash therefore stays up at least three
            // seconds in total. If initialization takes 1 s, the splash waits 2 s more; if it
            // takes 5 s, there is no extra wait.
            var minimumSplashDuration = Task.Delay(TimeSpan.FromSeconds(3));

            var paths = new ApplicationPaths(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            // The root folder is created before the container is built and before the database and
            // the JSON stores are used.
            Directory.CreateDirectory(paths.RootDirectory);

            // The configuration is built only from these two in-memory keys and is registered as a
            // singleton in ConfigureServices.
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?>
                {
                    ["Application:Name"] = "TordaVel",
                    ["Application:DatabasePath"] = paths.DatabasePath
                })
                .Build();

            var services = new ServiceCollection();
            ConfigureServices(services, configuration, paths);

            // ValidateOnBuild checks constructor dependencies of the type-based registrations now,
            // so a missing registration throws here and lands in the catch block. Dependencies
            // inside factory lambdas are resolved only when first requested. ValidateScopes
            // rejects resolving scoped services from the root provider.
            serviceProvider = services.BuildServiceProvider(new ServiceProviderOptions
            {
                ValidateOnBuild = true,
                ValidateScopes = true
            });

            var errorReportService = serviceProvider.GetRequiredService<IErrorReportService>();
            // The handlers are registered right after the container is built and before any
            // further startup step runs.
            RegisterUnhandledExceptionHandlers(errorReportService);

            // Database initialization is awaited before the legacy material migration, and both
            // finish before settings, the view model or the main window are resolved.
            var initializer = serviceProvider.GetRequiredService<DatabaseInitializer>();
            await initializer.InitializeAsync();

            var legacyMaterialMigration = serviceProvider.GetRequiredService<LegacyMaterialCatalogMigrationService>();
            await legacyMaterialMigration.MigrateAsync();

            var settingsStore = serviceProvider.GetRequiredService<ISettingsStore>();
            var settings = await settingsStore.LoadAsync();
            var mainViewModel = serviceProvider.GetRequiredService<MainWindowViewModel>();
            mainViewModel.ApplySettings(settings);
            await mainViewModel.RefreshOnlineLicenseStatusAsync(false);
            var autosaveService = serviceProvider.GetRequiredService<ProjectAutosaveService>();
            // Every later interval change from the view model calls Start with the new interval.
            // The subscription exists before the recovery prompt and before the first Start call
            // below.
            mainViewModel.AutosaveIntervalChanged += (_, interval) => autosaveService.Start(interval);
            await PromptForAutosaveRecoveryAsync(mainViewModel, autosaveService);

            // MainWindow is a singleton, so this is the same instance the container hands to
            // anything else that depends on it.
            var window = serviceProvider.GetRequiredService<MainWindow>();
            await minimumSplashDuration;
            // Assigning MainWindow before switching to OnMainWindowClose ties application shutdown
            // to this window.
            MainWindow = window;
            window.Show();
            splash.Close();
            // Cleared so that if a later step throws, the catch block does not try to close the
            // splash a second time.
            splash = null;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Autosave starts only after the window is shown, so it never runs during the recovery
            // prompt. The interval comes from the applied settings; for example, a value of 5
            // becomes a five-minute TimeSpan.
            autosaveService.Start(TimeSpan.FromMinutes(mainViewModel.SelectedAutosaveIntervalMinutes));
        }
        catch (Exception exception)
        {
            // The splash is closed first so the error dialog is not left behind it. If the
            // container was never built, there is no logger and no error report service, and the
            // plain message box is used instead.
            splash?.Close();
            serviceProvider?.GetService<ILogger<App>>()?.LogCritical(exception, "TordaVel failed to start.");
            var errorReportService = serviceProvider?.GetService<IErrorReportService>();
            if (errorReportService is not null)
            {
                errorReportService.ShowErrorReport("Startup", exception, false);
            }
            else
            {
                MessageBox.Show(
                    "TordaVel could not start." + Environment.NewLine + exception.Message,
                    "TordaVel",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            // Shutdown must be called explicitly because OnExplicitShutdown is still in effect.
            // The exit code -1 marks a failed start.
            Shutdown(-1);
        }
    }

    /// <summary>
    /// Each handler captures the error report service resolved during startup and uses it for every
    /// later exception.
    /// </summary>
    private void RegisterUnhandledExceptionHandlers(IErrorReportService errorReportService)
    {
        if (unhandledExceptionHandlersRegistered)
        {
            return;
        }

        unhandledExceptionHandlersRegistered = true;
        DispatcherUnhandledException += (_, args) =>
        {
            errorReportService.ShowErrorReport("UI Dispatcher", args.Exception, true);
            // Marking the exception handled after the report keeps the application running instead
            // of terminating.
            args.Handled = true;
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            errorReportService.ShowErrorReport("Unobserved Task", args.Exception, true);
            // SetObserved marks the task exception as observed once it has been reported.
            args.SetObserved();
        };
        // An AppDomain unhandled exception cannot be cancelled. The handler writes a report and
        // tries to show its path. Exception objects that are not Exception instances are ignored.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is not Exception exception)
            {
                return;
            }

            var reportPath = errorReportService.WriteReport("AppDomain", exception);
            try
            {
                // Dispatcher.Invoke runs the message box on the UI thread, because this event can
                // be raised on any thread.
                Dispatcher.Invoke(() => MessageBox.Show(
                    "TordaVel encountered a fatal error and created a report." + Environment.NewLine +
                    Environment.NewLine + reportPath,
                    "TordaVel Error Report",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error));
            }
            catch
            {
            }
        };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Autosave is stopped before the container is disposed, while its dependencies are still
        // alive. If startup failed before the provider was built, both calls are skipped.
        serviceProvider?.GetService<ProjectAutosaveService>()?.Stop(true);
        serviceProvider?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// There are three outcomes. With no recovery file, nothing happens. If the user declines, the
    /// file is deleted. If the user accepts, the saved document is loaded and restored into the
    /// main view model.
    /// </summary>
    private static async Task PromptForAutosaveRecoveryAsync(
        MainWindowViewModel mainViewModel,
        ProjectAutosaveService autosaveService)
    {
        if (!autosaveService.HasRecoveryFile)
        {
            return;
        }

        var restore = MessageBox.Show(
            "A TordaVel autosave recovery file was found. Restore it now?",
            "TordaVel Recovery",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (restore != MessageBoxResult.Yes)
        {
            autosaveService.DeleteRecoveryFile();
            return;
        }

        var document = await autosaveService.LoadRecoveryAsync();
        mainViewModel.RestoreProjectDocument(document);
    }

    /// <summary>
    /// Almost every service is a singleton and lives for the whole session. The secondary windows
    /// and their view models are transient, so each resolution creates a fresh instance.
    /// MainWindowViewModel and MainWindow are singletons.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services, IConfiguration configuration, ApplicationPaths paths)
    {
        services.AddSingleton(configuration);
        services.AddSingleton(paths);
        services.AddSingleton<ISettingsStore, JsonSettingsStore>();
        services.AddSingleton<IDeviceFingerprintProvider, DefaultDeviceFingerprintProvider>();
        // A factory is needed here because the claim file path comes from the registered
        // ApplicationPaths.
        services.AddSingleton<ILicenseClaimStore>(provider =>
            new JsonLicenseClaimStore(provider.GetRequiredService<ApplicationPaths>().LicenseClaimPath));
        // The stored claim is checked against the claim secrets the activation client accepts.
        services.AddSingleton<ILicenseService>(provider => new LocalLicenseService(
            provider.GetRequiredService<ILicenseClaimStore>(),
            provider.GetRequiredService<IDeviceFingerprintProvider>(),
            provider.GetRequiredService<ConfiguredLicenseActivationClient>().LoadAcceptedClaimSecretsAsync));
        services.AddSingleton<ILicenseFeatureAuthorizer, LocalLicenseFeatureAuthorizer>();
        services.AddSingleton<HttpClient>();
        // A single ConfiguredLicenseActivationClient instance is shared by this concrete
        // registration, the ILicenseActivationClient forwarding below and the LocalLicenseService
        // factory above.
        services.AddSingleton<ConfiguredLicenseActivationClient>();
        // The interface is resolved through the concrete singleton, so both service types return
        // the same object.
        services.AddSingleton<ILicenseActivationClient>(provider => provider.GetRequiredService<ConfiguredLicenseActivationClient>());
        services.AddSingleton<ILicenseRefreshService, LicenseRefreshService>();
        services.AddSingleton<ILicenseGateService, LicenseGateService>();
        services.AddLogging(builder =>
        {
            builder.SetMinimumLevel(LogLevel.Information);
            builder.AddDebug();
        });
        // The factory is a singleton, and each consumer creates its own short-lived DbContext from
        // it. The SQLite connection string points at the database path from ApplicationPaths.
        services.AddDbContextFactory<TordaVelDbContext>(
            options => options.UseSqlite($"Data Source={paths.DatabasePath}"),
            ServiceLifetime.Singleton);
        services.AddSingleton<DatabaseInitializer>();
        services.AddSingleton<IProjectJsonPersistenceService, ProjectJsonPersistenceService>();
        services.AddSingleton<ISymbolLibraryRepository, JsonSymbolLibraryRepository>();
        services.AddSingleton<ISvgSymbolImportService, SvgSymbolImportService>();
        services.AddSingleton<IDxfSymbolImportService, DxfSymbolImportService>();
        services.AddSingleton<ISymbolPackageService, JsonSymbolPackageService>();
        services.AddSingleton<ISupplierMaterialCsvSerializer, CsvSupplierMaterialSerializer>();
        services.AddSingleton<LegacyMaterialCatalogMigrationService>();
        services.AddSingleton<IMasterMaterialRepository, SqliteMasterMaterialRepository>();
        services.AddSingleton<ISupplierRepository, SqliteSupplierRepository>();
        services.AddSingleton<ISupplierMaterialMappingRepository, SqliteSupplierMaterialMappingRepository>();
        services.AddSingleton<IMaterialAssemblyRepository, SqliteMaterialAssemblyRepository>();
        services.AddSingleton<ILegacyMaterialMasterAdapter, LegacyMaterialMasterAdapter>();
        services.AddSingleton<IConstructionAssemblyMasterMaterialAdapter, ConstructionAssemblyMasterMaterialAdapter>();
        services.AddSingleton<INormalizedMaterialCatalogProjectionService, NormalizedMaterialCatalogProjectionService>();
        services.AddSingleton<IMasterMaterialMatcher, MasterMaterialMatcher>();
        services.AddSingleton<ISupplierMaterialImportService, SupplierMaterialImportService>();
        services.AddSingleton<DrawingSnapService>();
        services.AddSingleton<DrawingSelectionService>();
        services.AddSingleton<DimensionGenerator>();
        services.AddSingleton<DimensionDrawingProvider>();
        // Default profiles and scenarios are registered as ready-made instances, so their own type
        // is the service type.
        services.AddSingleton(QuantityTakeoffProfile.ResidentialDefault);
        services.AddSingleton<IQuantityTakeoffService, QuantityTakeoffService>();
        services.AddSingleton<IBuildingGeometryMeasurementService, BuildingGeometryMeasurementService>();
        services.AddSingleton<IQuantityTakeoffEngine, QuantityTakeoffEngine>();
        services.AddSingleton<IAssemblyResolver, EmbeddedAssemblyResolver>();
        services.AddSingleton<IMaterialResolver, ExistingCatalogMaterialResolver>();
        services.AddSingleton<IPricingEngine, NormalizedSupplierPricingEngine>();
        services.AddSingleton<IEstimateReportEngine, EstimateReportEngine>();
        services.AddSingleton<IBimEstimatePipeline, BimEstimatePipeline>();
        services.AddSingleton<ICostEstimator, BuildingElementCostEstimator>();
        services.AddSingleton(PricingScenario.ResidentialDefault);
        services.AddSingleton<IEstimateService, EstimateService>();
        services.AddSingleton(CutOptimizationProfile.ResidentialDefault);
        services.AddSingleton<ICutListOptimizationEngine, CutListOptimizationEngine>();
        services.AddSingleton<IConstructionReportGenerator, ConstructionReportGenerator>();
        services.AddSingleton<IStructuralAnalysisReportGenerator, StructuralAnalysisReportGenerator>();
        services.AddSingleton<IHvacSystemReportGenerator, HvacSystemReportGenerator>();
        services.AddSingleton<ICutListReportGenerator, CutListReportGenerator>();
        services.AddSingleton<IRoomScheduleGenerator, RoomScheduleGenerator>();
        // Three exporters share one service type. Resolving IEnumerable<IReportWorkbookExporter>
        // yields all three in this order (PDF, Excel, CSV), while resolving a single
        // IReportWorkbookExporter yields the last one registered, the CSV exporter.
        services.AddSingleton<IReportWorkbookExporter, PdfReportExporter>();
        services.AddSingleton<IReportWorkbookExporter, ExcelReportExporter>();
        services.AddSingleton<IReportWorkbookExporter, CsvReportExporter>();
        services.AddSingleton<IReportExportService, ReportExportService>();
        services.AddSingleton(BuildingCodeProfile.GenericResidential);
        // Each default rule is registered as its own instance under the element type of
        // DefaultRules. An IEnumerable of that type then resolves to all of the rules in this
        // order.
        foreach (var rule in BuildingValidationEngine.DefaultRules())
        {
            services.AddSingleton(rule);
        }

        services.AddSingleton<IBuildingValidationEngine, BuildingValidationEngine>();
        services.AddSingleton<IBuildingElementValidator, BuildingElementValidator>();
        services.AddSingleton(PlumbingValidationProfile.ResidentialDefault);
        services.AddSingleton<IPlumbingNetworkAnalysisService, PlumbingNetworkAnalysisService>();
        services.AddSingleton(HvacValidationProfile.ResidentialDefault);
        services.AddSingleton<IHvacSystemAnalysisService, HvacSystemAnalysisService>();
        services.AddSingleton<StructuralClassificationService>();
        services.AddSingleton<IStructuralAnalysisService, StructuralAnalysisService>();
        services.AddSingleton<BuildingModelDocument>();
        services.AddSingleton<IThreeDSceneBuilder, DefaultThreeDSceneBuilder>();
        services.AddSingleton<IWpfThreeDSceneAdapter, WpfThreeDSceneAdapter>();
        services.AddSingleton<WallEditingService>();
        services.AddSingleton<PolygonEditingService>();
        services.AddSingleton<WallDerivedFootprintService>();
        services.AddSingleton<PlanarHostRelationshipService>();
        services.AddSingleton<WallOpeningPlacementService>();
        services.AddSingleton<ElectricalPlacementService>();
        services.AddSingleton<PlumbingPlacementService>();
        services.AddSingleton<PlumbingNetworkEditingService>();
        services.AddSingleton<HvacPlacementService>();
        services.AddSingleton<StructuralSupportRelationshipService>();
        services.AddSingleton<RoomDetectionService>();
        // These editing, detection, tracking and indexing services are singletons, so every
        // consumer shares the same state for the whole session.
        services.AddSingleton<RoomModel>();
        services.AddSingleton<DirtyObjectTracker>();
        services.AddSingleton<BuildingElementSpatialIndex>();
        services.AddSingleton<IncrementalRecalculationService>();
        services.AddSingleton<IPerformanceProfiler, PerformanceProfiler>();
        services.AddSingleton<ICommandHistory, CommandHistory>();
        services.AddSingleton<IncrementalDrawingSceneCache>();
        services.AddSingleton<CadCanvasViewModel>();
        services.AddSingleton<IApplicationLifetime, WpfApplicationLifetime>();

        services.AddSingleton<IProfessionalMaterialsWindowService, ProfessionalMaterialsWindowService>();
        services.AddSingleton<ISymbolManagerWindowService, SymbolManagerWindowService>();
        services.AddSingleton<IProjectLoadingDialogService, ProjectLoadingDialogService>();
        services.AddSingleton<ISupplierSelectionService, SupplierSelectionService>();
        services.AddSingleton<IEstimateRatesManagerWindowService, EstimateRatesManagerWindowService>();
        services.AddSingleton<IStructuralProfileManagerWindowService, StructuralProfileManagerWindowService>();
        services.AddSingleton<IProjectInformationWindowService, ProjectInformationWindowService>();
        services.AddSingleton<ILevelManagerWindowService, LevelManagerWindowService>();
        services.AddSingleton<IBlueprintTemplateRepository, InMemoryBlueprintTemplateRepository>();
        services.AddSingleton<IBlueprintSheetFactory, BlueprintSheetFactory>();
        services.AddSingleton<ITitleBlockBindingResolver, TitleBlockBindingResolver>();
        services.AddSingleton<IFloorPlanProjectionService, FloorPlanProjectionService>();
        services.AddSingleton<IBlueprintRenderService, BlueprintRenderService>();
        services.AddSingleton<IStructuralGridService, StructuralGridService>();
        services.AddSingleton<IOrthographicProjectionService, OrthographicProjectionService>();
        services.AddSingleton<IBlueprintScheduleService, BlueprintScheduleService>();
        services.AddSingleton<IBlueprintIssueControlService, BlueprintIssueControlService>();
        services.AddSingleton<IBlueprintPreflightService, BlueprintPreflightService>();
        services.AddSingleton<IBlueprintImageProvider, WpfBlueprintImageProvider>();
        services.AddSingleton<IBlueprintPdfFontProvider, WindowsBlueprintPdfFontProvider>();
        services.AddSingleton<IBlueprintPdfWriter, BlueprintPdfWriter>();
        services.AddSingleton<IBlueprintExportService, BlueprintPdfExportService>();
        services.AddSingleton<IBlueprintExportNotificationService, BlueprintExportNotificationService>();
        services.AddSingleton<IBlueprintPrintService, BlueprintWindowsPrintService>();
        services.AddSingleton<BlueprintPublishingWorkspace>();
        services.AddSingleton<ITitleBlockManagerWindowService, TitleBlockManagerWindowService>();
        services.AddSingleton<IPrintStyleManagerWindowService, PrintStyleManagerWindowService>();
        services.AddSingleton<IBlueprintSheetEditorWindowService, BlueprintSheetEditorWindowService>();
        services.AddSingleton<IReportExportNotificationService, ReportExportNotificationService>();
        services.AddSingleton<IToolNotificationService, ToolNotificationService>();
        services.AddSingleton<IErrorReportService, ErrorReportService>();
        services.AddSingleton<IRoomLabelDialogService, RoomLabelDialogService>();
        services.AddSingleton<IUserGuideWindowService, UserGuideWindowService>();
        services.AddSingleton<IExternalLinkService, ExternalLinkService>();
        services.AddSingleton<IFileDialogService, WpfFileDialogService>();
        services.AddSingleton<IAnalysisResultsService, AnalysisResultsService>();
        services.AddSingleton<IThreeDViewerWindowService, ThreeDViewerWindowService>();
        services.AddSingleton<ILicenseActivationDialogService, LicenseActivationDialogService>();
        services.AddSingleton<ILicenseSettingsWindowService, LicenseSettingsWindowService>();
        services.AddSingleton<ProjectDocumentRestorer>();

        // Each request for these windows or view models gets a new instance, so reopening a window
        // does not reuse a closed one.
        services.AddTransient<ProfessionalMaterialsViewModel>();
        services.AddTransient<ProfessionalMaterialsWindow>();
        services.AddTransient<SymbolManagerViewModel>();
        services.AddTransient<SymbolManagerWindow>();
        services.AddTransient<LevelManagerViewModel>();
        services.AddTransient<LevelManagerWindow>();
        services.AddTransient<UserGuideWindow>();
        services.AddTransient<TitleBlockManagerViewModel>();
        services.AddTransient<TitleBlockManagerWindow>();
        services.AddTransient<PrintStyleManagerViewModel>();
        services.AddTransient<PrintStyleManagerWindow>();
        services.AddTransient<BlueprintSheetEditorViewModel>();
        services.AddTransient<BlueprintSheetEditorWindow>();
        services.AddTransient<ThreeDViewerViewModel>();
        services.AddTransient<ThreeDViewerWindow>();
        services.AddTransient<LicenseActivationViewModel>();
        services.AddTransient<LicenseActivationWindow>();
        services.AddSingleton<MainWindowViewModel>();
        // A factory is used because the dispatcher is not a container service. Current.Dispatcher
        // is read when the service is first resolved, which happens during startup on the UI
        // thread.
        services.AddSingleton(provider => new ProjectAutosaveService(
            provider.GetRequiredService<MainWindowViewModel>(),
            provider.GetRequiredService<ICommandHistory>(),
            provider.GetRequiredService<IProjectJsonPersistenceService>(),
            provider.GetRequiredService<ApplicationPaths>(),
            Current.Dispatcher,
            provider.GetRequiredService<ILogger<ProjectAutosaveService>>()));
        // MainWindow is resolved once in OnStartup and is then kept for the application's
        // lifetime.
        services.AddSingleton<MainWindow>();
    }
}
