/*
 * Checks that an imported symbol is moved, rotated and mirrored through its SymbolPlacement, and
 * that the transform can be undone. Place builds a 2 by 1 rectangle symbol with a zero-cost
 * imported-symbol assembly. The test adds the symbol through CommandHistory, moves it, and applies
 * a rotate-and-mirror as a DelegateModelCommand. It then checks the placement, the world bounds
 * and the undo.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using TordaVel.Materials;
using static TordaVel.Tests.BuildingModel.ModelFixture;

namespace TordaVel.Tests.BuildingModel;

public sealed class SymbolJobTests
{
    /// <summary>
    /// The rectangle primitive runs 2 along x and 1 along y from the symbol origin. The placement
    /// uses rotation 0, scale 1 on both axes and no mirroring.
    /// </summary>
    private static SymbolElement Place(Point2D at)
    {
        var material = Material("SYM-2D", MaterialUnit.Each, 0m);
        var definition = new SymbolDefinition(Guid.NewGuid(), "Bench", "Furniture", new SymbolDimensions(2, 1, SymbolDefinitionUnit.Meter),
            new Point2D(0, 0), [new SymbolVectorPrimitive(SymbolPrimitiveKind.Rectangle, [new Point2D(0, 0)], widthMeters: 2, heightMeters: 1)],
            new SymbolSourceInfo("SVG"), new Dictionary<string, string>());
        return SymbolElement.Create(new SymbolElementDefinition
        {
            Id = Guid.NewGuid(),
            Name = "Bench",
            SymbolDefinition = definition,
            Placement = new SymbolPlacement(at, 0, 1, 1, false, false),
            Assembly = new ImportedSymbolAssembly(new ConstructionAssemblyDefinition
            {
                Type = ConstructionAssemblyType.ImportedSymbol,
                Name = "Imported 2D symbol",
                Materials = [material],
                Layers = [new MaterialLayer(material.Id, 0.001)],
                CostRules = [new AssemblyCostRule(MeasurementUnit.Each, 0m, 0m, material.Id)]
            }),
            UserMetadata = Metadata()
        });
    }

    [Fact]
    public void APlacedSymbolMovesRotatesAndFlipsThroughItsPlacement()
    {
        var document = new BuildingModelDocument();
        var history = new CommandHistory();
        var symbol = Place(new Point2D(10, 0));
        history.Execute(new AddElementCommand(document, symbol, null, User));

        // Move is called directly rather than through the history, so the later Undo reverts only
        // the transform command.
        symbol.Move(new Vector2D(0, 5), User);
        // The with expression copies the moved placement and changes only the rotation (a quarter
        // turn) and MirrorX.
        var turned = symbol.Placement with { RotationRadians = Math.PI / 2, MirrorX = true };
        // The new placement reaches the element as replaced geometry, so the bounds are rebuilt
        // from it.
        history.Execute(new DelegateModelCommand(document, "Transform", _ => symbol.ReplaceGeometry(symbol.Geometry.ReplacePlacement(turned), User)));

        Assert.Equal(ElementCategory.ImportedSymbol, symbol.Category);
        Assert.Equal(new Point2D(10, 5), symbol.Placement.InsertionPoint);
        Assert.True(symbol.Placement.MirrorX);
        // At insertion point (10,5), the 2 long side now runs along y from 3 to 5 and the 1 short
        // side along x from 9 to 10.
        Assert.Equal(9, symbol.Geometry.Bounds.Minimum.X, 9);
        Assert.Equal(10, symbol.Geometry.Bounds.Maximum.X, 9);
        Assert.Equal(3, symbol.Geometry.Bounds.Minimum.Y, 9);
        Assert.Equal(5, symbol.Geometry.Bounds.Maximum.Y, 9);
        // Undo restores the unmirrored placement saved by the Transform command.
        history.Undo();
        Assert.False(symbol.Placement.MirrorX);
    }
}
