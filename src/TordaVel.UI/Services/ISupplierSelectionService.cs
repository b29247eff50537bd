/*
 * Picks a supplier from the given definitions, starting from the current selection, or returns
 * null.
 */
using TordaVel.Materials;

namespace TordaVel.UI.Services;

public interface ISupplierSelectionService
{
    SupplierSelection? SelectSupplier(IReadOnlyCollection<SupplierDefinition> suppliers, SupplierSelection? currentSelection);
}
