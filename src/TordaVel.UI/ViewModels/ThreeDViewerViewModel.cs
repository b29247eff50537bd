/*
 * Turns the building document into a WPF 3D scene and drives its camera. Any change to a layer
 * toggle or to the level selection runs a full rebuild: the scene builder produces a description,
 * the adapter converts it, and the result replaces the scene model, counts and bounds. Camera
 * commands and pointer gestures only replace the camera state and the PerspectiveCamera derived
 * from it. Document edits restart a 180 ms background timer, so a burst of edits becomes one
 * rebuild that reloads the level filters and keeps the camera. After Dispose unhooks the timer and
 * the document event, pending ticks and changes do nothing.
 */
using TordaVel.BuildingModel;
using TordaVel.ThreeD;
using TordaVel.UI.Services.ThreeD;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace TordaVel.UI.ViewModels;

/// <summary>
/// Coordinates the native 3D presentation and its command surface.
/// </summary>
public sealed class ThreeDViewerViewModel : ObservableObject, IDisposable
{
    private readonly BuildingModelDocument document;
    private readonly IThreeDSceneBuilder sceneBuilder;
    private readonly IWpfThreeDSceneAdapter sceneAdapter;
    /// <summary>
    /// Debounce timer for live refresh. It is restarted on every document change and stops itself
    /// on its first tick.
    /// </summary>
    private readonly DispatcherTimer liveRefreshTimer;

