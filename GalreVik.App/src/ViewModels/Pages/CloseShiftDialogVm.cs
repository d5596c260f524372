/*
 * Drives the close-shift dialog. Each denomination row turns a typed count into a line total. The
 * dialog sums those totals into the counted amount and compares it with the expected cash. On
 * confirm it returns the amount, the counts per denomination and the notes. Every row's property
 * change calls Recalc, so typing a count updates Counted and the variance at once. A cashier who
 * enters no counts can type Counted directly instead.
 */
using System.Collections.ObjectModel;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Cash;
using GalreVik.Domain.Cash;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.ViewModels.Pages;

public sealed partial class DenominationVm : ObservableObject
{
    /// <summary>
    /// Raw text from the count box; it starts empty so an untouched row never replaces a hand-typed
    /// Counted amount.
    /// </summary>
    [ObservableProperty] private string _count;

    public DenominationVm(decimal value)
    {
        Value = value;
        _count = "";
    }

    public decimal Value { get; }
    public string Label => Fmt.Money(Value);
    /// <summary>
    /// Empty or non-integer text counts as zero: Count "3" with Value 0.5 gives 1.5, and "abc"
    /// gives 0.
    /// </summary>
    public decimal Total => int.TryParse(Count, out int n) ? n * Value : 0;

    /// <summary>
    /// Total is computed, so it must be raised by hand on every Count change for bindings and the
    /// dialog's Recalc handler to see the new value.
    /// </summary>
    partial void OnCountChanged(string value) => OnPropertyChanged(nameof(Total));
}

public sealed partial class CloseShiftDialogVm : DialogVm
{
    private readonly decimal _expected;
    private bool _fromDenominations;

    public CloseShiftDialogVm(decimal expected, bool showExpected)
    {
        _expected = expected;
        ShowExpected = showExpected;
        Title = L.T("Cash.CloseShift");

        // Counting sequence: highest denomination first.
        foreach (decimal v in Fmt.Currency.Denominations.OrderByDescending(d => d))
        {
            var den = new DenominationVm(v);
            // Any change on a row, including the Total notification, makes the dialog sum all rows
            // again.
            den.PropertyChanged += (_, _) => Recalc();
            Denominations.Add(den);
        }
        Recalc();
    }

    public bool ShowExpected { get; }
    public string ExpectedText => Fmt.MoneySymbol(_expected);

    public ObservableCollection<DenominationVm> Denominations { get; } = [];

    [ObservableProperty] private string _counted = "";
    [ObservableProperty] private string _notes = "";

    [ObservableProperty] private string _varianceText = "";
    [ObservableProperty] private string _varianceKind = "Muted";

    public override double DialogWidth => 620;

    private void Recalc()
    {
        decimal total = Denominations.Sum(d => d.Total);
        // The sum replaces Counted only when at least one row has text; with every row blank, a
        // typed amount is kept.
        if (Denominations.Any(d => d.Count.Length > 0))
        {
            _fromDenominations = true;
            Counted = Fmt.Number(total);
            _fromDenominations = false;
        }
        UpdateVariance();
    }

    partial void OnCountedChanged(string value)
    {
        if (_fromDenominations) { UpdateVariance(); return; }
        UpdateVariance();
    }

    private void UpdateVariance()
    {
        // Variance is blank when the expected amount is hidden or Counted is not a number. Counted
        // 98 against expected 100 gives a diff of -2, shown with no plus and marked Bad; 102 gives
        // a "+" before 2.
        if (!ShowExpected || !Fmt.TryParseDecimal(Counted, out decimal counted)) { VarianceText = ""; return; }
        decimal diff = counted - _expected;
        VarianceText = (diff > 0 ? "+" : "") + Fmt.Money(diff);
        VarianceKind = diff == 0 ? "Ok" : "Bad";
    }

    [RelayCommand]
    private void Ok()
    {
        if (!Fmt.TryParseDecimal(Counted, out decimal counted) || counted < 0)
        {
            Error = L.T("Val.Number");
            return;
        }
        // Only rows with a positive whole count are sent, keyed by their display label. If none
        // qualify, the request carries null rather than an empty map, and blank notes also become
        // null.
        var denoms = Denominations
            .Where(d => int.TryParse(d.Count, out int n) && n > 0)
            .ToDictionary(d => d.Label, d => int.Parse(d.Count));
        Close(new CloseShiftRequest(counted, denoms.Count == 0 ? null : denoms,
            string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim()));
    }
}
