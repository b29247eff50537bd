/*
 * Adds up material, labour and equipment costs over the estimate lines, then applies charges in a
 * fixed order: tax on materials only, markup on all costs plus tax, and profit on the marked-up
 * subtotal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TordaVel.Estimating;

public static class EstimateTotals
{
    public static EstimateTotal Calculate(IEnumerable<EstimateLine> lines, PricingScenario scenario)
    {
        var materialSubtotal = lines.Sum(static line => line.MaterialCost);

        var laborSubtotal = lines.Sum(static line => line.LaborCost);

        var equipmentSubtotal = lines.Sum(static line => line.EquipmentCost);

        var salesTax = materialSubtotal * scenario.SalesTaxRate;

        var costSubtotal = materialSubtotal + laborSubtotal + equipmentSubtotal + salesTax;

        var markup = costSubtotal * scenario.MarkupRate;

        var subtotalForMargin = costSubtotal + markup;

        // Profit is taken as a share of the final price, not of cost: with 1000 and a 0.20 rate,
        // 1000 × 0.2 / 0.8 = 250, and 250 of 1250 is 20%.
        var profitMargin =
            scenario.ProfitMarginRate == decimal.Zero
                ? decimal.Zero
                : subtotalForMargin * scenario.ProfitMarginRate / (decimal.One - scenario.ProfitMarginRate);

        // The total is rounded from the unrounded amounts, so it can differ by a cent from the sum
        // of the rounded parts.
        return new EstimateTotal(
            Round(materialSubtotal),
            Round(laborSubtotal),
            Round(equipmentSubtotal),
            Round(salesTax),
            Round(markup),
            Round(profitMargin),
            Round(subtotalForMargin + profitMargin));
    }

    private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
