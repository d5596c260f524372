/*
 * Collects item lines and books them through the inventory service as one manual entry or one
 * transfer. The dialog must be built with CreateAsync, which sets the kind and title, loads every
 * item including inactive ones, and seeds one empty line. Every line added later shares that same
 * item list. Save skips lines with no item chosen and stops at the first bad quantity. It then
 * calls the service that matches Kind and closes with true only when that call succeeds; any
 * exception becomes the dialog's error text.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Inventory;
using GalreVik.Domain.Common;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Orders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>Many stock lines moved as one traceable movement.</summary>
public sealed partial class StockMoveDialogVm : DialogVm
{
    private IReadOnlyList<InventoryItem> _items = [];

    /// <summary>The movement lines.</summary>
    public ObservableCollection<MoveLineVm> Lines { get; } = new();

    public StockMoveKind Kind { get; private init; }

    public static async Task<StockMoveDialogVm> CreateAsync(StockMoveKind kind)
    {
        var vm = new StockMoveDialogVm { Kind = kind, Title = Loc.Instance.T(kind switch
        {
            StockMoveKind.TransferIn => "Inv.TransferIn",
            StockMoveKind.TransferOut => "Inv.TransferOut",
            _ => "Inv.ManualEntry",
        }) };

        // Inactive items are requested too (includeInactive: true), so they can still be picked on a
        // line.
        vm._items = [.. await Ui.Services.GetRequiredService<IInventoryService>()
            .GetItemsAsync(includeInactive: true)];
        vm.Lines.Add(new MoveLineVm(vm._items));
        return vm;
    }

    /// <summary>Transfers need a destination or origin.</summary>
    public bool IsTransfer => Kind != StockMoveKind.Manual;

    /// <summary>A transfer-out leaves at the sending location's cost, not a typed one.</summary>
    public bool ShowCost => Kind != StockMoveKind.TransferOut;

    /// <summary>The quantity sign, where it matters.</summary>
    public string QuantityHint =>
        L.T(Kind == StockMoveKind.Manual ? "Inv.SignedQtyHint" : "Inv.PositiveQtyHint");

    public override double DialogWidth => 820;

    /// <summary>Why it happened.</summary>
    [ObservableProperty] private string _reason = "";

    /// <summary>Where it came from or went to.</summary>
    [ObservableProperty] private string _location = "";

    [RelayCommand]
    private void Add() => Lines.Add(new MoveLineVm(_items));

    [RelayCommand]
    private void Remove(MoveLineVm line) => Lines.Remove(line);

    [RelayCommand]
    private async Task Save()
    {
        // Clears the previous error so a retry does not show a stale message.
        Error = null;

        var lines = new List<StockMoveLine>();
        foreach (var line in Lines.Where(l => l.Item is not null))
        {
            // A quantity that fails to parse or equals zero stops the whole save with an error
            // naming that item, and nothing is sent. The sign is not checked here, so a value such
            // as -3 passes for every kind.
            if (!Fmt.TryParseDecimal(line.Quantity, out var qty) || qty == 0)
            {
                Error = L.F("Val.NumberFor", L.Name(line.Item!.NameEn, line.Item.NameAr));
                return;
            }

            // A blank or unparsable cost becomes null rather than an error; an empty cost field,
            // for example, yields a null cost.
            decimal? cost = Fmt.TryParseDecimal(line.Cost, out var c) ? c : null;
            lines.Add(new StockMoveLine(line.Item!.Id, qty, line.Unit, cost));
        }

        try
        {
            var service = Ui.Services.GetRequiredService<IInventoryService>();
            // A manual entry does not use Location. For a transfer the bool argument is true for
            // TransferIn and false for TransferOut.
            var adjustment = Kind == StockMoveKind.Manual
                ? await service.ManualEntryAsync(lines, Reason)
                : await service.TransferAsync(lines, Kind == StockMoveKind.TransferIn,
                                              Location, Reason);

            Ui.Toast(L.F("Inv.Adjusted", adjustment.Number), ToastKind.Success);
            Close(true);
        }
        catch (Exception ex)
        {
            Error = Ui.ErrorText(ex);
        }
    }
}
