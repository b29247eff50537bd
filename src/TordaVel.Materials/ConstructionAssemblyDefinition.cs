/*
 * Holds one construction assembly as an immutable record whose values are fixed at creation
 * through object initializers. Every initializer must supply the required members, optional
 * collections fall back to empty arrays, and record equality compares the collection properties by
 * reference, not by contents.
 */
using System;
using System.Collections.Generic;

namespace TordaVel.Materials;

/// <summary>
/// Data-driven definition of a construction assembly: its materials, layers, components,
/// waste and cost rules, and the optional specification for its assembly type.
/// </summary>
public sealed record ConstructionAssemblyDefinition
{
    /// <summary>
    /// The compiler rejects any object initializer that omits one of these four required members.
    /// </summary>
    public required ConstructionAssemblyType Type { get; init; }
    public required string Name { get; init; }
    public required IReadOnlyCollection<MaterialDefinition> Materials { get; init; }
    public required IReadOnlyCollection<MaterialLayer> Layers { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate without a null check unless a caller
    /// sets null explicitly.
    /// </summary>
    public IReadOnlyCollection<StructuralComponent> StructuralComponents { get; init; } = Array.Empty<StructuralComponent>();
    public IReadOnlyCollection<FinishComponent> Finishes { get; init; } = Array.Empty<FinishComponent>();
    public IReadOnlyCollection<InsulationComponent> Insulation { get; init; } = Array.Empty<InsulationComponent>();
    public IReadOnlyCollection<FastenerDefinition> Fasteners { get; init; } = Array.Empty<FastenerDefinition>();
    public IReadOnlyCollection<WasteFactorRule> WasteFactors { get; init; } = Array.Empty<WasteFactorRule>();
    public IReadOnlyCollection<AssemblyCostRule> CostRules { get; init; } = Array.Empty<AssemblyCostRule>();
    public string CurrencyCode { get; init; } = "USD";
    /// <summary>
    /// Each specification stays null unless set, and nothing in this record checks which one
    /// matches Type.
    /// </summary>
    public WallAssemblySpecification? WallSpecification { get; init; }
    public FloorAssemblySpecification? FloorSpecification { get; init; }
    public RoofAssemblySpecification? RoofSpecification { get; init; }
    public FoundationAssemblySpecification? FoundationSpecification { get; init; }
    public DoorAssemblySpecification? DoorSpecification { get; init; }
    public WindowAssemblySpecification? WindowSpecification { get; init; }
    public ElectricalAssemblySpecification? ElectricalSpecification { get; init; }
    public PlumbingAssemblySpecification? PlumbingSpecification { get; init; }
    public HvacAssemblySpecification? HvacSpecification { get; init; }
    public CabinetAssemblySpecification? CabinetSpecification { get; init; }
}
