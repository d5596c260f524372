/*
 * Wraps a dining table and its optional open order for display, deriving text and flags from both.
 * Position, size and selection are observable copies that can change without touching the wrapped
 * table. Area tabs pair a table area with a localized name and an initially empty collection of
 * table items that the caller fills.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreVik.Application.Tables;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Tables;
using GalreVik.App.Infrastructure;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>صف طاولة واحدة للعرض.</summary>
public sealed partial class TableItemVm : ObservableObject
{
    public TableItemVm(TableView view)
    {
        Table = view.Table;
        Order = view.Order;
        // Geometry is copied once from the table, and later edits change only these properties,
        // not Table.
        _x = Table.X;
        _y = Table.Y;
        _width = Table.Width;
        _height = Table.Height;
    }

    public DiningTable Table { get; }
    public Order? Order { get; }

    public string Name => Table.Name;
    public string StatusKey => Table.Status.ToString();
    public string Status => Loc.Instance.Enum(Table.Status);
    public bool IsRound => Table.Shape == TableShape.Round;
    /// <summary>نصف القطر بالبكسل: نصف أصغر البعدين للطاولة الدائرية، و14 لغيرها.</summary>
    public double Radius => IsRound ? System.Math.Min(Width, Height) / 2 : 14;
    public string Seats => Loc.Instance.F("Tables.Seats", Table.Seats);
    public string? OrderText => Order is null ? null
        : $"{Order.Number.Split('-').Last()} · {Fmt.Money(Order.Total)}";
    public string? Elapsed => Order is null ? null
        : $"{(int)(System.DateTime.Now - Order.CreatedAt).TotalMinutes} {Loc.Instance.T("Common.Min")}";
    /// <summary>
    /// Falls back to the table's waiter when there is no order or the order has no waiter name.
    /// </summary>
    public string? Waiter => Order?.WaiterName ?? Table.WaiterName;
    public string? Guests
    {
        get { var o = Order; return o is not null && o.Guests > 0 ? "👤 " + o.Guests : null; }
    }
    /// <summary>هل الطلب معلّق (شارة تنبيه على الطاولة).</summary>
    public bool Held => Order?.Status == OrderStatus.Held;
    /// <summary>هل المطبخ أنهى الطلب (بانتظار التقديم).</summary>
    public bool KitchenReady => Order?.KitchenState == KitchenState.Ready;
    public string? Note => Table.ReservedFor ?? Table.Notes;

    [ObservableProperty] private double _x;
    [ObservableProperty] private double _y;
    [ObservableProperty] private double _width;
    [ObservableProperty] private double _height;
    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// Radius depends on Width and Height, so it is re-announced when either changes; e.g. a round
    /// 80×60 table gives 30.
    /// </summary>
    partial void OnWidthChanged(double value) => OnPropertyChanged(nameof(Radius));

    partial void OnHeightChanged(double value) => OnPropertyChanged(nameof(Radius));
}

/// <summary>تبويب منطقة.</summary>
public sealed partial class AreaTabVm : ObservableObject
{
    public AreaTabVm(TableArea area)
    {
        Area = area;
        Tables = new ObservableCollection<TableItemVm>();
    }

    public TableArea Area { get; }
    public string Name => Loc.Instance.Name(Area.NameEn, Area.NameAr);
    public ObservableCollection<TableItemVm> Tables { get; }

    [ObservableProperty] private bool _isSelected;
}
