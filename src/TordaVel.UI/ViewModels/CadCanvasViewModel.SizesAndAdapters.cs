/*
 * Resizes the one selected wall from the typed length and thickness text, then reports the outcome
 * in ToolPrompt. Both strings are parsed first, and the model changes only when both parse. Both
 * edits run inside one command passed to commandHistory, after which the scene and the size fields
 * are refreshed. The file also holds a wall-editability check, two records that wrap update
 * callbacks, and the opening tool kinds.
 */
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Drawing;
using TordaVel.Geometry;
using TordaVel.Materials;
using TordaVel.ThreeD;
using TordaVel.UI.Services;
using Microsoft.Win32;
using System.Windows.Media;

namespace TordaVel.UI.ViewModels;

public sealed partial class CadCanvasViewModel : ObservableObject
{
    private void ApplySelectedWallSize()
    {
        // SelectedElementIds.Single() below relies on this guard, because Single throws unless
        // exactly one id is present.
        if (!HasSingleSelectedWall())
        {
            return;
        }

        // Imperial display parses input as architectural notation, and every other setting parses
        // it as metric.
        TordaVel.Drawing.DimensionUnitSystem inputSystem = UnitDisplaySystem == TordaVel.Core.Configuration.UnitDisplaySystem.Imperial
            ? TordaVel.Drawing.DimensionUnitSystem.Architectural
            : TordaVel.Drawing.DimensionUnitSystem.Metric;
        if (!TordaVel.Drawing.MeasurementInputParser.TryParse(WallLengthInput, inputSystem, out double length))
        {
            ToolPrompt = "Invalid wall length. " + WallInputHint;
            return;
        }

        if (!TordaVel.Drawing.MeasurementInputParser.TryParse(WallThicknessInput, inputSystem, out double thickness))
        {
            ToolPrompt = "Invalid wall thickness. " + WallInputHint;
            return;
        }

        System.Guid wallId = SelectedElementIds.Single();
        try
        {
            commandHistory.Execute(new TordaVel.BuildingModel.DelegateModelCommand(
                document,
                "Resize wall",
                _ =>
                {
                    var wall = document.Get<TordaVel.BuildingModel.Wall>(wallId);
                    // The Start point stays fixed and End moves along the current direction, so
                    // start (0,0) with direction (3,4) and length 5 puts End at (3,4).
                    TordaVel.Geometry.Vector2D direction = wall.Geometry.CenterLine.Direction.Normalize();
                    wallEditingService.Stretch(
                        wall.Id,
                        TordaVel.BuildingModel.WallEnd.End,
                        wall.Geometry.CenterLine.Start + direction * length,
                        "user");
                    // The wall's current assembly is replaced with a default-tool assembly built
                    // from the thickness alone.
                    wall.ReplaceWallAssembly(DefaultToolFactory.CreateWallAssembly(thickness), "user");
                }));
            RefreshScene();
            SynchronizeWallSizeFields();
            ToolPrompt = $"Wall resized to {CoordinateFormat.Format(length)} × {CoordinateFormat.Format(thickness)}.";
        }
        catch (System.ArgumentException exception)
        {
            ToolPrompt = "Wall resize rejected: " + exception.Message;
        }
        catch (System.InvalidOperationException exception)
        {
            ToolPrompt = "Wall resize rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Any wall that belongs to an underlay counts as read-only.
    /// </summary>
    private bool IsEditableWall(TordaVel.BuildingModel.Wall wall) => !IsUnderlayElement(wall.Id);

    private readonly record struct HvacRegisterUpdateAdapter(
        System.Action<TordaVel.BuildingModel.HvacRegisterData, string> UpdateRegister);

    private readonly record struct HvacEquipmentUpdateAdapter(
        System.Action<TordaVel.BuildingModel.HvacEquipmentData, string> UpdateEquipment);

    private enum OpeningToolKind
    {
        Door,
        Window,
        Archway
    }
}
