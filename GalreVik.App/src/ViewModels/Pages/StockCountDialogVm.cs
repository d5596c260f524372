/*
 * Builds a stock-count dialog with one line per item. The user types the counted quantities as
 * text. Save parses the non-blank entries and keeps only those that differ from the recorded
 * quantity. It sends them with the reason to AdjustAsync in a single call, then closes with true
 * so the caller reloads.
 */
using System.Collections.ObjectModel;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Inventory;
using GalreVik.Domain.Inventory;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>سطر جرد — الكمّية الفعلية بعد العدّ تُدخَل يدويًا وتُقارَن بالرصيد المسجّل.</summary>
public sealed partial class CountLineVm : ObservableObject
{
    public CountLineVm(InventoryItem item)
    {
        Item = item;
        // An empty Counted means the item was not counted, and Save skips it.
        _counted = "";
    }

    public InventoryItem Item { get; }
    public string Name => Loc.Instance.Name(Item.NameEn, Item.NameAr);
    /// <summary>
    /// This reads the quantity the item held when the line was built, so it does not change after
    /// saving.
    /// </summary>
    public string Current => Fmt.Qty(Item.Quantity) + " " + Item.UnitCode;

    [ObservableProperty] private string _counted;
}

/// <summary>جرد المخزون — يُدخل العدّ الفعلي يدويًا ثم يُعدِّل النظام الرصيد تلقائيًا.</summary>
public sealed partial class StockCountDialogVm : DialogVm
{
    /// <summary>
    /// No awaiting happens here; the task is already complete. Lines are sorted by NameEn even when
    /// Name shows the Arabic name.
    /// </summary>
    public static Task<StockCountDialogVm> CreateAsync(IEnumerable<InventoryItem> items)
    {
        var dlg = new StockCountDialogVm { Title = Loc.Instance.T("Inv.StockCount") };
        foreach (var it in items.OrderBy(i => i.NameEn)) dlg.Lines.Add(new CountLineVm(it));
        return Task.FromResult(dlg);
    }

    public ObservableCollection<CountLineVm> Lines { get; } = new();

    [ObservableProperty] private string _reason = "";

    public override double DialogWidth => 720;

    [RelayCommand]
    private async Task Save()
    {
        Error = null;
        var counts = new List<StockCountLine>();
        // The first bad entry stops the save, so nothing is sent. For example, with a recorded
        // quantity of 10, "12" is kept, "10" is dropped and "-1" fails.
        foreach (var l in Lines.Where(l => !string.IsNullOrWhiteSpace(l.Counted)))
        {
            if (!Fmt.TryParseDecimal(l.Counted, out var value) || value < 0)
            { Error = L.F("Val.NumberFor", l.Name); return; }
            // The counted value itself is sent, not the difference.
            if (value != l.Item.Quantity) counts.Add(new StockCountLine(l.Item.Id, value));
        }
        // If every entry is blank or matches its recorded quantity, nothing is saved.
        if (counts.Count == 0) { Error = L.T("Inv.NoChanges"); return; }
        try
        {
            // A failure is shown as Error and the dialog stays open for another try.
            var adj = await Ui.Services.GetRequiredService<IInventoryService>().AdjustAsync(counts, Reason);
            Ui.Toast(L.F("Inv.Adjusted", adj.Number), ToastKind.Success);
            Close(true);
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }
}
