/*
 * Carries the discount chosen for an order back from its dialog.
 */
using GalreVik.Domain.Orders;

namespace GalreVik.App.ViewModels.Dialogs;

public sealed record DiscountResult(DiscountInfo Discount);
