/*
 * Turns a stored assembly definition into the matching concrete assembly class by switching on its
 * type. It passes the definition and optional template straight through, so each subclass
 * constructor does its own setup.
 */
namespace TordaVel.Materials;

public static class ConstructionAssemblyFactory
{
    public static ConstructionAssembly Create(
        ConstructionAssemblyDefinition definition,
        AssemblyTemplateReference? template = null)
    {
        // A null definition fails here with ArgumentNullException rather than as a null reference
        // in the switch below.
        ArgumentNullException.ThrowIfNull(definition);

        // Each type value maps to exactly one subclass. A value with no arm, such as an undefined
        // number cast to the enum, throws ArgumentOutOfRangeException, so every new assembly type
        // needs its own arm here.
        return definition.Type switch
        {
            ConstructionAssemblyType.Wall => new WallAssembly(definition, template),
            ConstructionAssemblyType.Door => new DoorAssembly(definition, template),
            ConstructionAssemblyType.Window => new WindowAssembly(definition, template),
            ConstructionAssemblyType.Floor => new FloorAssembly(definition, template),
            ConstructionAssemblyType.Roof => new RoofAssembly(definition, template),
            ConstructionAssemblyType.Foundation => new FoundationAssembly(definition, template),
            ConstructionAssemblyType.Ceiling => new CeilingAssembly(definition, template),
            ConstructionAssemblyType.Electrical => new ElectricalAssembly(definition, template),
            ConstructionAssemblyType.Plumbing => new PlumbingAssembly(definition, template),
            ConstructionAssemblyType.Hvac => new HvacAssembly(definition, template),
            ConstructionAssemblyType.VerticalConnector => new VerticalConnectorAssembly(
                definition, template),
            ConstructionAssemblyType.ImportedSymbol => new ImportedSymbolAssembly(
                definition, template),
            ConstructionAssemblyType.Cabinet => new CabinetAssembly(definition, template),
            _ => throw new ArgumentOutOfRangeException(nameof(definition))
        };
    }
}
