/*
 * Holds an archway's editable kind together with the shared structural fields. Edits stay here
 * until the apply command runs. The command then bundles the element id, the kind and a structural
 * update into one record and passes it to the callback supplied by the caller. The archway itself
 * is only read, and only during construction.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using UnitDisplaySystem = TordaVel.Core.Configuration.UnitDisplaySystem;

namespace TordaVel.UI.ViewModels;

public sealed class ArchwayPropertyEditorViewModel : ObservableObject
{
    private readonly Action<ArchwayPropertyUpdate> apply;
    private ArchwayKind archwayKind;

    public ArchwayPropertyEditorViewModel(Archway archway, UnitDisplaySystem units, Action<ArchwayPropertyUpdate> apply)
    {
        ArgumentNullException.ThrowIfNull(archway);
        this.apply = apply ?? throw new ArgumentNullException(nameof(apply));
        ElementId = archway.Id;
        Structural = new StructuralPropertyFieldsViewModel(archway, units);
        archwayKind = archway.Kind;
        // Lists every ArchwayKind value as a choice.
        ArchwayKinds = Enum.GetValues<ArchwayKind>();
        // The structural update is built when the command runs, so it carries the field values at
        // that moment rather than at construction.
        ApplyCommand = new RelayCommand(() => this.apply(new(ElementId, ArchwayKind, Structural.CreateUpdate(ElementId))));
    }

    public Guid ElementId { get; }

    public ArchwayKind ArchwayKind { get => archwayKind; set => SetProperty(ref archwayKind, value); }

    public IReadOnlyList<ArchwayKind> ArchwayKinds { get; }

    public StructuralPropertyFieldsViewModel Structural { get; }

    public ICommand ApplyCommand { get; }
}

public sealed record ArchwayPropertyUpdate(Guid ElementId, ArchwayKind ArchwayKind, StructuralPropertyUpdate Structural);
