/*
 * Turns a runtime construction assembly into a storable definition. It first copies the fields
 * every kind shares, then sets only the specification property that matches the assembly's
 * concrete kind, leaving the other specification properties unset.
 */
using TordaVel.Materials;

namespace TordaVel.Persistence.Projects;

internal static class ConstructionAssemblyPersistenceExtensions
{
    /// <summary>
    /// Arms are tried in order, so a subclass of a listed kind takes that kind's arm. Only the wall
    /// arm also forces Type to Wall instead of keeping assembly.Type. An unlisted kind gets the
    /// shared fields with no specification.
    /// </summary>
    public static ConstructionAssemblyDefinition ToSerializableDefinition(this ConstructionAssembly assembly) =>
        assembly switch
        {
            WallAssembly wall => CopyCommon(wall) with { Type = ConstructionAssemblyType.Wall, WallSpecification = wall.Specification },
            FloorAssembly floor => CopyCommon(floor) with { FloorSpecification = floor.Specification },
            RoofAssembly roof => CopyCommon(roof) with { RoofSpecification = roof.Specification },
            FoundationAssembly foundation => CopyCommon(foundation) with { FoundationSpecification = foundation.Specification },
            DoorAssembly door => CopyCommon(door) with { DoorSpecification = door.Specification },
            WindowAssembly window => CopyCommon(window) with { WindowSpecification = window.Specification },
            ElectricalAssembly electrical => CopyCommon(electrical) with { ElectricalSpecification = electrical.Specification },
            PlumbingAssembly plumbing => CopyCommon(plumbing) with { PlumbingSpecification = plumbing.Specification },
            HvacAssembly hvac => CopyCommon(hvac) with { HvacSpecification = hvac.Specification },
            CabinetAssembly cabinet => CopyCommon(cabinet) with { CabinetSpecification = cabinet.Specification },
            _ => CopyCommon(assembly)
        };

    /// <summary>
    /// Builds the shared part that each switch arm extends through a with expression.
    /// </summary>
    private static ConstructionAssemblyDefinition CopyCommon(ConstructionAssembly assembly) =>
        new()
        {
            Type = assembly.Type,
            Name = assembly.Name,
            Materials = assembly.Materials,
            Layers = assembly.Layers,
            StructuralComponents = assembly.StructuralComponents,
            Finishes = assembly.Finishes,
            Insulation = assembly.Insulation,
            Fasteners = assembly.Fasteners,
            WasteFactors = assembly.WasteFactors,
            CostRules = assembly.CostRules,
            CurrencyCode = assembly.CurrencyCode
        };
}
