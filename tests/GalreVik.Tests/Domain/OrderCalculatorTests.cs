/*
 * Order totals under PricingRules: line and order discounts, the order discount spread over the
 * lines, service charge, delivery fee, tax added or included, cash rounding, and refunds of part
 * of a line.
 */
using GalreVik.Domain.Orders;

namespace GalreVik.Tests.Domain;

public sealed class OrderCalculatorTests
{
    /// <summary>
    /// Only the inclusive flag and the cash step change between tests; every other rule argument is
    /// the same each time.
    /// </summary>
    private static PricingRules Rules(bool inclusive, decimal step = 0) => new(3, true, 5, inclusive, true, true, step);

    // Burger 1.750 with cheese 0.150 ×2, 2 of them, 10 % off (taxed at 5 %); 3 colas at 0.350
    // (untaxed); a voided line; 0.500 off the order; 10 % service; delivery fee 0.500.
    private static Order NewOrder() => new()
    {
        ServiceChargePercent = 10,
        DeliveryFee = 0.500m,
        Discount = new DiscountInfo { Kind = DiscountKind.Amount, Value = 0.500m },
        Items =
        [
            new OrderItem
            {
                // Gross is (1.750 + 2 × 0.150) × 2 = 4.100, and 10 % off is 0.410; the colas give
                // 1.050, and the voided line is left out, so the subtotal is 5.150.
                UnitPrice = 1.750m, Quantity = 2, TaxRate = 5,
                Modifiers = [new OrderItemModifier { UnitPrice = 0.150m, Quantity = 2 }],
                Discount = new DiscountInfo { Kind = DiscountKind.Percent, Value = 10 },
            },
            new OrderItem { UnitPrice = 0.350m, Quantity = 3 },
            new OrderItem { UnitPrice = 5m, Quantity = 1, TaxRate = 5, Status = OrderLineStatus.Voided },
        ],
    };

    /// <summary>
    /// Exclusive tax 0.211 is the burger's 0.165 plus delivery 0.025 plus 0.021, which is 5 % of
    /// the 0.424 service charge; the total is 5.150 − 0.410 − 0.500 + 0.424 + 0.500 + 0.211 =
    /// 5.375, and a 0.050 step lifts it to 5.400 with 0.025 rounding. The inclusive total leaves
    /// the tax out, giving 5.164.
    /// </summary>
    [Theory]
    [InlineData(false, 0, 0.211, 5.375, 0)]
    [InlineData(false, 0.050, 0.211, 5.400, 0.025)]
    [InlineData(true, 0, 0.201, 5.164, 0)]
    public void Totals_add_up(bool inclusive, decimal step, decimal tax, decimal total, decimal rounding)
    {
        var order = NewOrder();
        OrderCalculator.Recalculate(order, Rules(inclusive, step));

        Assert.Equal(5.150m, order.Subtotal);
        Assert.Equal(0.410m, order.ItemDiscountTotal);
        Assert.Equal(0.500m, order.OrderDiscountTotal);
        // 10 % of 5.150 − 0.410 − 0.500 = 4.240.
        Assert.Equal(0.424m, order.ServiceCharge);
        // The inclusive value matches 0.500 × 5 / 105 ≈ 0.0238, rounded to 0.024.
        Assert.Equal(inclusive ? 0.024m : 0.025m, order.DeliveryTax);
        Assert.Equal(tax, order.Tax);
        Assert.Equal(rounding, order.RoundingAdjustment);
        Assert.Equal(total, order.Total);
        // The identity must hold in both modes; tax is added only when exclusive, because
        // inclusive tax already sits inside the amounts.
        Assert.Equal(order.Total, order.Subtotal - order.ItemDiscountTotal - order.OrderDiscountTotal + order.ServiceCharge
                                  + order.DeliveryFee + (inclusive ? 0 : order.Tax) + order.RoundingAdjustment);
    }

    [Fact]
    public void Lines_carry_their_discounts_and_share()
    {
        var order = NewOrder();
        OrderCalculator.Recalculate(order, Rules(false));
        var (burger, cola, voided) = (order.Items[0], order.Items[1], order.Items[2]);

        // The order's 0.500 splits over the nets 3.690 and 1.050 into 0.389 and 0.111, as in the
        // Allocate case of MoneyTests; the burger's net 3.301 at 5 % gives 0.165 tax and a line
        // total of 3.466.
        Assert.Equal((4.100m, 0.410m, 0.389m, 3.301m, 0.165m, 3.466m),
            (burger.GrossAmount, burger.ItemDiscountAmount, burger.OrderDiscountShare, burger.NetAmount, burger.TaxAmount, burger.LineTotal));
        Assert.Equal((0.111m, 0.939m, 0m), (cola.OrderDiscountShare, cola.NetAmount, cola.TaxAmount));
        Assert.Equal(0m, voided.OrderDiscountShare);
        // The computed amounts are written back onto both discount objects.
        Assert.Equal(0.410m, burger.Discount!.Amount);
        Assert.Equal(0.500m, order.Discount!.Amount);
    }

    [Fact]
    public void Refund_apportions_the_line_total_and_tax()
    {
        var order = NewOrder();
        OrderCalculator.Recalculate(order, Rules(false));
        // Refunding 1 of the 2 burgers returns half of 3.466 and half of 0.165, that is 0.0825
        // rounded away to 0.083; refunding both returns the whole line.
        Assert.Equal((1.733m, 0.083m), OrderCalculator.RefundAmount(order.Items[0], 1, 3));
        Assert.Equal((3.466m, 0.165m), OrderCalculator.RefundAmount(order.Items[0], 2, 3));
    }

    /// <summary>
    /// The amount is capped at the base (2.5 on 2 gives 2) but the percent is not (125); 1.2345 is
    /// rounded to 1.235 while the percent, 12.345, comes from the unrounded value; a zero base
    /// gives zero for both.
    /// </summary>
    [Theory]
    [InlineData(DiscountKind.Percent, 12.5, 45, 5.625, 12.5)]
    [InlineData(DiscountKind.Amount, 5, 40, 5, 12.5)]
    [InlineData(DiscountKind.Amount, 1.2345, 10, 1.235, 12.345)]
    [InlineData(DiscountKind.Amount, 2.5, 2, 2, 125)]
    [InlineData(DiscountKind.Amount, 1, 0, 0, 0)]
    public void Discount_amount_and_percent(DiscountKind kind, decimal value, decimal baseAmount, decimal amount, decimal percent)
    {
        var discount = new DiscountInfo { Kind = kind, Value = value };
        Assert.Equal(amount, OrderCalculator.DiscountAmount(discount, baseAmount, 3));
        Assert.Equal(percent, OrderCalculator.DiscountPercent(discount, baseAmount));
    }
}
