/*
 * A supplier filter choice; All has a null id and the label "All Suppliers".
 */
namespace TordaVel.UI.ViewModels;

public sealed record SupplierFilterOption(Guid? SupplierId, string DisplayName)
{
    public static SupplierFilterOption All { get; } = new(null, "All Suppliers");
}
