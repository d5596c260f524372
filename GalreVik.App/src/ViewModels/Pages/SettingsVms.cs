/*
 * View models that load the POS reason and category lists and the payment-method registry into
 * editable rows and write them back. TextListEditorVm shows one list at a time in Rows: switching
 * List saves the rows into the list being left, then loads the one chosen. Its Result saves the
 * list on screen and returns the same PosSettings object it was given, changed in place.
 * PaymentMethodsEditorVm copies definitions into rows sorted by display order, and its Result
 * builds a new settings object from the rows.
 */
using System.Collections.ObjectModel;
using GalreVik.App.Infrastructure;
using GalreVik.Domain.Common;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>One editable reason / category entry.</summary>
public sealed partial class LocalTextRowVm(LocalText t) : ObservableObject
{
    [ObservableProperty] private string _code = t.Code;
    [ObservableProperty] private string _nameEn = t.NameEn;
    [ObservableProperty] private string _nameAr = t.NameAr;
    [ObservableProperty] private bool _isActive = t.IsActive;

    /// <summary>
    /// When Code is blank, a code is built from the English name, or from the Arabic one if English
    /// is empty: NameEn " Price Match " becomes "price_match" after trimming, lowercasing and
    /// turning spaces into underscores. Names are trimmed and IsActive carries over.
    /// </summary>
    public LocalText ToText() => new(string.IsNullOrWhiteSpace(Code)
        ? (NameEn.Length > 0 ? NameEn : NameAr).Trim().ToLowerInvariant().Replace(' ', '_')
        : Code.Trim(), NameEn.Trim(), NameAr.Trim()) { IsActive = IsActive };
}

/// <summary>Picks one of the POS setting lists (void/refund/discount/waste reasons,
/// expense categories, cash reasons) and lets it be edited; the edited settings are
/// returned through <see cref="Result"/>.</summary>
public sealed partial class TextListEditorVm : ObservableObject
{
    private readonly PosSettings _pos;
    public ObservableCollection<Option> Lists { get; } = new();
    public ObservableCollection<LocalTextRowVm> Rows { get; } = new();
    [ObservableProperty] private Option _list;

    public TextListEditorVm(PosSettings pos)
    {
        _pos = pos;
        var loc = Loc.Instance;
        foreach (var key in new[] { "VoidReasons", "RefundReasons", "DiscountReasons", "WasteReasons", "ExpenseCategories", "CashReasons" })
            Lists.Add(new Option(key, loc.T("Set.List." + key)));
        // Setting List here runs OnListChanging with a null old value, so nothing is saved, and
        // then OnListChanged loads the first list's rows.
        List = Lists[0];
    }

    /// <summary>
    /// Any key not matched above falls through to CashReasons.
    /// </summary>
    private List<LocalText> Source(string key) => key switch
    {
        "VoidReasons" => _pos.VoidReasons,
        "RefundReasons" => _pos.RefundReasons,
        "DiscountReasons" => _pos.DiscountReasons,
        "WasteReasons" => _pos.WasteReasons,
        "ExpenseCategories" => _pos.ExpenseCategories,
        _ => _pos.CashReasons
    };

    private void Commit(string key)
    {
        var src = Source(key);
        // The list object held by _pos is cleared and refilled, so the rows replace its entries
        // instead of being merged with them.
        src.Clear();
        // Rows whose English and Arabic names are both empty are dropped, even if a code was
        // typed.
        src.AddRange(Rows.Where(r => r.NameEn.Length + r.NameAr.Length > 0).Select(r => r.ToText()));
    }

    public PosSettings Result()
    {
        // Edits are otherwise saved only when the list changes, so without this step the edits to
        // the list on screen would be lost.
        if (List?.Value is string key) Commit(key);
        return _pos;
    }

    partial void OnListChanging(Option? oldValue, Option newValue)
    {
        // This runs before List takes the new value, so Rows still hold the edits for the list
        // being left.
        if (oldValue?.Value is string key) Commit(key);
    }

