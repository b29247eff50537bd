/*
 * Keeps a current list of generated dimensions in step with a building model document and a room
 * model. The constructor subscribes to both change events and generates once. Every later change
 * reruns the generator over all walls and rooms, swaps in the new list and raises
 * DimensionsChanged. Dispose detaches both handlers.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Drawing;

/// <summary>Maintains a dimension collection regenerated whenever the building model or its rooms change.</summary>
public sealed class DimensionAnnotationModel : IDisposable
{
    private readonly BuildingModelDocument document;
    private readonly RoomModel roomModel;
    private readonly DimensionGenerator generator;
    private readonly DimensionGenerationOptions options;
    private IReadOnlyList<DimensionAnnotation> dimensions = [];
    private bool disposed;
    private readonly object synchronization = new();

    public DimensionAnnotationModel(BuildingModelDocument document, RoomModel roomModel,
        DimensionGenerator generator, DimensionGenerationOptions options)
    {
        this.document = document ?? throw new ArgumentNullException(nameof(document));
        this.roomModel = roomModel ?? throw new ArgumentNullException(nameof(roomModel));
        this.generator = generator ?? throw new ArgumentNullException(nameof(generator));
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        document.Changed += OnModelChanged;
        roomModel.RoomsChanged += OnRoomsChanged;
        // This runs before any caller can attach to DimensionsChanged, so the first refresh fills
        // Dimensions without notifying anyone.
        Refresh();
    }

    public IReadOnlyList<DimensionAnnotation> Dimensions
    {
        get { lock (synchronization) return dimensions; }
    }
    public event EventHandler? DimensionsChanged;

    public void Refresh()
    {
        ThrowIfDisposed();
        // Generation runs outside the lock. The lock only guards the swap of the list reference,
        // so readers see either the whole old list or the whole new one.
        IReadOnlyList<DimensionAnnotation> values = generator.Generate(document.Elements.OfType<Wall>(), roomModel.Rooms, options);
        lock (synchronization) dimensions = values;
        DimensionsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // Repeated calls do nothing. The last list stays readable through Dimensions, but Refresh
        // then throws ObjectDisposedException.
        if (disposed) return;
        document.Changed -= OnModelChanged;
        roomModel.RoomsChanged -= OnRoomsChanged;
        disposed = true;
    }

    private void OnModelChanged(object? sender, BuildingModelChangedEventArgs e) => Refresh();
    private void OnRoomsChanged(object? sender, EventArgs e) => Refresh();
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(disposed, this);
}
