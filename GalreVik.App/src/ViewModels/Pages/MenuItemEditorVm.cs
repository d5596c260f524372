/*
 * Loads a menu item into an editable form and writes the form back when the user saves.
 * CreateAsync is the only way to build the dialog. It clones the item and fetches
 * categories, stations, printers and modifier groups. It then fills Form with typed fields,
 * keeping a handle to each in a private field, and adds the variant rows, group check boxes and
 * image name. While the dialog is open, the commands change the variant list and the image choice.
 * Save validates the form, copies every field back onto the held item, imports a newly picked
 * image, and asks the menu service to persist the item before closing with true.
 */
using System.Collections.ObjectModel;
using System.Windows;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Printing;
using GalreVik.Domain.Menu;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace GalreVik.App.ViewModels.Pages;

public sealed partial class MenuItemEditorVm : DialogVm
{
    /// <summary>
    /// The item that the form reads from and that Save writes into; it is the clone made
    /// in CreateAsync.
    /// </summary>
    private readonly MenuItem _item;
    private readonly GalreVik.Application.Menu.IMenuService _menu;
    public FormVm Form { get; } = new();

    /// <summary>
    /// Stored image name of the item; RemoveImage clears it, and Save keeps it as it is when no new
    /// file was picked.
    /// </summary>
    [ObservableProperty] private string? _imageFile;
    /// <summary>
    /// Local path picked in ChooseImage; when it is set, Save imports that file and uses the result
    /// instead of ImageFile.
    /// </summary>
    [ObservableProperty] private string? _newImagePath;

    public ObservableCollection<VariantRowVm> Variants { get; } = new();
    public ObservableCollection<CheckOption> Groups { get; } = new();

    /// <summary>
    /// Field handles are assigned only in CreateAsync after construction, so Save must not run
    /// before CreateAsync finishes.
    /// </summary>
    private TextFieldVm _nameEn = null!, _nameAr = null!, _sku = null!, _barcode = null!, _descEn = null!, _descAr = null!, _color = null!;
    private NumberFieldVm _price = null!, _cost = null!, _tax = null!, _prep = null!, _order = null!;
    private ChoiceFieldVm _category = null!, _station = null!, _printer = null!;
    private BoolFieldVm _active = null!, _taxable = null!, _openPrice = null!, _outOfStock = null!;

    private MenuItemEditorVm(MenuItem item, GalreVik.Application.Menu.IMenuService menu)
    {
        _item = item;
        _menu = menu;
        // An item with both names blank counts as new: empty NameEn and NameAr give the
        // Menu.AddItem title, while an item with only an Arabic name gets Menu.EditItem.
        Title = L.T(item.NameEn.Length == 0 && item.NameAr.Length == 0 ? "Menu.AddItem" : "Menu.EditItem");
    }

    public override double DialogWidth => 920;

