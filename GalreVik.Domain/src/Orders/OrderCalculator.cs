/*
 * Computes an order's money: each line's gross, item discount, share of the order discount, net,
 * tax and line total, and the order's subtotal, discounts, service charge, delivery tax, tax, cash
 * rounding and total. Only active lines count towards the order. The service charge is a percent of
 * the lines' net. With tax-inclusive prices the tax is the part already inside the net amounts, the
 * service charge and the delivery fee; otherwise it is added on top of them. The service charge and
 * the delivery fee are taxed at the default rate, and only when their switch is on. Also gives a
 * discount's money amount and percent, and the amount and tax a refund of part of a line returns.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Orders;

public static class OrderCalculator
{
    /// <summary>Rewrites every computed amount of the order and its lines under <paramref name="rules"/>.</summary>
    public static void Recalculate(Order order, PricingRules rules)
    {
        var d = rules.Decimals;
        var inclusive = rules.PricesIncludeTax;
        foreach (var line in order.Items)
        {
            line.GrossAmount = Money.Round(line.UnitTotal * line.Quantity, d);
            line.ItemDiscountAmount = line.Discount is null ? 0 : line.Discount.Amount = DiscountAmount(line.Discount, line.GrossAmount, d);
            line.OrderDiscountShare = 0;
        }

        // The order discount works on the lines after their own discounts and is spread over them
        // in proportion, so the shares add up to it exactly.
        var active = order.ActiveItems.ToList();
        var bases = active.Select(l => l.GrossAmount - l.ItemDiscountAmount).ToList();
        order.OrderDiscountTotal = order.Discount is null ? 0 : order.Discount.Amount = DiscountAmount(order.Discount, bases.Sum(), d);
        var shares = Money.Allocate(order.OrderDiscountTotal, bases, d);
        for (var i = 0; i < active.Count; i++) active[i].OrderDiscountShare = shares[i];

        foreach (var line in order.Items)
        {
            line.NetAmount = line.GrossAmount - line.ItemDiscountAmount - line.OrderDiscountShare;
            line.TaxAmount = TaxOf(line.NetAmount, rules.TaxEnabled ? line.TaxRate : 0, inclusive, d);
            line.LineTotal = line.NetAmount + (inclusive ? 0 : line.TaxAmount);
        }

        var net = active.Sum(l => l.NetAmount);
        var rate = rules.TaxEnabled ? rules.DefaultTaxRate : 0;
        order.Subtotal = active.Sum(l => l.GrossAmount);
        order.ItemDiscountTotal = active.Sum(l => l.ItemDiscountAmount);
        order.ServiceCharge = Money.Percent(net, order.ServiceChargePercent, d);
        order.DeliveryTax = rules.TaxDeliveryFee ? TaxOf(order.DeliveryFee, rate, inclusive, d) : 0;
        order.Tax = active.Sum(l => l.TaxAmount) + order.DeliveryTax
                    + (rules.TaxServiceCharge ? TaxOf(order.ServiceCharge, rate, inclusive, d) : 0);
        order.TaxInclusive = inclusive;

        // Cash rounding moves the total to the step; the difference is kept as its own figure.
        var total = net + order.ServiceCharge + order.DeliveryFee + (inclusive ? 0 : order.Tax);
        order.Total = Money.RoundToStep(total, rules.CashRoundingStep);
        order.RoundingAdjustment = order.Total - total;
    }

    /// <summary>
    /// The discount as a percent of <paramref name="baseAmount"/>: the value of a percent discount, or
    /// the amount over the base (0 when the base is 0).
    /// </summary>
    public static decimal DiscountPercent(DiscountInfo discount, decimal baseAmount)
        => discount.Kind == DiscountKind.Percent ? discount.Value : baseAmount == 0 ? 0 : discount.Value * 100 / baseAmount;

    /// <summary>The discount's money amount on <paramref name="baseAmount"/>, rounded, and never above the base.</summary>
    public static decimal DiscountAmount(DiscountInfo discount, decimal baseAmount, int decimals)
        => Math.Min(baseAmount, discount.Kind == DiscountKind.Percent
            ? Money.Percent(baseAmount, discount.Value, decimals)
            : Money.Round(discount.Value, decimals));

    /// <summary>
    /// The line total and line tax apportioned to <paramref name="quantity"/> of the line's units, each
    /// rounded. For example, 1 of 3 units with a line total of 3.150 returns 1.050.
    /// </summary>
    public static (decimal Amount, decimal Tax) RefundAmount(OrderItem line, decimal quantity, int decimals)
        => (Money.Round(line.LineTotal * quantity / line.Quantity, decimals),
            Money.Round(line.TaxAmount * quantity / line.Quantity, decimals));

    private static decimal TaxOf(decimal amount, decimal rate, bool inclusive, int decimals)
        => rate <= 0 ? 0 : inclusive ? Money.Round(amount * rate / (100 + rate), decimals) : Money.Percent(amount, rate, decimals);
}
