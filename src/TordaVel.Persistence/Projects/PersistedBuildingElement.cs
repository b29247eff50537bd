/*
 * Defines the saved form of one building element and maps in-memory element classes to the type
 * text stored with it. PersistedBuildingElement is an immutable positional record holding ids,
 * name, type text, category and data blocks. PersistedElementTypes.FromElement matches an
 * element's runtime class against a fixed list and returns one of its string constants, throwing
 * NotSupportedException for any class not listed.
 */
using TordaVel.BuildingModel;
using TordaVel.Materials;

namespace TordaVel.Persistence.Projects;

/// <summary>
/// Being a record, two instances are equal when every component is equal, but the list components
/// compare by reference, so equal contents in different list objects are still unequal. The
/// electrical, plumbing and HVAC states default to null when not passed.
/// </summary>
public sealed record PersistedBuildingElement(
    Guid Id,
    Guid LevelId,
    string Name,
    string ElementType,
    ElementCategory Category,
    PersistedGeometry Geometry,
    ConstructionAssemblyDefinition Assembly,
    CostData Cost,
    StructuralProperties StructuralProperties,
    ThermalProperties ThermalProperties,
    FireRating FireRating,
    IReadOnlyList<CustomProperty> CustomProperties,
    PersistedUserMetadata UserMetadata,
    IReadOnlyList<ElementDependency> Dependencies,
    IReadOnlyList<ElementConnection> Connections,
    PersistedBimCompatibilityData BimCompatibility,
    ElectricalElementState? ElectricalState = null,
    PlumbingElementState? PlumbingState = null,
    HvacElementState? HvacState = null);

/// <summary>
/// Each constant is the exact text written for an element kind, so changing a value changes what
/// gets stored.
/// </summary>
public static class PersistedElementTypes
{
    public const string Wall = "Wall";
    public const string Door = "Door";
    public const string Window = "Window";
    public const string Archway = "Archway";
    public const string Floor = "Floor";
    public const string Roof = "Roof";
    public const string Foundation = "Foundation";
    public const string ElectricalWire = "ElectricalWire";
    public const string ElectricalOutlet = "ElectricalOutlet";
    public const string LightSwitch = "LightSwitch";
    public const string LightFixture = "LightFixture";
    public const string CeilingFanFixture = "CeilingFanFixture";
    public const string BreakerPanel = "BreakerPanel";
    public const string PlumbingPipe = "PlumbingPipe";
    public const string PlumbingFixture = "PlumbingFixture";
    public const string HvacDuct = "HvacDuct";
    public const string HvacSupplyRegister = "HvacSupplyRegister";
    public const string HvacReturnRegister = "HvacReturnRegister";
    public const string HvacAirHandler = "HvacAirHandler";
    public const string HvacCondenser = "HvacCondenser";
    public const string HvacThermostat = "HvacThermostat";
    public const string HvacZone = "HvacZone";
    public const string VerticalConnector = "VerticalConnector";
    public const string ImportedSymbol = "ImportedSymbol";
    public const string Cabinet = "Cabinet";

    /// <summary>
    /// Arms are tried top to bottom, so if one listed class derived from another, the earlier arm
    /// would win. Example: a Door instance returns "Door", while a DuctRun returns "HvacDuct".
    /// </summary>
    public static string FromElement(BuildingElement element)
    {
        // Type names that match a constant here are fully qualified, because inside this class a
        // bare Wall resolves to the string constant rather than the type. A null element matches
        // no type arm, so it reaches the discard arm, where element.GetType() throws
        // NullReferenceException.
        return element switch
        {
            TordaVel.BuildingModel.Wall => Wall,
            TordaVel.BuildingModel.Door => Door,
            TordaVel.BuildingModel.Window => Window,
            TordaVel.BuildingModel.Archway => Archway,
            FloorElement => Floor,
            RoofElement => Roof,
            FoundationElement => Foundation,
            TordaVel.BuildingModel.ElectricalWire => ElectricalWire,
            TordaVel.BuildingModel.ElectricalOutlet => ElectricalOutlet,
            TordaVel.BuildingModel.LightSwitch => LightSwitch,
            TordaVel.BuildingModel.LightFixture => LightFixture,
            TordaVel.BuildingModel.CeilingFanFixture => CeilingFanFixture,
            TordaVel.BuildingModel.BreakerPanel => BreakerPanel,
            TordaVel.BuildingModel.PlumbingPipe => PlumbingPipe,
            TordaVel.BuildingModel.PlumbingFixture => PlumbingFixture,
            DuctRun => HvacDuct,
            SupplyRegister => HvacSupplyRegister,
            ReturnRegister => HvacReturnRegister,
            AirHandler => HvacAirHandler,
            Condenser => HvacCondenser,
            Thermostat => HvacThermostat,
            TordaVel.BuildingModel.HvacZone => HvacZone,
            VerticalConnectorElement => VerticalConnector,
            SymbolElement => ImportedSymbol,
            CabinetElement => Cabinet,
            _ => throw new NotSupportedException($"Building element type '{element.GetType().Name}' cannot be persisted.")
        };
    }
}
