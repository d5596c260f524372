/*
 * Point-of-sale behaviour: the order types offered, business-day start, service charge and
 * delivery fee, shift and stock rules, what happens on payment, screen timings, and the editable
 * reason and category lists. All four order types start enabled, because an order of a type not in
 * EnabledOrderTypes is refused. Stock may go negative by default, so a payment is not refused
 * before any stock has been entered. Each list starts with the one entry "other", the code the
 * reason prompt gives a typed reason, since the prompt returns no reason from an empty list.
 */
using GalreVik.Domain.Common;
using GalreVik.Domain.Orders;

namespace GalreVik.Domain.Settings;

public sealed class PosSettings : ISettingsSection
{
    public List<OrderType> EnabledOrderTypes { get; set; } = [.. Enum.GetValues<OrderType>()];
    public OrderType DefaultOrderType { get; set; } = OrderType.DineIn;
    /// <summary>Hour (0–12) at which the business date rolls over; 0 keeps the calendar date.</summary>
    public int BusinessDayStartHour { get; set; }
    /// <summary>Percent, dine-in orders only.</summary>
    public decimal ServiceChargePercent { get; set; }
    public decimal DefaultDeliveryFee { get; set; }
    /// <summary>A shift close whose absolute variance exceeds this needs shift.approve_variance.</summary>
    public decimal ShiftVarianceThreshold { get; set; }
    /// <summary>When false only the opener, or a holder of shift.approve_variance, closes a shift.</summary>
    public bool ShiftSharedByUsers { get; set; }
    public bool RequireOpenShift { get; set; } = true;
    public bool AllowNegativeStock { get; set; } = true;
    public bool DeductStockOnPayment { get; set; } = true;
    public bool AuthorizeRemovingUnsentItems { get; set; }
    public bool VoidedSentItemsAsWaste { get; set; } = true;
    public bool SendUnsentItemsOnPayment { get; set; } = true;
    public bool AutoCompleteKitchenOnPayment { get; set; }
    public bool PrintReceiptAfterPayment { get; set; } = true;
    public bool PrintKitchenTicketsOnSend { get; set; } = true;
    public bool ReturnRefundsToStockByDefault { get; set; }
    public bool ShowItemImages { get; set; } = true;
    /// <summary>Shows the second-screen customer window.</summary>
    public bool CustomerDisplay { get; set; }
    /// <summary>Idle minutes before the session locks; 0 never locks.</summary>
    public int AutoLockMinutes { get; set; }
    public int KitchenWarnMinutes { get; set; } = 10;
    public int KitchenLateMinutes { get; set; } = 20;
    public int ExpiryAlertDays { get; set; } = 3;
    public TableAfterPayment TableAfterPayment { get; set; } = TableAfterPayment.Cleaning;

    public List<LocalText> VoidReasons { get; set; } = Other();
    public List<LocalText> RefundReasons { get; set; } = Other();
    public List<LocalText> DiscountReasons { get; set; } = Other();
    /// <summary>Waste records keep the Code; reports look the name up here.</summary>
    public List<LocalText> WasteReasons { get; set; } = Other();
    public List<LocalText> ExpenseCategories { get; set; } = Other();
    public List<LocalText> CashReasons { get; set; } = Other();

    private static List<LocalText> Other() => [new("other", "Other", "أخرى")];
}
