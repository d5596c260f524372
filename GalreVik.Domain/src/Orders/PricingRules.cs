/*
 * An immutable record bundling decimal places, tax switches, the default tax rate and the
 * cash-rounding step used for pricing.
 */
namespace GalreVik.Domain.Orders;

public sealed record PricingRules(
    int Decimals,
    bool TaxEnabled,
    decimal DefaultTaxRate,
    bool PricesIncludeTax,
    bool TaxServiceCharge,
    bool TaxDeliveryFee,
    decimal CashRoundingStep);
