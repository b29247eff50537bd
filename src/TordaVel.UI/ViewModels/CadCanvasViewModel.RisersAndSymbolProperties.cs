/*
 * Handles riser attachment, structural support pairing, per-element property editors and symbol or
 * cabinet rotation for the CAD canvas view model. Each action first resolves the selected ids
 * against the document, skipping ids it no longer contains. It then wraps the model change in a
 * DelegateModelCommand run through commandHistory, and afterwards calls RefreshScene and usually
 * SynchronizePlanarProperties. SynchronizePlanarProperties builds editor view models that are
 * handed the Apply* methods below as callbacks, so a submitted edit comes back here and rebuilds
 * the editors from the updated model. ArgumentException and InvalidOperationException from the
 * model are shown in ToolPrompt instead of being rethrown.
 */
using TordaVel.BuildingModel;
using TordaVel.Drawing;
using TordaVel.Geometry;
using TordaVel.Licensing;
using TordaVel.Materials;
using TordaVel.Reporting;
using System.Windows;
using Window = TordaVel.BuildingModel.Window;

namespace TordaVel.UI.ViewModels;

/// <summary>
/// Provides the interactive CAD workspace used by the WPF editor.
/// </summary>
public sealed partial class CadCanvasViewModel : ObservableObject
{
    /// <summary>
    /// Yields null unless exactly one vertical connector is among the live selected elements; the
    /// electrical and plumbing part may be empty. For example, two risers plus a pipe gives null,
    /// while one riser alone gives that riser with an empty array.
    /// </summary>
    private (VerticalConnectorElement Riser, BuildingElement[] Riseable)? SelectedRiserAndMepElements()
    {
        // Filtering with Contains before Get drops ids whose elements were removed while still
        // selected.
        var selected = SelectedElementIds.Where(document.Contains).Select(document.Get).ToArray();
        var risers = selected.OfType<VerticalConnectorElement>().ToArray();
        if (risers.Length != 1) return null;
        var riseable = selected.Where(element => element is ElectricalElement or PlumbingElement).ToArray();
        return (risers[0], riseable);
    }

