/*
 * Defines immutable catalog records that check their arguments in their constructors and store
 * trimmed text. A supplier mapping refers to a supplier and a master material only by identifier,
 * and an assembly component refers to its assembly definition through AssemblyId. A conversion
 * record bundles one definition with a component list. Blank optional text is stored as null, so
 * consumers test for null rather than for empty strings. Search criteria work differently: their
 * init properties are not checked when assigned, and Validate must be called explicitly.
 */
namespace TordaVel.Materials;

public sealed record SupplierDefinition
{
    public SupplierDefinition(
        Guid supplierId,
        string supplierName,
        string? website = null,
        string? address = null,
        string? phone = null)
    {
        // An all-zero Guid, the default value of an unset Guid, is rejected. Any other value is
        // accepted, with no check that it refers to an existing record.
        if (supplierId == Guid.Empty)
        {
            throw new ArgumentException("A supplier identifier is required.", nameof(supplierId));
        }

        // Null, empty or whitespace-only names throw before any property is assigned, so a
        // constructed record always has a non-blank name; " Oak Supply " is stored as "Oak
        // Supply".
        ArgumentException.ThrowIfNullOrWhiteSpace(supplierName);

        SupplierId = supplierId;
        SupplierName = supplierName.Trim();
        Website = NormalizeOptional(website);
        Address = NormalizeOptional(address);
        Phone = NormalizeOptional(phone);
    }

    public Guid SupplierId { get; }
    public string SupplierName { get; }
    public string? Website { get; }
    public string? Address { get; }
    public string? Phone { get; }

    /// <summary>
    /// Empty or whitespace-only input becomes null and other input is trimmed, so " " yields null
    /// and " x " yields "x".
    /// </summary>
    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>
/// Holds the package size and price of one supplier product.
/// </summary>
public sealed record SupplierMaterialMapping
{
    public SupplierMaterialMapping(
        Guid supplierMaterialId,
        Guid supplierId,
        Guid masterMaterialId,
        string supplierSku,
        string supplierDescription,
        double packageQuantity,
        MaterialUnit packageUnit,
        decimal unitPrice,
        DateTimeOffset lastUpdated,
        string? availability = null,
        string? supplierUrl = null)
    {
        if (supplierMaterialId == Guid.Empty)
        {
            throw new ArgumentException("A supplier material identifier is required.", nameof(supplierMaterialId));
        }

        if (supplierId == Guid.Empty)
        {
            throw new ArgumentException("A supplier identifier is required.", nameof(supplierId));
        }

        if (masterMaterialId == Guid.Empty)
        {
            throw new ArgumentException("A master material identifier is required.", nameof(masterMaterialId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(supplierSku);
        ArgumentException.ThrowIfNullOrWhiteSpace(supplierDescription);

        // NaN and infinities fail the IsFinite check, and zero or negative sizes throw as well, so
        // PackageQuantity is always finite and above zero; 2.5 passes and 0 throws.
        if (!double.IsFinite(packageQuantity) || packageQuantity <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(packageQuantity));
        }

        // Only negative prices throw, so a price of zero is accepted.
        if (unitPrice < 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(unitPrice));
        }

        SupplierMaterialId = supplierMaterialId;
        SupplierId = supplierId;
        MasterMaterialId = masterMaterialId;
        SupplierSku = supplierSku.Trim();
        SupplierDescription = supplierDescription.Trim();
        PackageQuantity = packageQuantity;
        PackageUnit = packageUnit;
        UnitPrice = unitPrice;
        // LastUpdated is stored as given, with no range check.
        LastUpdated = lastUpdated;
        Availability = NormalizeOptional(availability);
        SupplierUrl = NormalizeOptional(supplierUrl);
    }

    public Guid SupplierMaterialId { get; }
    public Guid SupplierId { get; }
    public Guid MasterMaterialId { get; }
    public string SupplierSku { get; }
    public string SupplierDescription { get; }
    public double PackageQuantity { get; }
    public MaterialUnit PackageUnit { get; }
    public decimal UnitPrice { get; }
    public DateTimeOffset LastUpdated { get; }
    public string? Availability { get; }
    public string? SupplierUrl { get; }

    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

public sealed record MaterialAssemblyDefinition
{
    public MaterialAssemblyDefinition(
        Guid assemblyId,
        string assemblyName,
        string category,
        string description)
    {
        if (assemblyId == Guid.Empty)
        {
            throw new ArgumentException("An assembly identifier is required.", nameof(assemblyId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(assemblyName);
        ArgumentException.ThrowIfNullOrWhiteSpace(category);
        ArgumentException.ThrowIfNullOrWhiteSpace(description);

        AssemblyId = assemblyId;
        AssemblyName = assemblyName.Trim();
        Category = category.Trim();
        Description = description.Trim();
    }

    public Guid AssemblyId { get; }
    public string AssemblyName { get; }
    public string Category { get; }
    public string Description { get; }
}

/// <summary>
/// QuantityFormula is stored as trimmed text and is never parsed or evaluated in this record.
/// </summary>
public sealed record MaterialAssemblyComponent
{
    public MaterialAssemblyComponent(
        Guid assemblyId,
        Guid masterMaterialId,
        string quantityFormula,
        double wasteFactor = 0d)
    {
        if (assemblyId == Guid.Empty)
        {
            throw new ArgumentException("An assembly identifier is required.", nameof(assemblyId));
        }

        if (masterMaterialId == Guid.Empty)
        {
            throw new ArgumentException("A master material identifier is required.", nameof(masterMaterialId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(quantityFormula);

        // The waste factor must lie in the closed range 0 to 1: 0.1 and 1 pass, while 1.5 and
        // -0.01 throw. NaN is rejected by the IsFinite check before the range test.
        if (!double.IsFinite(wasteFactor) || wasteFactor is < 0d or > 1d)
        {
            throw new ArgumentOutOfRangeException(nameof(wasteFactor));
        }

        AssemblyId = assemblyId;
        MasterMaterialId = masterMaterialId;
        QuantityFormula = quantityFormula.Trim();
        WasteFactor = wasteFactor;
    }

    public Guid AssemblyId { get; }
    public Guid MasterMaterialId { get; }
    public string QuantityFormula { get; }
    public double WasteFactor { get; }
}

/// <summary>
/// Holds the definition and the list reference exactly as passed in, with none of the checks the
/// other constructors make.
/// </summary>
public sealed record MaterialAssemblyConversion(
    MaterialAssemblyDefinition Assembly,
    IReadOnlyList<MaterialAssemblyComponent> Components);

public sealed record MasterMaterialSearchCriteria
{
    public string? Query { get; init; }
    public string? Category { get; init; }
    public string? SubCategory { get; init; }
    public MaterialUnit? Unit { get; init; }
    public int Skip { get; init; }
    /// <summary>
    /// With no paging values set, the defaults select the first 100 results (Skip 0, Take 100).
    /// </summary>
    public int Take { get; init; } = 100;

    /// <summary>
    /// Only the paging values are checked. The text filters and Unit may be null, and nothing here
    /// inspects them.
    /// </summary>
    public void Validate()
    {
        if (Skip < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Skip));
        }

        // Take must be between 1 and 1000: 100 and 1000 pass, while 0 and 1001 throw.
        if (Take is <= 0 or > 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(Take));
        }
    }
}
