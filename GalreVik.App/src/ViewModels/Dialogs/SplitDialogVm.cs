/*
 * Picks the quantities of an order's active lines to move to a new order. The dialog closes with
 * a map of line id to quantity (only the lines with a quantity); the caller passes it to
 * IOrderService.SplitAsync, and an empty map or a cancel moves nothing.
 */
using System.Collections.ObjectModel;
using GalreVik.App.Infrastructure;
using GalreVik.Domain.Orders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.ViewModels.Dialogs;

/// <summary>Split an order: how much of each line goes to the new order.</summary>
public sealed partial class SplitDialogVm : DialogVm
{
    public SplitDialogVm(Order order)
    {
        Title = order.Number;
        foreach (var line in order.ActiveItems) Lines.Add(new SplitLineVm(line));
    }

    public ObservableCollection<SplitLineVm> Lines { get; } = [];

    [RelayCommand]
    private void Plus(SplitLineVm line) => line.Quantity = Math.Min(line.Max, line.Quantity + 1);

    [RelayCommand]
    private void Minus(SplitLineVm line) => line.Quantity = Math.Max(0, line.Quantity - 1);

    [RelayCommand]
    private void All(SplitLineVm line) => line.Quantity = line.Max;

    [RelayCommand]
    private void Ok() => Close(Lines.Where(l => l.Quantity > 0).ToDictionary(l => l.Line.Id, l => l.Quantity));
}

/// <summary>One order line and the quantity of it to move.</summary>
public sealed partial class SplitLineVm(OrderItem line) : ObservableObject
{
    public OrderItem Line { get; } = line;

    /// <summary>Starts at nothing moved.</summary>
    [ObservableProperty] private decimal _quantity;

    public string Name => Line.DisplayName(Loc.Instance.IsArabic);
    public decimal Max => Line.Quantity;
    public string QuantityText => Fmt.Qty(Line.Quantity);
}