    /// <summary>
    /// The delegate writes count through the closure, and it is read after Execute returns, so the
    /// prompt shows whatever the routing service reported as attached.
    /// </summary>
    private void AttachSelectedToRiser()
    {
        if (SelectedRiserAndMepElements() is not { } selection) return;
        try
        {
            var count = 0;
            commandHistory.Execute(new DelegateModelCommand(document, "Attach MEP elements to riser", _ => count = verticalConnectorRoutingService.Attach(document, selection.Riser.Id, selection.Riseable.Select(element => element.Id), "user")));
            RefreshScene();
            ToolPrompt = $"Attached {count} MEP element(s) through {selection.Riser.Name}.";
            NotifySelectionCommands();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { ToolPrompt = "Riser attachment rejected: " + exception.Message; }
    }

    /// <summary>
    /// Reverses AttachSelectedToRiser using the same selection rule, reporting the count the
    /// routing service returns.
    /// </summary>
    private void DetachSelectedFromRiser()
    {
        if (SelectedRiserAndMepElements() is not { } selection) return;
        var count = 0;
        commandHistory.Execute(new DelegateModelCommand(document, "Detach MEP elements from riser", _ => count = verticalConnectorRoutingService.Detach(document, selection.Riser.Id, selection.Riseable.Select(element => element.Id), "user")));
        RefreshScene();
        ToolPrompt = $"Detached {count} MEP element(s) from {selection.Riser.Name}.";
        NotifySelectionCommands();
    }

    /// <summary>
    /// The cheap count check runs first; the second length check still fails when one of the two
    /// ids has since left the document.
    /// </summary>
    private bool CanAttachSelectedStructuralSupport()
    {
        if (SelectedElementIds.Count != 2)
        {
            return false;
        }

        var selected = SelectedElementIds.Where(document.Contains).Select(document.Get).ToArray();
        return selected.Length == 2 && selected.All(element => element is Wall or WallOpening or PlanarBuildingElement);
    }

    /// <summary>
    /// The license check comes before any selection test, so an unlicensed user gets the license
    /// handling even with an invalid selection.
    /// </summary>
    private void AttachSelectedStructuralSupport()
    {
        if (!EnsureLicensedFeature(LicensedFeature.StructuralEditing, "Structural support attachment")) return;
        if (SelectedElementIds.Count != 2)
        {
            return;
        }

        // The ids are copied so the delegate sees a fixed pair; they are passed in selection
        // order, and the service's return value decides the relationship, with null reported as
        // unchanged.
        var ids = SelectedElementIds.ToArray();
        try
        {
            StructuralSupportRelationship? relationship = null;
            commandHistory.Execute(new DelegateModelCommand(
                document,
                "Attach structural support",
                _ => relationship = structuralSupportRelationshipService.AttachSelectedPair(document, ids[0], ids[1], "user")));

            RefreshScene();
            ToolPrompt = relationship is null
                ? "Structural support relationship was unchanged."
                : $"Attached {relationship.Supported.Name} to structural support {relationship.Support.Name}.";
            NotifySelectionCommands();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "Structural support attachment rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Single is only reached after Count == 1 has passed, so it cannot throw on an empty or larger
    /// selection.
    /// </summary>
    private bool HasSingleSelectedPlanarElement()
    {
        return SelectedElementIds.Count == 1
            && document.Contains(SelectedElementIds.Single())
            && document.Get(SelectedElementIds.Single()) is PlanarBuildingElement;
    }

    private bool HasSingleSelectedSymbol()
    {
        return SelectedElementIds.Count == 1
            && document.Contains(SelectedElementIds.Single())
            && document.Get(SelectedElementIds.Single()) is SymbolElement;
    }

    private bool HasSingleSelectedSymbolOrCabinet()
    {
        // The type pattern binds to the Get result, so this is true for either a symbol or a
        // cabinet.
        return SelectedElementIds.Count == 1 && document.Contains(SelectedElementIds.Single()) &&
               document.Get(SelectedElementIds.Single()) is SymbolElement or CabinetElement;
    }

    /// <summary>
    /// Not exactly one selected element, or a stale id, clears all four editor slots so no editor
    /// stays bound to an old element.
    /// </summary>
    private void SynchronizePlanarProperties()
    {
        if (SelectedElementIds.Count != 1)
        {
            SelectedElementProperties = null;
            SelectedElectricalProperties = null;
            SelectedPlumbingProperties = null;
            SelectedHvacProperties = null;
            return;
        }

        var selectedElementId = SelectedElementIds.Single();
        if (!document.Contains(selectedElementId))
        {
            SelectedElementProperties = null;
            SelectedElectricalProperties = null;
            SelectedPlumbingProperties = null;
            SelectedHvacProperties = null;
            return;
        }

        var element = document.Get(selectedElementId);
        // The three MEP editors are chosen independently of the switch below; the electrical one
        // is also given the active editable breaker panels as choices.
        SelectedElectricalProperties = element is ElectricalElement electrical
            ? new ElectricalPropertyEditorViewModel(electrical, UnitDisplaySystem, ActiveEditableElements().OfType<BreakerPanel>(), ApplyElectricalProperties)
            : null;
        SelectedPlumbingProperties = element is PlumbingElement plumbing
            ? new PlumbingPropertyEditorViewModel(plumbing, UnitDisplaySystem, ApplyPlumbingProperties)
            : null;
        SelectedHvacProperties = element is HvacElement hvac
            ? new HvacPropertyEditorViewModel(hvac, UnitDisplaySystem, ApplyHvacProperties)
            : null;
        // The first matching arm wins, so any element type without an arm leaves no general
        // editor.
        SelectedElementProperties = element switch
        {
            Wall wall => new WallPropertyEditorViewModel(wall, UnitDisplaySystem, ApplyWallProperties),
            FloorElement floor => new FloorPropertyEditorViewModel(floor, UnitDisplaySystem, properties => ApplyPlanarProperties(properties)),
            RoofElement roof => new RoofPropertyEditorViewModel(roof, UnitDisplaySystem, properties => ApplyPlanarProperties(properties), BeginRoofSupportSelection),
            FoundationElement foundation => new FoundationPropertyEditorViewModel(foundation, UnitDisplaySystem, properties => ApplyPlanarProperties(properties)),
            VerticalConnectorElement connector => new VerticalConnectorPropertyEditorViewModel(connector, Levels, UnitDisplaySystem, ApplyVerticalConnectorProperties),
            Door door => new DoorPropertyEditorViewModel(door, UnitDisplaySystem, ApplyDoorProperties),
            Window window => new WindowPropertyEditorViewModel(window, UnitDisplaySystem, ApplyWindowProperties),
            Archway archway => new ArchwayPropertyEditorViewModel(archway, UnitDisplaySystem, ApplyArchwayProperties),
            SymbolElement symbol => new SymbolPropertyEditorViewModel(symbol, UnitDisplaySystem, ApplySymbolProperties),
            CabinetElement cabinet => new CabinetPropertyEditorViewModel(cabinet, UnitDisplaySystem, ApplyCabinetProperties),
            _ => null
        };
    }

    /// <summary>
    /// Renames only on an ordinal difference, so a case-only change still counts as a rename. It
    /// always replaces geometry, and removes the SKU property when the entered value is null or
    /// whitespace, otherwise storing it as text in the Procurement property set.
    /// </summary>
    private void ApplyCabinetProperties(CabinetPropertyUpdate update)
    {
        // Returns without a prompt if the element was deleted or is no longer a cabinet since the
        // editor was built.
        if (!document.Contains(update.ElementId) || document.Get(update.ElementId) is not CabinetElement cabinet) return;
        try
        {
            commandHistory.Execute(new DelegateModelCommand(document, "Edit " + cabinet.Name, _ =>
            {
                if (!string.Equals(cabinet.Name, update.Name, StringComparison.Ordinal)) cabinet.Rename(update.Name, "user");
                cabinet.ReplaceGeometry(new CabinetGeometry(update.Parameters, update.InsertionPoint, update.RotationRadians), "user");
                if (string.IsNullOrWhiteSpace(update.SupplierCabinetSku)) cabinet.RemoveCustomProperty("SupplierCabinetSku", "user");
                else cabinet.SetCustomProperty(new CustomProperty("SupplierCabinetSku", update.SupplierCabinetSku, PropertyDataType.Text, propertySet: "Procurement"), "user");
            }));
            RefreshScene();
            // Rebuilding the editors makes them show the values the model actually holds after the
            // edit.
            SynchronizePlanarProperties();
            ToolPrompt = $"Updated cabinet '{cabinet.Name}'.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { ToolPrompt = "Cabinet property update rejected: " + exception.Message; }
    }

    private void ApplySymbolProperties(SymbolPropertyUpdate update)
    {
        if (!document.Contains(update.ElementId) || document.Get(update.ElementId) is not SymbolElement symbol) return;
        try
        {
            commandHistory.Execute(new DelegateModelCommand(document, "Edit " + symbol.Name, _ =>
            {
                if (!string.Equals(symbol.Name, update.Name, StringComparison.Ordinal)) symbol.Rename(update.Name, "user");
                // Only the placement is swapped; the rest of the symbol geometry is kept.
                symbol.ReplaceGeometry(symbol.Geometry.ReplacePlacement(update.Placement), "user");
            }));
            RefreshScene();
            SynchronizePlanarProperties();
            ToolPrompt = $"Updated symbol '{symbol.Name}'.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "Symbol property update rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Rotation adds to the current angle and each flip toggles the matching mirror flag; reset
    /// keeps only the insertion point and restores zero rotation, unit scale and no mirroring. For
    /// example, rotateDegrees 90 on a symbol at 0 rad gives about 1.5708 rad.
    /// </summary>
    private void TransformSelectedSymbol(double rotateDegrees = 0, bool flipHorizontal = false, bool flipVertical = false, bool reset = false)
    {
        if (!HasSingleSelectedSymbol()) return;
        var id = SelectedElementIds.Single();
        var symbol = document.Get<SymbolElement>(id);
        var current = symbol.Placement;
        // The new placement is computed before the command, so the delegate applies this fixed
        // value.
        var placement = reset
            ? new SymbolPlacement(current.InsertionPoint, 0, 1, 1, false, false)
            : new SymbolPlacement(current.InsertionPoint,
                current.RotationRadians + rotateDegrees * Math.PI / 180.0,
                current.ScaleX,
                current.ScaleY,
                flipHorizontal ? !current.MirrorX : current.MirrorX,
                flipVertical ? !current.MirrorY : current.MirrorY);
        try
        {
            commandHistory.Execute(new DelegateModelCommand(document, "Transform " + symbol.Name,
                _ => symbol.ReplaceGeometry(symbol.Geometry.ReplacePlacement(placement), "user")));
            RefreshScene();
            SynchronizePlanarProperties();
            ToolPrompt = reset ? $"Reset transform for symbol '{symbol.Name}'." : $"Transformed symbol '{symbol.Name}'.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "Symbol transform rejected: " + exception.Message;
        }
    }


    private void RotateSelectedSymbolOrCabinet(bool clockwise)
    {
        if (!HasSingleSelectedSymbolOrCabinet()) return;
        // Invariant parsing is tried first, then the current culture. For example, "1,5" fails the
        // invariant parse, and under a comma-decimal culture it is then read as 1.5.
        if (!double.TryParse(SelectedRotationAmountDegrees, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var rotationAmount) &&
            !double.TryParse(SelectedRotationAmountDegrees, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out rotationAmount))
        {
            ToolPrompt = "Rotation rejected: enter a numeric rotation amount in degrees.";
            return;
        }
        // NaN, infinities and amounts within 1e-9 of zero are refused; negative amounts pass, so
        // -30 entered as clockwise becomes +30.
        if (!double.IsFinite(rotationAmount) || Math.Abs(rotationAmount) <= 1e-9)
        {
            ToolPrompt = "Rotation rejected: rotation amount must be greater than zero.";
            return;
        }
        // World Y points up, so a positive angle turns counterclockwise on screen: clockwise
        // negates the entered amount. For example, 45 clockwise gives -45°, which is about
        // -0.7854 rad, and 45 counterclockwise gives +0.7854 rad.
        var signedDegrees = clockwise ? -rotationAmount : rotationAmount;
        var radians = signedDegrees * Math.PI / 180.0;
        var id = SelectedElementIds.Single();
        var element = document.Get(id);
        try
        {
            commandHistory.Execute(new DelegateModelCommand(document, "Rotate " + element.Name, _ =>
            {
                // Symbols keep their scale and mirror flags and get the added angle; cabinets
                // receive the absolute new angle through Rotate.
                if (element is SymbolElement symbol)
                {
                    var current = symbol.Placement;
                    symbol.ReplaceGeometry(symbol.Geometry.ReplacePlacement(new SymbolPlacement(current.InsertionPoint, current.RotationRadians + radians, current.ScaleX, current.ScaleY, current.MirrorX, current.MirrorY)), "user");
                }
                else if (element is CabinetElement cabinet) cabinet.Rotate(cabinet.Geometry.RotationRadians + radians, "user");
            }));
            RefreshScene();
            SynchronizePlanarProperties();
            // The format drops trailing zeros, so -45 shows as "-45°" and 12.34567 as "12.346°".
            ToolPrompt = $"Rotated '{element.Name}' by {signedDegrees:0.###}°.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "Rotation rejected: " + exception.Message;
        }
    }


    /// <summary>
    /// Like the other Apply methods, it ignores updates for elements that are gone or have changed
    /// type.
    /// </summary>
    private void ApplyWallProperties(WallPropertyUpdate update)
    {
        if (!document.Contains(update.ElementId) || document.Get(update.ElementId) is not Wall wall)
        {
            return;
        }

        try
        {
            commandHistory.Execute(new DelegateModelCommand(
                document,
                "Edit wall properties",
                _ =>
                {
                    // The exterior flag is written on every edit, both true and false, before the
                    // structural values are applied inside the same command.
                    wall.SetCustomProperty(Wall.CreateExteriorWallProperty(update.IsExteriorWall), "user");
                    StructuralPropertyUpdateApplier.Apply(wall, update.Structural, UnitDisplaySystem, "user");
                }));

            RefreshScene();
            SynchronizePlanarProperties();
            ToolPrompt = update.IsExteriorWall
                ? "Wall marked as exterior and structural properties updated."
                : "Wall exterior classification cleared and structural properties updated.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "Wall property update rejected: " + exception.Message;
        }
    }

    private void ApplyArchwayProperties(ArchwayPropertyUpdate update)
    {
        if (!document.Contains(update.ElementId) || document.Get(update.ElementId) is not Archway archway) return;
        try
        {
            commandHistory.Execute(new DelegateModelCommand(document, "Edit archway properties", _ =>
            {
                // The kind property and the structural values are set together, inside one
                // command.
                archway.SetCustomProperty(Archway.CreateKindProperty(update.ArchwayKind), "user");
                StructuralPropertyUpdateApplier.Apply(archway, update.Structural, UnitDisplaySystem, "user");
            }));
            RefreshScene();
            SynchronizePlanarProperties();
            ToolPrompt = $"Archway changed to {update.ArchwayKind}.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ToolPrompt = "Archway property update rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Pipes need both system and geometry data, and fixtures need both fixture and geometry data.
    /// Any missing piece, or any other plumbing subtype, throws InvalidOperationException inside
    /// the command, and the catch below turns it into a rejection prompt.
    /// </summary>
    private void ApplyPlumbingProperties(PlumbingPropertyUpdate update)
    {
        if (!document.Contains(update.ElementId) || document.Get(update.ElementId) is not PlumbingElement element) return;
        try
        {
            commandHistory.Execute(new DelegateModelCommand(document, "Edit plumbing properties", _ =>
            {
                if (element is PlumbingPipe pipe)
                {
                    if (update.System is null || update.PipeGeometry is null) throw new InvalidOperationException("Plumbing property data is incomplete.");
                    pipe.ReplaceSystemAndGeometry(update.System, update.PipeGeometry, "user");
                }
                else if (element is PlumbingFixture fixture)
                {
                    if (update.Fixture is null || update.FixtureGeometry is null) throw new InvalidOperationException("Plumbing property data is incomplete.");
                    fixture.UpdateFixture(update.Fixture, "user");
                    // Fixture geometry goes through the plumbing network editing service with the
                    // document and id, not through the fixture object itself.
                    plumbingNetworkEditingService.ReplaceFixtureGeometry(document, fixture.Id, update.FixtureGeometry, "user");
                }
                else throw new InvalidOperationException("Plumbing property data is incomplete.");
            }));
            RefreshScene();
            SynchronizePlanarProperties();
            // The element name is lowercased only for this prompt; the model keeps its original
            // casing.
            ToolPrompt = $"Updated {element.Name.ToLowerInvariant()} plumbing properties.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { ToolPrompt = "Plumbing property update rejected: " + exception.Message; }
    }
}
