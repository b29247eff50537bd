/*
 * Checks that assemblies can be rebuilt from stored templates and flattened into master-material
 * assembly components. A stub repository serves fixed templates to
 * ConstructionAssemblyTemplateService, and the Ceiling helper supplies minimal valid definitions.
 * The conversion tests then inspect the quantity formulas and waste factors that
 * ConstructionAssemblyMasterMaterialAdapter produces, including how it merges several components
 * of one material.
 */
using TordaVel.Materials;
using static TordaVel.Tests.Materials.MaterialsTestData;

namespace TordaVel.Tests.Materials;

public class ConstructionAssemblyTemplateTests
{
    /// <summary>
    /// ListAsync ignores assemblyType and returns every template. FindAsync returns null for an
    /// unknown id despite its non-nullable signature, which is what the not-found test relies on.
    /// </summary>
    private sealed class TemplateRepository(params ConstructionAssemblyTemplate[] templates) : IConstructionAssemblyTemplateRepository
    {
        public Task<ConstructionAssemblyTemplate> FindAsync(Guid id, CancellationToken cancellationToken = default) =>
            Task.FromResult(templates.FirstOrDefault(template => template.Id == id)!);

        public Task<IReadOnlyList<ConstructionAssemblyTemplate>> ListAsync(ConstructionAssemblyType? assemblyType = null, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<ConstructionAssemblyTemplate>>(templates);
    }

    /// <summary>
    /// Each call creates a new board material, so two definitions from this helper never share
    /// material Ids.
    /// </summary>
    private static ConstructionAssemblyDefinition Ceiling(string name)
    {
        MaterialDefinition board = Material("BOARD", MaterialUnit.SquareMeter);
        return new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Ceiling,
            Name = name,
            Materials = [board],
            Layers = [new MaterialLayer(board.Id, 0.0125)]
        };
    }

    [Fact]
    public async Task Replacement_is_built_from_a_template_of_the_same_type()
    {
        ConstructionAssemblyTemplate template = new(Guid.NewGuid(), "Acoustic ceiling", 3, Ceiling("Acoustic"));
        ConstructionAssemblyTemplateService service = new(new TemplateRepository(template));
        ConstructionAssembly current = ConstructionAssemblyFactory.Create(Ceiling("Plain"));

        // The name is padded with spaces to show that it gets trimmed.
        ConstructionAssembly replacement = await service.ReplaceAsync(current, template.Id, "  Hall ceiling ");

        CeilingAssembly ceiling = Assert.IsType<CeilingAssembly>(replacement);
        Assert.Equal("Hall ceiling", ceiling.Name);
        // The replacement records the template's Id together with its version number, 3.
        Assert.Equal(new AssemblyTemplateReference(template.Id, 3), ceiling.Template);
        // The materials must equal those of a fresh assembly built from the template, not those of
        // the Plain ceiling being replaced.
        Assert.Equal(template.CreateAssembly().Materials, ceiling.Materials);
        // A blank name falls back to the definition's own name.
        Assert.Equal("Acoustic", template.CreateAssembly(" ").Name);
    }

    [Fact]
    public async Task Replacement_refuses_an_unknown_template_or_another_type()
    {
        ConstructionAssemblyTemplate template = new(Guid.NewGuid(), "Ceiling", 1, Ceiling("Ceiling"));
        ConstructionAssemblyTemplateService service = new(new TemplateRepository(template));

        await Assert.ThrowsAsync<KeyNotFoundException>(() => service.CreateReplacementAsync(Guid.NewGuid(), ConstructionAssemblyType.Ceiling));
        // The template exists but is a Ceiling, so asking for a Wall replacement fails as an
        // invalid operation rather than as not-found.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateReplacementAsync(template.Id, ConstructionAssemblyType.Wall));
        // A template version of 0 is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => new ConstructionAssemblyTemplate(Guid.NewGuid(), "Ceiling", 0, Ceiling("Ceiling")));
    }

    [Fact]
    public void Master_material_conversion_sums_formulas_per_material_and_keeps_the_largest_waste()
    {
        MaterialDefinition board = Material("BOARD", MaterialUnit.SquareMeter);
        MaterialDefinition screws = Material("SCREW");
        ConstructionAssemblyDefinition definition = new()
        {
            Type = ConstructionAssemblyType.Ceiling,
            Name = "Ceiling",
            Materials = [board, screws],
            Layers = [new MaterialLayer(board.Id, 0.0125)],
            Insulation = [new InsulationComponent("Board infill", board.Id, 0.1)],
            Fasteners = [new FastenerDefinition("Screws", screws.Id, QuantityBasis.GrossArea, 12)],
            WasteFactors = [new WasteFactorRule(AssemblyComponentKind.Layer, 0.05), new WasteFactorRule(AssemblyComponentKind.Insulation, 0.1)]
        };
        Guid assemblyId = Guid.NewGuid();

        // The board appears both as a layer and as insulation, so the adapter must merge them into
        // one component.
        MaterialAssemblyConversion conversion = new ConstructionAssemblyMasterMaterialAdapter().Convert(assemblyId, definition);

        Assert.Equal("Ceiling", conversion.Assembly.Category);
        MaterialAssemblyComponent boardComponent = Assert.Single(conversion.Components, component => component.MasterMaterialId == board.Id);
        // Layers and insulation scale with netArea. Each contribution is wrapped in parentheses
        // and the terms are joined with " + ".
        Assert.Equal("(netArea * 0.0125) + (netArea * 0.1)", boardComponent.QuantityFormula);
        // The larger of the 0.05 Layer and 0.1 Insulation rates is kept, not their sum or average.
        Assert.Equal(0.1, boardComponent.WasteFactor);
        // A fastener on GrossArea maps to grossArea in the formula.
        Assert.Equal("(grossArea * 12)", Assert.Single(conversion.Components, component => component.MasterMaterialId == screws.Id).QuantityFormula);
    }

    [Fact]
    public void Master_material_conversion_keeps_a_repeated_layer_of_one_material()
    {
        MaterialDefinition board = Material("BOARD", MaterialUnit.SquareMeter);
        ConstructionAssemblyDefinition definition = Ceiling("Double board") with
        {
            Materials = [board],
            Layers = [new MaterialLayer(board.Id, 0.0125), new MaterialLayer(board.Id, 0.0125)]
        };

        MaterialAssemblyConversion conversion = new ConstructionAssemblyMasterMaterialAdapter().Convert(Guid.NewGuid(), definition);

        // Two identical layers stay as two terms in one component rather than being deduplicated.
        Assert.Equal("(netArea * 0.0125) + (netArea * 0.0125)", Assert.Single(conversion.Components).QuantityFormula);
    }
}
