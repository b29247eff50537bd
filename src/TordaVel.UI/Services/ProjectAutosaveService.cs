using Microsoft.Extensions.Logging;
using System.IO;
using System.Windows.Threading;
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Persistence.Projects;
using TordaVel.UI.ViewModels;

namespace TordaVel.UI.Services;

/// <summary>
/// Writes the current project to a recovery file at the chosen interval and reads it back after a
/// crash. The save request is built on the UI thread, where the view model lives; the file is
/// written by the persistence service.
/// </summary>
public sealed class ProjectAutosaveService
{
    private readonly MainWindowViewModel mainViewModel;
    private readonly ICommandHistory commandHistory;
    private readonly IProjectJsonPersistenceService persistenceService;
    private readonly ILogger<ProjectAutosaveService> logger;
    private readonly DispatcherTimer timer;
    private bool isSaving;

    public ProjectAutosaveService(
        MainWindowViewModel mainViewModel,
        ICommandHistory commandHistory,
        IProjectJsonPersistenceService persistenceService,
        ApplicationPaths paths,
        Dispatcher dispatcher,
        ILogger<ProjectAutosaveService> logger)
    {
        this.mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
        this.commandHistory = commandHistory ?? throw new ArgumentNullException(nameof(commandHistory));
        this.persistenceService = persistenceService ?? throw new ArgumentNullException(nameof(persistenceService));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        RecoveryFilePath = Path.Combine(paths.AutosaveDirectory, "recovery.ffjson");
        timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher);
        timer.Tick += async (_, _) => await SaveRecoveryAsync().ConfigureAwait(true);
    }

    public string RecoveryFilePath { get; }

    public bool HasRecoveryFile => File.Exists(RecoveryFilePath);

    public Task<ProjectPersistenceDocument> LoadRecoveryAsync(CancellationToken cancellationToken = default)
        => persistenceService.LoadAsync(RecoveryFilePath, cancellationToken);

    public void DeleteRecoveryFile()
    {
        if (File.Exists(RecoveryFilePath))
        {
            File.Delete(RecoveryFilePath);
        }
    }

    /// <summary>
    /// Restarts the timer, so a new interval takes effect at once.
    /// </summary>
    public void Start(TimeSpan interval)
    {
        timer.Stop();
        timer.Interval = MainWindowViewModel.NormalizeAutosaveInterval(interval);
        timer.Start();
    }

    /// <summary>
    /// A clean stop deletes the recovery file, which exists only for a session that did not end.
    /// </summary>
    public void Stop(bool deleteRecoveryFile)
    {
        timer.Stop();
        if (deleteRecoveryFile)
        {
            DeleteRecoveryFile();
        }
    }

    private async Task SaveRecoveryAsync()
    {
        // A tick that arrives while the previous save is still writing is skipped.
        if (isSaving)
        {
            return;
        }

        isSaving = true;
        try
        {
            var request = mainViewModel.CreateAutosaveRequest(commandHistory);
            Directory.CreateDirectory(Path.GetDirectoryName(RecoveryFilePath)!);
            await persistenceService.SaveAsync(request, RecoveryFilePath).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // A failed autosave must not interrupt editing; it is logged and tried again next tick.
            logger.LogWarning(exception, "Autosave to {Path} failed.", RecoveryFilePath);
        }
        finally
        {
            isSaving = false;
        }
    }
}
