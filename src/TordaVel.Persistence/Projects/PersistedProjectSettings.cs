/*
 * Three immutable records hold a project's saved display state. Each one exposes a single shared
 * instance, built once by its get-only static initializer, to use when nothing has been stored.
 * Because positional record properties are init-only, a changed value is made with a `with` copy
 * rather than by editing the shared instance.
 */
using TordaVel.BuildingModel;
using TordaVel.Reporting.Blueprints;

namespace TordaVel.Persistence.Projects;

public sealed record PersistedElectricalSettings(
    bool IsLayerVisible,
    ElectricalDisplayColor WireColor,
    ElectricalDisplayColor OutletColor,
    ElectricalDisplayColor SwitchColor,
    ElectricalDisplayColor LightColor,
    ElectricalDisplayColor FanColor,
    ElectricalDisplayColor PanelColor)
{
    /// <summary>
    /// The arguments bind by position, so their order must follow the constructor: visibility
    /// first, then wire, outlet, switch, light, fan and panel colours.
    /// </summary>
    public static PersistedElectricalSettings Default { get; } = new(
        true,
        ElectricalDisplayColor.WireBlue,
        ElectricalDisplayColor.OutletBlue,
        ElectricalDisplayColor.SwitchYellow,
        ElectricalDisplayColor.LightOrange,
        ElectricalDisplayColor.FanYellow,
        ElectricalDisplayColor.PanelGray);
}

public sealed record PersistedPlumbingSettings(
    bool IsFeatureEnabled,
    bool IsColdWaterLayerVisible,
    bool IsHotWaterLayerVisible,
    bool IsDrainWasteLayerVisible,
    bool IsVentLayerVisible,
    bool IsFixtureLayerVisible,
    bool IsAnnotationLayerVisible)
{
    /// <summary>
    /// Named arguments tie each flag to its own parameter, so reordering the record's parameters
    /// cannot silently swap values. Only annotations start hidden.
    /// </summary>
    public static PersistedPlumbingSettings Default { get; } = new(
        IsFeatureEnabled: true,
        IsColdWaterLayerVisible: true,
        IsHotWaterLayerVisible: true,
        IsDrainWasteLayerVisible: true,
        IsVentLayerVisible: true,
        IsFixtureLayerVisible: true,
        IsAnnotationLayerVisible: false);
}

public sealed record PersistedBlueprintPublishingState(
    IReadOnlyList<BlueprintSheet> Sheets,
    IReadOnlyList<BlueprintSheetTemplate> SheetTemplates,
    IReadOnlyList<TitleBlockDefinition> TitleBlocks,
    IReadOnlyList<PrintStyle> PrintStyles,
    StructuralGridSystem StructuralGrid,
    IReadOnlyList<BlueprintRevision> Revisions,
    IReadOnlyList<BlueprintDrawingIssue> Issues)
{
    /// <summary>
    /// Every list starts with no items, and the grid takes its own Empty value.
    /// </summary>
    public static PersistedBlueprintPublishingState Empty { get; } = new(
        [],
        [],
        [],
        [],
        StructuralGridSystem.Empty,
        [],
        []);
}
