/*
 * Keeps a per-level list of rooms in step with the walls of a BuildingModelDocument. It runs
 * detection at construction and again on every document change. Each run groups the walls by
 * LevelId and calls RoomDetectionService.Detect once per group, passing that level's rooms from
 * the previous run. It stamps each returned issue with the group's level, sorts the combined
 * rooms, and swaps both lists in under one lock. RoomsChanged is raised after the lock is
 * released.
 */
using TordaVel.Geometry;
using System.Collections.Generic;
using System.Linq;

namespace TordaVel.BuildingModel;

/// <summary>Describes a supported room-boundary construction gap.</summary>
public sealed record RoomDetectionIssue(
    string Code,
    string Message,
    System.Guid? LevelId = null);

/// <summary>Detected rooms and the remaining construction issues.</summary>
public sealed record RoomDetectionResult(
    IReadOnlyList<Room> Rooms,
    IReadOnlyList<RoomDetectionIssue> Issues);

/// <summary>
/// Synchronizes automatically detected room geometry while preserving
/// authored room numbers and attribute metadata.
/// </summary>
public sealed class RoomModel : System.IDisposable
{
    private readonly BuildingModelDocument document;
    private readonly RoomDetectionService detector;
    private readonly object synchronization = new();
    /// <summary>
    /// Replaced as a whole on each Refresh and never changed in place, so the getters can hand out
    /// the reference itself.
    /// </summary>
    private IReadOnlyList<Room> rooms = System.Array.Empty<Room>();
    private IReadOnlyList<RoomDetectionIssue> issues = System.Array.Empty<RoomDetectionIssue>();
    private bool disposed;

    /// <summary>Initializes the model and subscribes to building changes.</summary>
    public RoomModel(BuildingModelDocument document, RoomDetectionService detector)
    {
        this.document = document ?? throw new System.ArgumentNullException(nameof(document));
        this.detector = detector ?? throw new System.ArgumentNullException(nameof(detector));

        // Subscribing before the first Refresh means edits made during construction still cause a
        // refresh; RoomsChanged has no handlers yet on that first run.
        document.Changed += OnDocumentChanged;
        Refresh();
    }

    /// <summary>Raised after room synchronization completes.</summary>
    public event System.EventHandler? RoomsChanged;

    /// <summary>Current synchronized rooms.</summary>
    public IReadOnlyList<Room> Rooms
    {
        get
        {
            lock (synchronization)
            {
                return rooms;
            }
        }
    }

    /// <summary>Most recent detection issues.</summary>
    public IReadOnlyList<RoomDetectionIssue> Issues
    {
        get
        {
            lock (synchronization)
            {
                return issues;
            }
        }
    }

    /// <summary>Recalculates automatically detected room geometry.</summary>
    public void Refresh()
    {
        ThrowIfDisposed();

        lock (synchronization)
        {
            var detectedRooms = new List<Room>();
            var detectedIssues = new List<RoomDetectionIssue>();

            // Only levels that still have walls are visited, so a level whose walls were all
            // removed loses all its rooms on this run.
            foreach (var wallsByLevel in document.Elements
                .OfType<Wall>()
                .GroupBy(wall => wall.LevelId))
            {
                // Walls without a level form their own group, and a null level is passed to the
                // detector for them.
                var level = wallsByLevel.Key is { } levelId
                    ? document.GetLevel(levelId)
                    : null;
                // The previous rooms are read from the field before it is overwritten below.
                var result = detector.Detect(
                    wallsByLevel,
                    rooms.Where(room => room.LevelId == wallsByLevel.Key),
                    1e-7,
                    level);

                detectedRooms.AddRange(result.Rooms);
                // The group key replaces any LevelId the detector set, so every issue carries the
                // level of the walls that produced it.
                detectedIssues.AddRange(
                    result.Issues.Select(issue => issue with { LevelId = wallsByLevel.Key }));
            }

            // Rooms without a LevelNumber sort as int.MinValue, so they come first; for example
            // null, 1, 2, with "b1" before "B2" because numbers compare case-insensitively.
            rooms = detectedRooms
                .OrderBy(room => room.LevelNumber ?? int.MinValue)
                .ThenBy(room => room.Number, System.StringComparer.OrdinalIgnoreCase)
                .ToArray();
            issues = detectedIssues;
        }

        // Raised once per Refresh, even when nothing changed, and after the lock is released.
        RoomsChanged?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Returns the rooms that belong to one level.</summary>
    public IReadOnlyList<Room> RoomsForLevel(System.Guid? levelId)
    {
        lock (synchronization)
        {
            // Returns a new array, so callers can keep it across later refreshes; a null levelId
            // matches rooms with no level.
            return rooms.Where(room => room.LevelId == levelId).ToArray();
        }
    }

    /// <summary>Releases the change subscription.</summary>
    public void Dispose()
    {
        // A second Dispose does nothing; after the first, Refresh throws ObjectDisposedException.
        if (disposed)
        {
            return;
        }

        document.Changed -= OnDocumentChanged;
        disposed = true;
    }

    private void OnDocumentChanged(object? sender, BuildingModelChangedEventArgs e)
    {
        // Any kind of change triggers full detection across every level.
        Refresh();
    }

    private void ThrowIfDisposed()
    {
        System.ObjectDisposedException.ThrowIf(disposed, this);
    }
}