    public ThreeDViewerViewModel(
        BuildingModelDocument document,
        IThreeDSceneBuilder sceneBuilder,
        IWpfThreeDSceneAdapter sceneAdapter)
    {
        this.document = document ?? throw new ArgumentNullException(nameof(document));
        this.sceneBuilder = sceneBuilder ?? throw new ArgumentNullException(nameof(sceneBuilder));
        this.sceneAdapter = sceneAdapter ?? throw new ArgumentNullException(nameof(sceneAdapter));

        // The list always starts with AllLevels, so index 0 exists even when the document has no
        // levels. The field is assigned directly because the setter would raise a change
        // notification.
        levelFilters = CreateLevelFilters(this.document);
        // This writes the property's backing field rather than the setter, so no Refresh runs
        // before the commands and timer exist. The single initial build happens at the end of the
        // constructor.
        selectedLevelFilter = LevelFilters[0];
        RefreshCommand = new RelayCommand(() => Refresh(resetCamera: true));
        ResetCameraCommand = new RelayCommand(ResetCamera);
        ExteriorViewCommand = new RelayCommand(() => SetViewMode(ThreeDViewMode.Exterior));
        InteriorViewCommand = new RelayCommand(() => SetViewMode(ThreeDViewMode.Interior));
        IsometricViewCommand = new RelayCommand(() => ApplyPreset(ThreeDCameraPreset.Isometric));
        FrontViewCommand = new RelayCommand(() => ApplyPreset(ThreeDCameraPreset.Front));
        RightViewCommand = new RelayCommand(() => ApplyPreset(ThreeDCameraPreset.Right));
        TopViewCommand = new RelayCommand(() => ApplyPreset(ThreeDCameraPreset.Top));
        // Background priority lets pending input and rendering run before the rebuild.
        liveRefreshTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(180),
        };
        liveRefreshTimer.Tick += OnLiveRefreshTimerTick;
        // This subscription keeps the view model reachable from the document until Dispose removes
        // it.
        this.document.Changed += OnDocumentChanged;
        // The first build always frames the camera on the resulting bounds.
        Refresh(resetCamera: true);
    }

    /// <summary>
    /// Gets the WPF scene model.
    /// </summary>
    public Model3DGroup? SceneModel
    {
        get => sceneModel;
        private set => SetProperty(ref sceneModel, value);
    }

    /// <summary>
    /// Gets the current WPF camera.
    /// </summary>
    public PerspectiveCamera Camera
    {
        get => camera;
        private set => SetProperty(ref camera, value);
    }

    /// <summary>
    /// Gets a compact status message.
    /// </summary>
    public string Status
    {
        get => status;
        private set => SetProperty(ref status, value);
    }

    /// <summary>
    /// Gets lightweight build timing/diagnostic text for performance triage.
    /// </summary>
    public string RefreshDiagnostics
    {
        get => refreshDiagnostics;
        private set => SetProperty(ref refreshDiagnostics, value);
    }

    /// <summary>
    /// Gets the number of 3D meshes in the current scene.
    /// </summary>
    public int MeshCount
    {
        get => meshCount;
        private set => SetProperty(ref meshCount, value);
    }

    /// <summary>
    /// Gets the current number of triangles.
    /// </summary>
    public int TriangleCount
    {
        get => triangleCount;
        private set => SetProperty(ref triangleCount, value);
    }

    /// <summary>
    /// Gets the active 3D view mode.
    /// </summary>
    public ThreeDViewMode ViewMode
    {
        get => viewMode;
        private set
        {
            // The two boolean views are derived from ViewMode, so they are announced only when the
            // mode actually changes.
            if (SetProperty(ref viewMode, value))
            {
                OnPropertyChanged(nameof(IsExteriorView));
                OnPropertyChanged(nameof(IsInteriorView));
            }
        }
    }

    public bool IsExteriorView => ViewMode == ThreeDViewMode.Exterior;

    public bool IsInteriorView => ViewMode == ThreeDViewMode.Interior;

    /// <summary>
    /// Gets or sets whether walls are included in the 3D scene.
    /// </summary>
    public bool ShowWalls
    {
        get => showWalls;
        set
        {
            // Every layer toggle follows this pattern: a real change rebuilds the whole scene and
            // reframes the camera, which discards any orbit, pan or zoom. Setting the same value
            // does nothing.
            if (SetProperty(ref showWalls, value))
            {
                Refresh(resetCamera: true);
            }
        }
    }

    /// <summary>
    /// Gets or sets whether floors are included in the 3D scene.
    /// </summary>
    public bool ShowFloors
    {
        get => showFloors;
        set
        {
            if (SetProperty(ref showFloors, value))
            {
                Refresh(resetCamera: true);
            }
        }
    }

    /// <summary>
    /// Gets or sets whether roofs are included in the 3D scene.
    /// </summary>
    public bool ShowRoofs
    {
        get => showRoofs;
        set
        {
            if (SetProperty(ref showRoofs, value))
            {
                Refresh(resetCamera: true);
            }
        }
    }

    /// <summary>
    /// Gets or sets whether foundations are included in the 3D scene.
    /// </summary>
    public bool ShowFoundations
    {
        get => showFoundations;
        set
        {
            if (SetProperty(ref showFoundations, value))
            {
                Refresh(resetCamera: true);
            }
        }
    }

    /// <summary>
    /// Gets or sets whether openings are represented in the 3D scene.
    /// </summary>
    public bool ShowOpenings
    {
        get => showOpenings;
        set
        {
            if (SetProperty(ref showOpenings, value))
            {
                Refresh(resetCamera: true);
            }
        }
    }

    /// <summary>
    /// Gets or sets whether 3D-capable electrical fixtures/devices are included.
    /// </summary>
    public bool ShowElectrical
    {
        get => showElectrical;
        set
        {
            if (SetProperty(ref showElectrical, value))
            {
                Refresh(resetCamera: true);
            }
        }
    }

    /// <summary>
    /// Gets or sets whether 3D-capable plumbing fixtures/devices are included.
    /// </summary>
    public bool ShowPlumbing
    {
        get => showPlumbing;
        set
        {
            if (SetProperty(ref showPlumbing, value))
            {
                Refresh(resetCamera: true);
            }
        }
    }

    /// <summary>
    /// Gets or sets whether 3D-capable cabinetry/casework elements are included.
    /// </summary>
    public bool ShowCabinets
    {
        get => showCabinets;
        set
        {
            if (SetProperty(ref showCabinets, value))
            {
                Refresh(resetCamera: true);
            }
        }
    }

    /// <summary>
    /// Gets or sets whether the viewer rebuilds when authored model data changes.
    /// </summary>
    public bool IsLiveRefreshEnabled
    {
        get => isLiveRefreshEnabled;
        // This only gates future rebuilds. Turning it off while a tick is pending makes that tick
        // return without rebuilding, because the tick handler checks the flag again.
        set => SetProperty(ref isLiveRefreshEnabled, value);
    }

    public IReadOnlyList<ThreeDLevelFilterItem> LevelFilters
    {
        get => levelFilters;
        private set => SetProperty(ref levelFilters, value);
    }

    public ThreeDLevelFilterItem SelectedLevelFilter
    {
        get => selectedLevelFilter;
        set
        {
            // Null is rejected because Refresh reads SelectedLevelFilter.LevelId.
            ArgumentNullException.ThrowIfNull(value);
            if (SetProperty(ref selectedLevelFilter, value))
            {
                Refresh(resetCamera: true);
            }
        }
    }

    public RelayCommand RefreshCommand { get; }

    public RelayCommand ResetCameraCommand { get; }

    public RelayCommand ExteriorViewCommand { get; }

    public RelayCommand InteriorViewCommand { get; }

    public RelayCommand IsometricViewCommand { get; }

    public RelayCommand FrontViewCommand { get; }

    public RelayCommand RightViewCommand { get; }

    public RelayCommand TopViewCommand { get; }

    /// <summary>
    /// Orbits the current 3D camera by pointer deltas.
    /// </summary>
    public void Orbit(double deltaPixelsX, double deltaPixelsY)
    {
        // cameraState is the source of truth, and Camera is regenerated from it after each
        // gesture. Pan and Zoom work the same way.
        cameraState = ThreeDCameraController.Orbit(cameraState, deltaPixelsX, deltaPixelsY);
        Camera = ThreeDCameraController.ToCamera(cameraState);
        Status = "3D view rotated.";
    }

    /// <summary>
    /// Pans the current 3D camera by pointer deltas.
    /// </summary>
    public void Pan(double deltaPixelsX, double deltaPixelsY)
    {
        cameraState = ThreeDCameraController.Pan(cameraState, deltaPixelsX, deltaPixelsY);
        Camera = ThreeDCameraController.ToCamera(cameraState);
        Status = "3D view panned.";
    }

    /// <summary>
    /// Zooms the current 3D camera.
    /// </summary>
    public void Zoom(int wheelDelta)
    {
        cameraState = ThreeDCameraController.Zoom(cameraState, wheelDelta);
        Camera = ThreeDCameraController.ToCamera(cameraState);
        Status = "3D view zoomed.";
    }

    /// <summary>
    /// Builds with the current toggles and level, converts the result to WPF, and publishes the
    /// model, counts and bounds, timing the whole pass. Pass completedStatus to replace the
    /// generated status text.
    /// </summary>
    private void Refresh(bool resetCamera, string? completedStatus = null)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var sceneDescription = sceneBuilder.Build(document, new ThreeDSceneBuildOptions
        {
            IncludeWalls = ShowWalls,
            IncludeFloors = ShowFloors,
            IncludeRoofs = ShowRoofs,
            IncludeFoundations = ShowFoundations,
            IncludeOpenings = ShowOpenings,
            IncludeElectrical = ShowElectrical,
            IncludePlumbing = ShowPlumbing,
            IncludeCabinets = ShowCabinets,
            LevelId = SelectedLevelFilter.LevelId,
        });
        // This is evaluated before the bounds are overwritten. If the previous scene was empty,
        // even a live refresh with resetCamera false frames the camera, for example when the first
        // wall is added to an empty model.
        var createInitialCamera = SceneModel is null || sceneBounds.IsEmpty;
        var scene = sceneAdapter.Convert(sceneDescription);
        SceneModel = scene.Model;
        MeshCount = scene.MeshCount;
        TriangleCount = scene.TriangleCount;
        sceneBounds = scene.Bounds;
        if (resetCamera || createInitialCamera)
        {
            SetCameraFromBounds(sceneBounds);
        }

        stopwatch.Stop();
        RefreshDiagnostics = $"Last rebuild: {stopwatch.Elapsed.TotalMilliseconds:0.#} ms";
        // An empty description reports the filter message. Otherwise, 12 meshes and 3400 triangles
        // give "3D scene generated: 12 mesh(es), 3400 triangle(s).".
        Status = completedStatus ?? (sceneDescription.IsEmpty
            ? "No visible 3D-capable building elements match the active 3D layer filters."
            : $"3D scene generated: {MeshCount} mesh(es), {TriangleCount} triangle(s).");
    }

    private void ResetCamera()
    {
        SetCameraFromBounds(sceneBounds);
        Status = "3D camera reset.";
    }

    private void SetCameraFromBounds(Rect3D bounds)
    {
        // Framing depends on ViewMode, so exterior and interior views of the same bounds yield
        // different cameras. The field initializers show that Frame accepts Rect3D.Empty.
        cameraState = ThreeDCameraController.Frame(bounds, ViewMode);
        Camera = ThreeDCameraController.ToCamera(cameraState);
    }

    private void SetViewMode(ThreeDViewMode mode)
    {
        // Changing mode reframes from the stored bounds without rebuilding geometry, and it
        // discards manual camera moves.
        ViewMode = mode;
        SetCameraFromBounds(sceneBounds);
        Status = mode == ThreeDViewMode.Interior ? "3D interior view active." : "3D exterior view active.";
    }

    private void ApplyPreset(ThreeDCameraPreset preset)
    {
        // A preset is applied to the current state, not to a freshly framed one.
        cameraState = ThreeDCameraController.ApplyPreset(cameraState, preset);
        Camera = ThreeDCameraController.ToCamera(cameraState);
        Status = $"3D {preset} camera preset applied.";
    }

    private void OnDocumentChanged(object? sender, BuildingModelChangedEventArgs e)
    {
        if (isDisposed || !IsLiveRefreshEnabled)
        {
            return;
        }

        // Stop followed by Start restarts the 180 ms interval. Edits at 0, 100 and 250 ms produce
        // a single tick at about 430 ms.
        liveRefreshTimer.Stop();
        liveRefreshTimer.Start();
    }

    private void OnLiveRefreshTimerTick(object? sender, EventArgs e)
    {
        // Stopping first guarantees one rebuild per burst, even when the handler returns early.
        liveRefreshTimer.Stop();
        if (isDisposed || !IsLiveRefreshEnabled)
        {
            return;
        }

        // Levels may have been added, renamed or removed, so the filters are rebuilt before the
        // scene.
        RefreshLevelFilters();
        Refresh(resetCamera: false, completedStatus: "3D scene auto-refreshed from model changes.");
    }

    private void RefreshLevelFilters()
    {
        var selectedId = SelectedLevelFilter.LevelId;
        LevelFilters = CreateLevelFilters(document);
        // The selection is kept by LevelId. If that level was deleted, it falls back to AllLevels
        // at index 0. The field is written directly to avoid a second Refresh from the setter, so
        // the notification is raised manually.
        selectedLevelFilter = LevelFilters.FirstOrDefault(item => item.LevelId == selectedId) ?? LevelFilters[0];
        OnPropertyChanged(nameof(SelectedLevelFilter));
    }

    /// <summary>
    /// Releases 3D presentation resources.
    /// </summary>
    public void Dispose()
    {
        // Repeated calls are no-ops.
        if (isDisposed)
        {
            return;
        }

        liveRefreshTimer.Stop();
        liveRefreshTimer.Tick -= OnLiveRefreshTimerTick;
        document.Changed -= OnDocumentChanged;

        isDisposed = true;
    }

    private static IReadOnlyList<ThreeDLevelFilterItem> CreateLevelFilters(BuildingModelDocument document)
    {
        // Entries follow the order of document.Levels. A level with DisplayOrder 2, Name "Main"
        // and elevation 3.05 is labelled "2: Main (3.05 m)".
        var levels = document.Levels
            .Select(level => new ThreeDLevelFilterItem(
                level.Id,
                $"{level.DisplayOrder}: {level.Name} ({level.ElevationMeters:0.###} m)"))
            .ToArray();
        return [ThreeDLevelFilterItem.AllLevels, .. levels];
    }

    private Model3DGroup? sceneModel;
    private PerspectiveCamera camera = ThreeDCameraController.ToCamera(ThreeDCameraController.Frame(Rect3D.Empty));
    /// <summary>
    /// Starts as the framing of empty bounds, so gestures before the first build still have a valid
    /// state.
    /// </summary>
    private ThreeDCameraState cameraState = ThreeDCameraController.Frame(Rect3D.Empty);
    private Rect3D sceneBounds = Rect3D.Empty;
    private string status = "Ready";
    private string refreshDiagnostics = "Not rebuilt";
    private ThreeDViewMode viewMode;
    private int meshCount;
    private int triangleCount;
    private bool showWalls = true;
    private bool showFloors = true;
    private bool showRoofs = true;
    private bool showFoundations = true;
    private bool showOpenings = true;
    private bool showElectrical = true;
    private bool showPlumbing = true;
    private bool showCabinets = true;
    private bool isLiveRefreshEnabled = true;
    private bool isDisposed;
    private IReadOnlyList<ThreeDLevelFilterItem> levelFilters = [ThreeDLevelFilterItem.AllLevels];
    /// <summary>
    /// This is set in the constructor before any read, and afterwards only non-null values are
    /// stored.
    /// </summary>
    private ThreeDLevelFilterItem selectedLevelFilter = null!;
}

/// <summary>
/// Represents one active 3D level filter option.
/// </summary>
public sealed record ThreeDLevelFilterItem(Guid? LevelId, string DisplayName)
{
    /// <summary>
    /// A null LevelId is passed to the builder as the level filter when this entry is selected.
    /// </summary>
    public static ThreeDLevelFilterItem AllLevels { get; } = new((Guid?)null, "All Levels");
}