    public static async Task<MenuItemEditorVm> CreateAsync(MenuItem item)
    {
        var services = Ui.Services;
        var menu = services.GetRequiredService<GalreVik.Application.Menu.IMenuService>();
        var vm = new MenuItemEditorVm(CloneItem(item), menu);

        // Every lookup is awaited in turn before any field is built, so the form is complete when
        // the dialog is returned.
        var categories = await menu.GetCategoriesAsync();
        var stations = await menu.GetStationsAsync();
        var printers = await Choices.PrintersAsync(services.GetRequiredService<IHardwareConfigService>(), includeNone: true);
        var groups = await menu.GetModifierGroupsAsync();
        var i = vm._item;

        var form = vm.Form;
        vm._nameEn = form.Add(new TextFieldVm { Label = Loc.Instance.T("Common.NameEn"), Value = i.NameEn, LeftToRight = true });
        vm._nameAr = form.Add(new TextFieldVm { Label = Loc.Instance.T("Common.NameAr"), Value = i.NameAr });
        // Inactive categories are left out unless the item already belongs to one, so an existing
        // item keeps its selection; an item with the default id preselects the first category, or
        // nothing when there are none.
        vm._category = form.Add(new ChoiceFieldVm { Label = Loc.Instance.T("Col.Category"), Required = true })
            .With(Choices.Bilingual(categories.Where(c => c.IsActive || c.Id == i.CategoryId), c => c.Id), i.CategoryId == default ? categories.FirstOrDefault()?.Id : i.CategoryId);
        // Price shows blank only when it is zero and the English name is empty, so a new item
        // starts empty while a saved free item shows a formatted zero.
        vm._price = form.Add(new NumberFieldVm { Label = Loc.Instance.T("Col.Price"), Required = true, Text = i.Price == 0 && i.NameEn.Length == 0 ? "" : Fmt.Number(i.Price), IsMoney = true });
        vm._sku = form.Add(new TextFieldVm { Label = Loc.Instance.T("Col.Sku"), Value = i.Sku ?? "", LeftToRight = true });
        vm._barcode = form.Add(new TextFieldVm { Label = Loc.Instance.T("Col.Barcode"), Value = i.Barcode ?? "", LeftToRight = true });
        // A zero cost, zero prep minutes and a null tax rate all show as blank, whereas the
        // display order is always shown as a number.
        vm._cost = form.Add(new NumberFieldVm { Label = Loc.Instance.T("Menu.ManualCost"), Hint = Loc.Instance.T("Menu.ManualCostHint"), Text = i.Cost == 0 ? "" : Fmt.Number(i.Cost) });
        vm._prep = form.Add(new NumberFieldVm { Label = Loc.Instance.T("Menu.PrepMinutes"), Decimals = 0, Max = 600, Text = i.PreparationMinutes == 0 ? "" : i.PreparationMinutes.ToString() });
        // The leading null option stands for taking the station from the category; only active
        // stations follow it.
        vm._station = form.Add(new ChoiceFieldVm { Label = Loc.Instance.T("Menu.Station") })
            .With([new Option(null, Loc.Instance.T("Menu.StationFromCategory")), .. Choices.Bilingual(stations.Where(s => s.IsActive), s => s.Id)], i.KitchenStationId);
        vm._printer = form.Add(new ChoiceFieldVm { Label = Loc.Instance.T("Menu.Printer") }).With(printers, i.PrinterId);
        vm._taxable = form.Add(new BoolFieldVm { Label = Loc.Instance.T("Menu.Taxable"), Value = i.IsTaxable });
        vm._tax = form.Add(new NumberFieldVm { Label = Loc.Instance.T("Menu.TaxRate"), Hint = Loc.Instance.T("Menu.TaxRateHint"), Text = i.TaxRate is { } r ? Fmt.Number(r) : "", Max = 100, Decimals = 2 });
        vm._order = form.Add(new NumberFieldVm { Label = Loc.Instance.T("Common.DisplayOrder"), Decimals = 0, Min = 0, Max = 9999, Text = i.DisplayOrder.ToString() });
        vm._color = form.Add(new TextFieldVm { Label = Loc.Instance.T("Common.Color"), Hint = "#E0752D", Value = i.Color ?? "", LeftToRight = true });
        vm._descEn = form.Add(new TextFieldVm { Label = Loc.Instance.T("Menu.DescriptionEn"), Value = i.DescriptionEn ?? "", LeftToRight = true, MaxLength = 500 });
        vm._descAr = form.Add(new TextFieldVm { Label = Loc.Instance.T("Menu.DescriptionAr"), Value = i.DescriptionAr ?? "", MaxLength = 500 });
        vm._openPrice = form.Add(new BoolFieldVm { Label = Loc.Instance.T("Menu.OpenPrice"), Value = i.OpenPrice });
        vm._outOfStock = form.Add(new BoolFieldVm { Label = Loc.Instance.T("Menu.OutOfStock"), Value = i.IsOutOfStock });
        vm._active = form.Add(new BoolFieldVm { Label = Loc.Instance.T("Common.Active"), Value = i.IsActive });

        foreach (var v in i.Variants) vm.Variants.Add(new VariantRowVm(v));
        // Active groups are listed, plus any inactive group the item already uses; each is checked
        // when its id is in ModifierGroupIds.
        foreach (var g in groups.Where(g => g.IsActive || i.ModifierGroupIds.Contains(g.Id)))
            vm.Groups.Add(new CheckOption(g.Id, Loc.Instance.Name(g.NameEn, g.NameAr), i.ModifierGroupIds.Contains(g.Id)));

        vm.ImageFile = i.ImageFile;
        return vm;
    }

