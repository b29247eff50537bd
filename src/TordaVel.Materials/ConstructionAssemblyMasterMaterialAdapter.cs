/*
 * Turns a construction assembly definition into a material assembly plus one component per
 * distinct master material. Each component carries a text quantity formula and a waste factor.
 * Convert walks the layers, structural components, finishes, insulation and fasteners in that
 * order and builds intermediate parts. It then merges parts that share a material id.
 */
using System.Globalization;

namespace TordaVel.Materials;

public sealed class ConstructionAssemblyMasterMaterialAdapter : IConstructionAssemblyMasterMaterialAdapter
{
    public MaterialAssemblyConversion Convert(Guid assemblyId, ConstructionAssemblyDefinition definition)
    {
        // Empty identifiers are rejected before anything is built, since every component is
        // stamped with this id.
        if (assemblyId == Guid.Empty) throw new ArgumentException("An assembly identifier is required.", nameof(assemblyId));
        ArgumentNullException.ThrowIfNull(definition);

        var assembly = new MaterialAssemblyDefinition(assemblyId, definition.Name, definition.Type.ToString(), $"Reusable {definition.Type} assembly converted from embedded TordaVel construction data.");
        var parts = new List<ComponentPart>();

        foreach (var layer in definition.Layers)
        {
            // Layers use net area times thickness. The invariant format gives at most eight
            // decimals, no trailing zeros and always a dot, so 0.0125 becomes "netArea * 0.0125"
            // under any culture.
            parts.Add(new(layer.MaterialId, "netArea * " + layer.ThicknessMeters.ToString("0.########", CultureInfo.InvariantCulture), ResolveWaste(definition, AssemblyComponentKind.Layer, layer.MaterialId)));
        }

        foreach (var component in definition.StructuralComponents)
        {
            // A basis value outside the four handled cases makes FormulaBasis throw, which aborts
            // the whole conversion.
            parts.Add(new(component.MaterialId, FormulaBasis(component.Basis) + " * " + component.QuantityPerUnit.ToString("0.########", CultureInfo.InvariantCulture), ResolveWaste(definition, AssemblyComponentKind.Structural, component.MaterialId)));
        }

        foreach (var component in definition.Finishes)
        {
            parts.Add(new(component.MaterialId, FormulaBasis(component.Basis) + " * " + component.QuantityPerUnit.ToString("0.########", CultureInfo.InvariantCulture), ResolveWaste(definition, AssemblyComponentKind.Finish, component.MaterialId)));
        }

        foreach (var component in definition.Insulation)
        {
            parts.Add(new(component.MaterialId, "netArea * " + component.ThicknessMeters.ToString("0.########", CultureInfo.InvariantCulture), ResolveWaste(definition, AssemblyComponentKind.Insulation, component.MaterialId)));
        }

        foreach (var component in definition.Fasteners)
        {
            parts.Add(new(component.MaterialId, FormulaBasis(component.Basis) + " * " + component.QuantityPerUnit.ToString("0.########", CultureInfo.InvariantCulture), ResolveWaste(definition, AssemblyComponentKind.Fastener, component.MaterialId)));
        }

        // A material used in several places yields one component: its formulas are wrapped in
        // parentheses and all of them are summed, repeats included. For example, a
        // layer at 0.0125 and insulation at 0.1 give "(netArea * 0.0125) + (netArea * 0.1)". The
        // largest waste factor wins, so 0.05 and 0.1 give 0.1. Sorting by id makes the output
        // order independent of input order.
        var components = parts
            .GroupBy(static part => part.MasterMaterialId)
            .Select(group => new MaterialAssemblyComponent(
                assemblyId,
                group.Key,
                string.Join(" + ", group.Select(static part => "(" + part.QuantityFormula + ")")),
                group.Max(static part => part.WasteFactor)))
            .OrderBy(static component => component.MasterMaterialId)
            .ToArray();

        return new MaterialAssemblyConversion(assembly, components);
    }

    private static string FormulaBasis(QuantityBasis basis) => basis switch
    {
        QuantityBasis.GrossArea => "grossArea",
        QuantityBasis.NetArea => "netArea",
        QuantityBasis.LinearLength => "length",
        QuantityBasis.Count => "count",
        _ => throw new ArgumentOutOfRangeException(nameof(basis)),
    };

    /// <summary>
    /// A rule for this exact kind and material wins over a kind-wide rule with a null material id;
    /// with neither, waste is 0. If several rules match, the first listed is used.
    /// </summary>
    private static double ResolveWaste(ConstructionAssemblyDefinition definition, AssemblyComponentKind kind, Guid materialId) =>
        definition.WasteFactors.FirstOrDefault(rule => rule.ComponentKind == kind && rule.MaterialId == materialId)?.Factor
        ?? definition.WasteFactors.FirstOrDefault(rule => rule.ComponentKind == kind && rule.MaterialId is null)?.Factor
        ?? 0;

    private sealed record ComponentPart(Guid MasterMaterialId, string QuantityFormula, double WasteFactor);
}
