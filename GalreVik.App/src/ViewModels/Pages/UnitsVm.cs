/*
 * Lists units of measure with code, name, dimension, factor and a system or custom status, and
 * edits them in a generated form dialog. The add and edit actions are registered only when the
 * user holds inventory.manage, and EditAsync checks that permission again before opening the form.
 * The save callback writes the form values onto the result of Json.Clone(unit), not onto the
 * listed unit itself, and then persists it. The list reloads only when the dialog reports true.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Common;
using GalreVik.Application.Inventory;
using GalreVik.Application.Security;
using GalreVik.Domain.Inventory;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>Units masters with their conversion factors.</summary>
public sealed class UnitsVm : ListPageVm<UnitOfMeasure>
{
    private readonly IInventoryService _inventory;
    private readonly IAuthorizationService _authz;

    public UnitsVm(IInventoryService inventory, IAuthorizationService authz)
    {
        _inventory = inventory;
        _authz = authz;

        Columns.Add(Col("Col.Code", u => u.Code, 90));
        Columns.Add(Col("Col.Name", u => L.Name(u.NameEn, u.NameAr), star: true));
        Columns.Add(Col("Units.Dimension", u => L.Enum(u.Dimension), 120));
        // Packaging units show a per-item label instead of their factor.
        Columns.Add(Col("Units.Factor", u => u.IsPackaging ? L.T("Units.PerItem")
                                                         : Fmt.Number(u.FactorToBase),
                        140, align: CellAlign.End));
        // System units get the Muted tone and custom units the Info tone.
        Columns.Add(Col("Col.Status", u => u.IsSystem ? L.T("Units.System") : L.T("Units.Custom"),
                        100,
                        badge: u => u.IsSystem ? "Muted" : "Info"));

        if (authz.Has("inventory.manage"))
        {
            // Adding opens the same editor on a fresh UnitOfMeasure, which is saved like an edit.
            Action("Units.Add", "\uE710", () => EditAsync(new UnitOfMeasure()), primary: true);
            SelectionAction("Common.Edit", "\uE70F", EditAsync);
        }
    }

    public override string TitleKey => "Inv.Units";

    protected override async Task<IEnumerable<UnitOfMeasure>> FetchAsync()
        => await _inventory.GetUnitsAsync();

    protected override async Task EditAsync(UnitOfMeasure unit)
    {
        // Checks the permission again so that a call reaching this method without inventory.manage
        // does nothing.
        if (!_authz.Has("inventory.manage"))
        {
            return;
        }

        var form = new FormVm();
        // For system units the code, dimension, factor and packaging fields are disabled; the
        // names and the active flag stay editable.
        var code = form.Add(new TextFieldVm { Label = L.T("Col.Code"), Required = true,
                                              Value = unit.Code, LeftToRight = true,
                                              IsEnabled = !unit.IsSystem });
        var en = form.Add(new TextFieldVm { Label = L.T("Common.NameEn"), Value = unit.NameEn,
                                            LeftToRight = true });
        var ar = form.Add(new TextFieldVm { Label = L.T("Common.NameAr"), Value = unit.NameAr });

        var dim = form.Add(new ChoiceFieldVm
        {
            Label = L.T("Units.Dimension"),
            IsEnabled = !unit.IsSystem,
        }).With(Enum.GetValues<UnitDimension>()
                    .Select(d => new Option(d, L.Enum(d))), unit.Dimension);

        // The factor must be at least 0.000001 and can have up to six decimals, so a value such as
        // 0.001 is accepted.
        var factor = form.Add(new NumberFieldVm
        {
            Label = L.T("Units.FactorToBase"), Hint = L.T("Units.FactorHint"),
            Required = true, Min = 0.000001m, Decimals = 6,
            Text = Fmt.Number(unit.FactorToBase), IsEnabled = !unit.IsSystem,
        });

        var packaging = form.Add(new BoolFieldVm
        {
            Label = L.T("Units.Packaging"), Value = unit.IsPackaging,
            IsEnabled = !unit.IsSystem,
        });

        var active = form.Add(new BoolFieldVm { Label = L.T("Common.Active"), Value = unit.IsActive });

        if (await Ui.ShowAsync(new FormDialogVm(L.T("Units.Edit"), form, async () =>
        {
            var u = Json.Clone(unit);
            // The code is stored as typed, while both names are trimmed.
            u.Code = code.Value;
            u.NameEn = en.Value.Trim();
            u.NameAr = ar.Value.Trim();
            u.Dimension = dim.Get<UnitDimension>();
            u.FactorToBase = factor.Value;
            u.IsPackaging = packaging.Value;
            u.IsActive = active.Value;

            await _inventory.SaveUnitAsync(u);
        })) is true)
        {
            await LoadAsync();
        }
    }
}
