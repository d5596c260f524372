/*
 * Loads the table map and the areas in the background when the dialog is created and groups the
 * tables under their areas. A pick closes the dialog with the table's id only when that table can
 * take a new order; otherwise it shows why not.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Tables;
using GalreVik.Domain.Common;
using GalreVik.Domain.Tables;

namespace GalreVik.App.ViewModels.Dialogs;

public sealed class AreaChoiceVm
{
    public AreaChoiceVm(string name)
    {
        Name = name;
        Tables = new ObservableCollection<TableChoiceVm>();
    }

    public string Name { get; }
    public ObservableCollection<TableChoiceVm> Tables { get; }
}

public sealed class TableChoiceVm
{
    /// <summary>
    /// Kept for its Order, which Available checks.
    /// </summary>
    private readonly TableView _view;

    public TableChoiceVm(TableView view)
    {
        _view = view;
        Table = view.Table;
    }

    public DiningTable Table { get; }
    public string Name => Table.Name;
    public string Status => Loc.Instance.Enum(Table.Status);
    /// <summary>
    /// Gives the raw status name, unlike Status, which goes through Loc.
    /// </summary>
    public string StatusKey => Table.Status.ToString();

    /// Available, Reserved or Cleaning and not already carrying an open order.
    public bool Available => Table.Status is TableStatus.Available or TableStatus.Reserved or TableStatus.Cleaning
                              && _view.Order is null;

    public string Seats => Loc.Instance.F("Tables.Seats", Table.Seats);
}

/// <summary>
/// Every table grouped by its area, picked one at a time: a tap hands the
/// table's id back, or explains why it can't be used right now.
/// </summary>
public sealed partial class TablePickerDialogVm : DialogVm
{
    public ObservableCollection<AreaChoiceVm> Areas { get; } = [];

    public TablePickerDialogVm()
    {
        Title = L.T("Pos.ChooseTable");
        // Started without awaiting, so Areas fills after the dialog is shown; load failures end up
        // in Error instead of escaping.
        _ = LoadAsync();
    }

    public override double DialogWidth => 820;

    private async Task LoadAsync()
    {
        try
        {
            var tables = Ui.Services.GetRequiredService<ITableService>();
            var map = await tables.GetMapAsync();
            var areas = await tables.GetAreasAsync();
            foreach (var area in areas)
            {
                var vm = new AreaChoiceVm(L.Name(area.NameEn, area.NameAr));
                // Tables are matched to areas by AreaId. A table whose area isn't in the area list
                // is never shown, and areas with no tables are left out.
                foreach (var t in map.Where(t => t.Table.AreaId == area.Id))
                    vm.Tables.Add(new TableChoiceVm(t));
                if (vm.Tables.Count > 0) Areas.Add(vm);
            }
        }
        catch (Exception ex)
        {
            Error = ViewModelBase.Ui.ErrorText(ex);
        }
    }

    [RelayCommand]
    private void Pick(TableChoiceVm table)
    {
        if (!table.Available)
        {
            // The message carries the table's name and its localized status.
            Error = L.F("Pos.TableNotAvailable", table.Name, table.Status);
            return;
        }
        Close(table.Table.Id);
    }
}
