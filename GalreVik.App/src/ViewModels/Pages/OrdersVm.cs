/*
 * Shows orders as a filterable list page. The date-range filter's callback reloads the list, and
 * FetchAsync turns the filter's dates and chosen status into an OrderQuery. The columns map each
 * Order to display text and, for status and refund, a style tag. Selected orders get a Details
 * action, plus an open-at-till action only when the user holds "pos.view".
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Orders;
using GalreVik.Application.Security;
using GalreVik.Domain.Orders;

namespace GalreVik.App.ViewModels.Pages;

public sealed class OrdersVm : ListPageVm<Order>
{
    private readonly IOrderService _orders;

    public OrdersVm(IOrderService orders, IAuthorizationService authz)
    {
        _orders = orders;

        Filter = new DateRangeFilterVm(() => LoadAsync());
        // The first status option has a null value, so FetchAsync passes a null Status and the
        // search is not narrowed by status.
        Filter.Statuses.Add(new Option(null, L.T("Common.All")));
        foreach (var s in Enum.GetValues<OrderStatus>())
            Filter.Statuses.Add(new Option(s, L.Enum(s)));
        Filter.Status = Filter.Statuses[0];

        Columns.Add(Col("Col.Number", o => o.Number, 120, mono: true));
        Columns.Add(Col("Col.Queue", o => "#" + o.QueueNumber, 70));
        Columns.Add(Col("Col.DateTime", o => Fmt.DateTime(o.CreatedAt), 140));
        Columns.Add(Col("Col.OrderType", o => L.Enum(o.Type), 100));
        // The table label wins over the customer name, and the cell is empty when both are null.
        Columns.Add(Col("Col.TableCustomer", o => o.TableLabel ?? o.CustomerName ?? "", 0, star: true));
        Columns.Add(Col("Col.Cashier", o => o.CashierName, 130));
        Columns.Add(Col("Col.Total", o => Fmt.Money(o.Total), 100, align: CellAlign.End));
        // Paid is tagged "Ok", Open "Info" and Held "Warn". Every other status,
        // such as Cancelled or Voided, is tagged "Bad".
        Columns.Add(Col("Col.Status", o => L.Enum(o.Status), 110, badge: o => o.Status switch
        {
            OrderStatus.Paid => "Ok",
            OrderStatus.Open => "Info",
            OrderStatus.Held => "Warn",
            _ => "Bad",
        }));
        // Orders with RefundState.None get an empty cell and a null tag.
        Columns.Add(Col("Col.Refund", o => o.RefundState == RefundState.None ? "" : L.Enum(o.RefundState), 110,
            badge: o => o.RefundState == RefundState.None ? null : "Purple"));

        SelectionAction("Orders.Details", "\uE8A5", o => Ui.ShowAsync(new OrderDetailsDialogVm(o.Id)));
        // For an order whose IsEditable is false, the action returns a completed task without
        // navigating.
        if (authz.Has("pos.view"))
            SelectionAction("Orders.OpenInPos", "\uE7BF", o => o.IsEditable
                ? Ui.NavigateAsync("pos", new PosOpenOrder(o.Id)) : Task.CompletedTask);
    }

    public override string TitleKey => "Nav.Orders";
    public DateRangeFilterVm Filter { get; }
    public override object FilterContent => Filter;

    /// <summary>
    /// The `as OrderStatus?` cast gives null for the "all" option's null value.
    /// </summary>
    protected override async Task<IEnumerable<Order>> FetchAsync()
        => await _orders.SearchAsync(new OrderQuery
        {
            From = Filter.FromDate,
            To = Filter.ToDate,
            Status = Filter.Status?.Value as OrderStatus?,
        });

    protected override bool IsMuted(Order item) => item.Status is OrderStatus.Cancelled or OrderStatus.Voided;

    /// <summary>
    /// Editing a row opens the same details dialog as the Details action.
    /// </summary>
    protected override Task EditAsync(Order item) => Ui.ShowAsync(new OrderDetailsDialogVm(item.Id));
}
