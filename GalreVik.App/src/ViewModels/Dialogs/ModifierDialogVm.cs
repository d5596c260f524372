/*
 * Builds one order line from a menu item. The constructor turns the item's active variants and
 * each group's active options into selectable view models, seeded from the existing line when
 * editing or from defaults otherwise. Any change to an option quantity, the variant, the line
 * quantity or the open price reruns Recalc, which rewrites the total text. Ok checks each group's
 * limits and the open price, then closes with an AddItemRequest that holds only options whose
 * quantity is above zero.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Orders;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Orders;

namespace GalreVik.App.ViewModels.Dialogs;

public sealed class OptionGroupVm : ObservableObject
{
    public OptionGroupVm(ModifierGroup group)
    {
        Group = group;
        Options = new ObservableCollection<OptionVm>();
    }

    public ModifierGroup Group { get; }
    public string Name => Loc.Instance.Name(Group.NameEn, Group.NameAr);
    public ObservableCollection<OptionVm> Options { get; }

    /// <summary>"Required · Choose one · up to 2".</summary>
    public string Rule
    {
        get
        {
            var l = Loc.Instance;
            // A single-choice group always shows "choose one", whatever its maximum; a
            // multiple-choice group with a maximum of 0 gets no limit part.
            var parts = new List<string> { l.T(Group.IsRequired ? "Mod.Required" : "Mod.Optional") };
            if (!Group.AllowMultiple) parts.Add(l.T("Mod.ChooseOne"));
            else if (Group.MaxSelections > 0) parts.Add(l.F("Mod.UpTo", Group.MaxSelections));
            return string.Join(" · ", parts);
        }
    }
}

public sealed partial class VariantVm : ObservableObject
{
    public VariantVm(ItemVariant variant) => Variant = variant;

    public ItemVariant Variant { get; }
    public string Name => Loc.Instance.Name(Variant.NameEn, Variant.NameAr);
    public string Price => Fmt.Money(Variant.Price);

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// The sizes & modifiers picker: header, variants, option groups with their
/// options, and a footer with the line quantity, notes and running total.
/// </summary>
public sealed partial class ModifierDialogVm : DialogVm
{
    private readonly MenuItem _item;

    public ModifierDialogVm(MenuItem item, IReadOnlyList<ModifierGroup> groups, OrderItem? existing)
    {
        _item = item;
        Title = L.Name(item.NameEn, item.NameAr);
        IsEdit = existing is not null;

        foreach (var v in item.Variants.Where(v => v.IsActive))
            Variants.Add(new VariantVm(v));
        // Editing keeps the line's variant and a new line takes the active default. If neither
        // matches an active variant, the first active one is selected, so a variant is always
        // chosen when any exists.
        var wanted = existing?.VariantId
                     ?? item.Variants.FirstOrDefault(v => v.IsDefault && v.IsActive)?.Id;
        foreach (var v in Variants) v.IsSelected = v.Variant.Id == wanted;
        if (Variants.Count > 0 && !Variants.Any(v => v.IsSelected))
            Variants[0].IsSelected = true;

        foreach (var group in groups)
        {
            var g = new OptionGroupVm(group);
            foreach (var option in group.Options.Where(o => o.IsActive))
            {
                // New lines start default options at 1 and the rest at 0; edited lines restore
                // each option's saved quantity, or 0 if it wasn't on the line.
                var qty = existing is null
                    ? option.IsDefault ? 1m : 0m
                    : existing.Modifiers.FirstOrDefault(m => m.OptionId == option.Id)?.Quantity ?? 0m;
                var vm = new OptionVm(group, option, qty);
                // Any option property change reprices, so Toggle, More and Less need no explicit
                // Recalc.
                vm.PropertyChanged += (_, _) => Recalc();
                g.Options.Add(vm);
            }
            Groups.Add(g);
        }

        // Open pricing is offered only when adding a line, never when editing one.
        IsOpenPrice = item.OpenPrice && !IsEdit;
        Quantity = existing?.Quantity ?? 1m;
        Notes = existing?.Notes ?? "";
        // This call is needed because assigning the default quantity of 1 raises no change, so it
        // wouldn't trigger Recalc.
        Recalc();
    }

    public bool IsEdit { get; }
    public bool IsOpenPrice { get; }
    public ObservableCollection<VariantVm> Variants { get; } = [];
    public ObservableCollection<OptionGroupVm> Groups { get; } = [];
    public bool HasVariants => Variants.Count > 1;

    public override double DialogWidth => 760;

    [ObservableProperty]
    private decimal _quantity = 1m;

    [ObservableProperty]
    private string _notes = "";

    [ObservableProperty]
    private string _openPrice = "";

    [ObservableProperty]
    private string _totalText = "";

    partial void OnQuantityChanged(decimal value) => Recalc();
    partial void OnOpenPriceChanged(string value) => Recalc();

    private void Recalc()
    {
        // An unparsable open price counts as 0 here, and Ok rejects it later. With no selected
        // variant, the item's own price is used. Modifier prices are multiplied by the line
        // quantity too: a variant at 10, one option at 2 and two at 1.5 give (10 + 5) × 2 = 30 for
        // quantity 2.
        var basePrice = IsOpenPrice
            ? (Fmt.TryParseDecimal(OpenPrice, out var o) ? o : 0m)
            : (Variants.FirstOrDefault(v => v.IsSelected)?.Variant.Price ?? _item.Price);
        var mods = Groups.SelectMany(g => g.Options).Sum(o => o.Option.Price * o.Quantity);
        TotalText = Fmt.MoneySymbol((basePrice + mods) * Quantity);
    }

    [RelayCommand]
    private void SelectVariant(VariantVm variant)
    {
        // The constructor's handlers don't observe variant selection, so the total is recalculated
        // here.
        foreach (var v in Variants) v.IsSelected = v == variant;
        Recalc();
    }

    [RelayCommand]
    private void Toggle(OptionVm option)
    {
        Error = null;
        if (option.IsSelected)
        {
            option.Quantity = 0;
            return;
        }
        // Single-choice group: clear its siblings before choosing this one.
        if (!option.Group.AllowMultiple)
            foreach (var sibling in Groups.First(g => g.Group == option.Group).Options) sibling.Quantity = 0;
        option.Quantity = 1;
    }

    [RelayCommand]
    private void More(OptionVm option)
    {
        // Raises the option by one, up to its MaxQuantity, treating a maximum of 0 as 1.
        if (option.Quantity < Math.Max(1, option.Option.MaxQuantity)) option.Quantity += 1;
        else if (option.Quantity == 0) option.Quantity = 1;
    }

    [RelayCommand]
    private void Less(OptionVm option)
    {
        if (option.Quantity > 0) option.Quantity -= 1;
    }

    [RelayCommand]
    private void QtyUp() => Quantity += 1;

    [RelayCommand]
    private void QtyDown()
    {
        // The line quantity never goes below 1; QtyUp has no upper bound.
        if (Quantity > 1) Quantity -= 1;
    }

    [RelayCommand]
    private void Ok()
    {
        Error = null;
        foreach (var g in Groups)
        {
            // Limits count summed quantities, not distinct options, so one option at quantity 3
            // breaks a maximum of 2. A required group needs at least MinSelections, and at least 1
            // even when that is 0; MinSelections isn't checked for optional groups. The first
            // failing group sets Error and stops the check.
            var n = g.Options.Sum(o => o.Quantity);
            if (g.Group.IsRequired && n < Math.Max(1, g.Group.MinSelections))
            {
                Error = L.F("Err.Modifier.Required", g.Name);
                return;
            }
            if (g.Group.MaxSelections > 0 && n > g.Group.MaxSelections)
            {
                Error = L.F("Err.Modifier.Max", g.Name, g.Group.MaxSelections);
                return;
            }
        }
        decimal? openPrice = null;
        if (IsOpenPrice)
        {
            if (!Fmt.TryParseDecimal(OpenPrice, out var v) || v < 0)
            {
                Error = L.T("Err.Order.OpenPriceRequired");
                return;
            }
            openPrice = v;
        }

        // Whitespace-only notes become null; other notes are trimmed.
        Close(new AddItemRequest
        {
            MenuItemId = _item.Id,
            VariantId = Variants.FirstOrDefault(v => v.IsSelected)?.Variant.Id,
            Quantity = Quantity,
            Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
            OpenPrice = openPrice,
            Modifiers = Groups.SelectMany(g => g.Options)
                .Where(o => o.Quantity > 0)
                .Select(o => new ModifierSelection(o.Group.Id, o.Option.Id, o.Quantity))
                .ToList(),
        });
    }
}