    partial void OnListChanged(Option value)
    {
        Rows.Clear();
        if (value?.Value is string key)
            foreach (var t in Source(key)) Rows.Add(new LocalTextRowVm(t));
    }

    /// <summary>
    /// A new blank row is dropped on save unless a name is filled in.
    /// </summary>
    [RelayCommand] private void Add() => Rows.Add(new LocalTextRowVm(new LocalText()));

    [RelayCommand] private void Remove(LocalTextRowVm row) => Rows.Remove(row);
}

/// <summary>One editable payment-method registry entry.</summary>
public sealed partial class PaymentMethodRowVm : ObservableObject
{
    [ObservableProperty] private string _code;
    [ObservableProperty] private string _nameEn;
    [ObservableProperty] private string _nameAr;
    [ObservableProperty] private PaymentKind _kind;
    [ObservableProperty] private bool _opensDrawer;
    [ObservableProperty] private bool _allowsChange;
    [ObservableProperty] private bool _requiresReference;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private string _displayOrder;

    public PaymentMethodRowVm(PaymentMethodDefinition m)
    {
        Method = m;
        _code = m.Code;
        _nameEn = m.NameEn;
        _nameAr = m.NameAr;
        _kind = m.Kind;
        _opensDrawer = m.OpensDrawer;
        _allowsChange = m.AllowsChange;
        _requiresReference = m.RequiresReference;
        _isActive = m.IsActive;
        _displayOrder = m.DisplayOrder.ToString();
    }

    public PaymentMethodDefinition Method { get; }
    public bool IsSystem => Method.IsSystem;
    /// <summary>
    /// Loyalty is left out of the kinds a row can pick.
    /// </summary>
    public IEnumerable<PaymentKind> Kinds { get; } =
        Enum.GetValues<PaymentKind>().Where(k => k != PaymentKind.Loyalty);

    /// <summary>
    /// System methods always keep their stored Kind. AllowsChange stays true only when the kind is
    /// Cash. A DisplayOrder that does not parse becomes 0, so "abc" gives 0.
    /// </summary>
    public PaymentMethodDefinition ToDefinition() => new()
    {
        Code = Code.Trim().ToLowerInvariant(),
        NameEn = NameEn.Trim(),
        NameAr = NameAr.Trim(),
        Kind = IsSystem ? Method.Kind : Kind,
        OpensDrawer = OpensDrawer,
        AllowsChange = (IsSystem ? Method.Kind : Kind) == PaymentKind.Cash && AllowsChange,
        RequiresReference = RequiresReference,
        IsActive = IsActive,
        IsSystem = IsSystem,
        DisplayOrder = int.TryParse(DisplayOrder, out var o) ? o : 0
    };
}

public sealed partial class PaymentMethodsEditorVm : ObservableObject
{
    public ObservableCollection<PaymentMethodRowVm> Rows { get; } = new();

    public PaymentMethodsEditorVm(PaymentMethodsSettings settings)
    {
        // Rows start sorted by DisplayOrder, and Result keeps the rows in this order without
        // sorting them again.
        foreach (var m in settings.Methods.OrderBy(m => m.DisplayOrder))
            Rows.Add(new PaymentMethodRowVm(m));
    }

    [RelayCommand]
    private void Add()
        => Rows.Add(new PaymentMethodRowVm(new PaymentMethodDefinition { Kind = PaymentKind.Card, IsActive = true, DisplayOrder = Rows.Count + 1 }));

    [RelayCommand]
    private void Remove(PaymentMethodRowVm row)
    {
        if (!row.IsSystem) Rows.Remove(row); // system entries are never removed
    }

    /// <summary>
    /// Each call builds a new settings object from the rows as they are now, in row order.
    /// </summary>
    public PaymentMethodsSettings Result() => new()
    {
        Methods = Rows.Select(r => r.ToDefinition()).ToList()
    };
}

/// <summary>Read-only view of the demo accounts.</summary>
public sealed record DemoAccountsVm(IReadOnlyList<Application.Common.DemoAccount> Accounts);
