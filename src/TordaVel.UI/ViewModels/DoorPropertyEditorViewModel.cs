using System;
using System.Collections.Generic;
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;

namespace TordaVel.UI.ViewModels;

/// <summary>
/// The bridge between a selected Door and its editing surface.
/// The swing direction is edited here; the door's structural fields live on a nested view model the control
/// binds to, beside its swing control, and follow the app's measurement unit system.
/// </summary>
public sealed class DoorPropertyEditorViewModel : ObservableObject
{
    private readonly Action<DoorPropertyUpdate> apply;
    private DoorSwingDirection swingDirection;

    public DoorPropertyEditorViewModel(Door door, UnitDisplaySystem units, Action<DoorPropertyUpdate> apply)
    {
        ArgumentNullException.ThrowIfNull(door);
        this.apply = apply ?? throw new ArgumentNullException(nameof(apply));
        ElementId = door.Id;
        // Built from the same door and unit system, so the structural fields show in the app's
        // chosen units beside the swing control.
        Structural = new StructuralPropertyFieldsViewModel(door, units);
        swingDirection = door.SwingDirection;
        SwingDirections = Enum.GetValues<DoorSwingDirection>();
        // The command reads SwingDirection and calls Structural.CreateUpdate when it runs, not
        // when it is built, so each apply sends the edits current at that moment.
        ApplyCommand = new RelayCommand(() => this.apply(new DoorPropertyUpdate(
            ElementId, SwingDirection, Structural.CreateUpdate(ElementId))));
    }

    public Guid ElementId { get; }
    public IReadOnlyList<DoorSwingDirection> SwingDirections { get; }
    public System.Windows.Input.ICommand ApplyCommand { get; }
    public StructuralPropertyFieldsViewModel Structural { get; }

    public DoorSwingDirection SwingDirection
    {
        get => swingDirection;
        set => SetProperty(ref swingDirection, value);
    }
}

/// <summary>The plain value sent back when a door edit is applied.</summary>
public sealed record DoorPropertyUpdate(
    Guid ElementId, DoorSwingDirection SwingDirection, StructuralPropertyUpdate Structural);