    private static MenuItem CloneItem(MenuItem item) => GalreVik.Application.Common.Json.Clone(item);

    /// <summary>
    /// Only a row added to an empty list is marked default: the first click gives IsDefault true
    /// and later clicks give false.
    /// </summary>
    [RelayCommand]
    private void AddVariant() => Variants.Add(new VariantRowVm(new ItemVariant { IsActive = true, IsDefault = Variants.Count == 0 }));

    [RelayCommand]
    private void RemoveVariant(VariantRowVm row) => Variants.Remove(row);

    [RelayCommand]
    private void ChooseImage()
    {
        // Cancelling the dialog leaves NewImagePath unchanged.
        var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dialog.ShowDialog() == true) NewImagePath = dialog.FileName;
    }

    /// <summary>
    /// Clearing both values means Save stores a null image name.
    /// </summary>
    [RelayCommand]
    private void RemoveImage() => (NewImagePath, ImageFile) = (null, null);

    /// <summary>
    /// Clears any earlier error, then stops if form validation fails or if both names are blank,
    /// putting the message on the English name field.
    /// </summary>
    [RelayCommand]
    private async Task Save()
    {
        Error = null;
        if (!Form.Validate()) return;
        if (string.IsNullOrWhiteSpace(_nameEn.Value) && string.IsNullOrWhiteSpace(_nameAr.Value))
        { _nameEn.Error = L.T("Val.NameRequired"); return; }

        try
        {
            // Every field of the held item is overwritten from the form; the int casts drop any
            // fraction, and variants and group ids are replaced by new lists.
            IsBusy = true;
            var i = _item;
            i.NameEn = _nameEn.Value.Trim(); i.NameAr = _nameAr.Value.Trim();
            i.CategoryId = _category.Get<Guid>();
            i.Price = _price.Value;
            i.Sku = _sku.Trimmed; i.Barcode = _barcode.Trimmed;
            i.Cost = _cost.Value; i.PreparationMinutes = (int)_prep.Value;
            i.KitchenStationId = _station.Get<Guid?>();
            i.PrinterId = _printer.Get<Guid?>();
            i.IsTaxable = _taxable.Value; i.TaxRate = _tax.NullableValue; i.DisplayOrder = (int)_order.Value;
            i.Color = _color.Trimmed; i.DescriptionEn = _descEn.Trimmed; i.DescriptionAr = _descAr.Trimmed;
            i.OpenPrice = _openPrice.Value; i.IsOutOfStock = _outOfStock.Value; i.IsActive = _active.Value;
            i.Variants = Variants.Select(v => v.ToVariant()).ToList();
            i.ModifierGroupIds = Groups.Where(g => g.IsChecked).Select(g => (Guid)g.Value!).ToList();
            // The image is imported before the save call. If either call throws, the error is
            // shown, the dialog stays open and NewImagePath is still set, so a retry imports the
            // file again.
            i.ImageFile = NewImagePath is { } src ? await _menu.ImportImageAsync(src) : ImageFile;

            await _menu.SaveItemAsync(i);
            // Close(true) is reached only after SaveItemAsync completes without throwing.
            Close(true);
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
        finally { IsBusy = false; }
    }
}
