/*
 * Components an assembly definition lists beside its layers: structural members, finishes and
 * fasteners are scaled from the measurement their basis selects, insulation by its thickness over
 * the net area. Waste rules give a waste fraction per component kind, optionally for one material.
 * Each constructor checks its values before it stores them.
 */
namespace TordaVel.Materials;

public abstract record MeasuredComponent
{
    protected MeasuredComponent(
        string name,
        Guid materialId,
        QuantityBasis basis,
        double quantityPerUnit,
        MeasurementUnit unit)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (materialId == Guid.Empty)
        {
            throw new ArgumentException("A material identifier is required.", nameof(materialId));
        }

        if (!double.IsFinite(quantityPerUnit) || quantityPerUnit < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(quantityPerUnit));
        }

        Name = name.Trim();
        MaterialId = materialId;
        Basis = basis;
        QuantityPerUnit = quantityPerUnit;
        Unit = unit;
    }

    public string Name { get; }

    public Guid MaterialId { get; }

    public QuantityBasis Basis { get; }

    public double QuantityPerUnit { get; }

    public MeasurementUnit Unit { get; }
}

public sealed record StructuralComponent : MeasuredComponent
{
    public StructuralComponent(string name, Guid materialId, QuantityBasis basis, double quantityPerUnit, MeasurementUnit unit)
        : base(name, materialId, basis, quantityPerUnit, unit)
    {
    }
}

public sealed record FinishComponent : MeasuredComponent
{
    public FinishComponent(string name, Guid materialId, QuantityBasis basis, double quantityPerUnit, MeasurementUnit unit)
        : base(name, materialId, basis, quantityPerUnit, unit)
    {
    }
}

/// <summary>
/// Fasteners are counted items, so their unit is always Each.
/// </summary>
public sealed record FastenerDefinition : MeasuredComponent
{
    public FastenerDefinition(string name, Guid materialId, QuantityBasis basis, double quantityPerUnit)
        : base(name, materialId, basis, quantityPerUnit, MeasurementUnit.Each)
    {
    }
}

public sealed record InsulationComponent
{
    public InsulationComponent(string name, Guid materialId, double thicknessMeters)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (materialId == Guid.Empty)
        {
            throw new ArgumentException("A material identifier is required.", nameof(materialId));
        }

        if (!double.IsFinite(thicknessMeters) || thicknessMeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(thicknessMeters));
        }

        Name = name.Trim();
        MaterialId = materialId;
        ThicknessMeters = thicknessMeters;
    }

    public string Name { get; }

    public Guid MaterialId { get; }

    public double ThicknessMeters { get; }
}

/// <summary>
/// A null material id makes the rule apply to every material of its kind; Guid.Empty is rejected,
/// as in AssemblyCostRule.
/// </summary>
public sealed record WasteFactorRule
{
    public WasteFactorRule(AssemblyComponentKind componentKind, double factor, Guid? materialId = null)
    {
        if (!double.IsFinite(factor) || factor < 0 || factor > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(factor));
        }

        if (materialId == Guid.Empty)
        {
            throw new ArgumentException("Material identifier cannot be empty.", nameof(materialId));
        }

        ComponentKind = componentKind;
        Factor = factor;
        MaterialId = materialId;
    }

    public AssemblyComponentKind ComponentKind { get; }

    public double Factor { get; }

    public Guid? MaterialId { get; }
}
