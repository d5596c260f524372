/*
 * Builds the settings page as a list of sections and, for the selected section, either a form of
 * field view models or a dedicated panel. LoadAsync fills the section list and picks the first
 * selection. The generated Section setter then calls OnSectionChanged, which marks the selected
 * item and calls Build. Build reads the settings record for that key, creates the fields and
 * stores a closure in _save that copies the field values back and saves them. The Save command
 * checks the form and runs that closure, then rebuilds the section so the screen reloads what was
 * stored.
 */
using System.Collections.ObjectModel;
using System.IO;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Common;
using GalreVik.Application.Menu;
using GalreVik.Application.Reports;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

// الإعدادات: قائمة أقسام وكل قسم نموذج من أعمدة يبنيها.
public sealed partial class SettingsVm : PageVm
{
    /// <summary>
    /// Settings store used by every section: Build reads a record through Copy and each save
    /// closure writes it back through SaveCheckedAsync.
    /// </summary>
    private readonly ISettingsService _settings;
    /// <summary>
    /// Supplies IsDemo, which decides whether the demo section is listed, and ImagesDirectory,
    /// which holds the restaurant logo file.
    /// </summary>
    private readonly IAppPaths _paths;
    /// <summary>
    /// Handed only to DemoPanelVm when the demo section is built.
    /// </summary>
    private readonly IDemoDataService _demo;
    /// <summary>
    /// Used only by the restaurant save closure, to import a newly chosen logo file into the images
    /// directory.
    /// </summary>
    private readonly IMenuService _menu;

    public SettingsVm(ISettingsService settings, IAppPaths paths,
                      IDemoDataService demo, IMenuService menu)
    {
        _settings = settings;
        _paths = paths;
        _demo = demo;
        _menu = menu;
    }

    /// <summary>
    /// Localization key for the page title, not the displayed text itself.
    /// </summary>
    public override string TitleKey => "Nav.Settings";

    /// <summary>
    /// Refilled from scratch on every LoadAsync, so calling LoadAsync again never duplicates
    /// entries.
    /// </summary>
    public ObservableCollection<SettingsSectionVm> Sections { get; } = new();

    /// <summary>
    /// Changing this runs OnSectionChanged, which rebuilds Content and _save; the generated setter
    /// does nothing when the same section is assigned again.
    /// </summary>
    [ObservableProperty]
    private SettingsSectionVm? _section;

    // ما يُعرض للقسم — نموذج أو جزء خاص به
    [ObservableProperty]
    private object? _content;

    /// <summary>
    /// Localized help text for the current section, or null when no hint key exists for it.
    /// </summary>
    [ObservableProperty]
    private string? _sectionHint;

    // ما يفعله الزر الآن — يختلف باختلاف الجزء
    private Func<Task>? _save;

    /// <summary>
    /// Runs synchronously and returns a completed task. The optional parameter may name a section
    /// key so the page opens straight on that section.
    /// </summary>
    public override Task LoadAsync(object? parameter = null)
    {
        // Clears the old entries first, because the list is built again on each visit to the page.
        Sections.Clear();
        // Each tuple gives the section key used by Build, the localization key of its title, and
        // the glyph shown beside it.
        foreach (var (key, titleKey, glyph) in new[]
        {
            ("restaurant", "Set.Restaurant", "\uE80F"),
            ("pos", "Set.Pos", "\uE7BF"),
            ("receipt", "Set.Receipt", "\uE749"), // الفاتورة والمطبخ: لغة الإيصال
            ("currency", "Set.Currency", "\uE8EF"),
            ("tax", "Set.Tax", "\uE8EC"),
            ("payments", "Set.Payments", "\uE8C7"),
            ("lists", "Set.Lists", "\uE8FD"),
            ("numbering", "Set.Numbering", "\uE8A5"),
            ("security", "Set.Security", "\uE72E"),
            ("loyalty", "Set.Loyalty", "\uE734"),
            ("owner", "Set.Owner", "\uE8BD"),
            ("appearance", "Set.Appearance", "\uE8D2")
        })
            Sections.Add(new SettingsSectionVm(key, titleKey, glyph));

        // The demo section is added only when the app runs on demo paths.
        if (_paths.IsDemo)
            Sections.Add(new SettingsSectionVm("demo", "Set.Demo", "\uE9F5"));

        // نسخة التجربة تبيعها الشركة؛ لا مفتاح يُدخل فيها
        if (!Edition.DemoOnly)
            Sections.Add(new SettingsSectionVm("license", "Set.License", "\uE8D7"));

        // Opens the section whose key equals the parameter when it is a string. Anything else,
        // including null or an unknown key, falls back to Sections[0], which always exists because
        // twelve sections are added above.
        Section = Sections.FirstOrDefault(s => s.Key == parameter as string) ?? Sections[0];
        return Task.CompletedTask;
    }

    /// <summary>
    /// Bound to each section button. Assigning the same section again does not rebuild the form,
    /// because the generated setter skips equal values.
    /// </summary>
    [RelayCommand]
    private void Select(SettingsSectionVm section) => Section = section;

    /// <summary>
    /// Generated hook that runs after Section changes. It updates the selection flags, the hint and
    /// CanSave, then rebuilds the content.
    /// </summary>
    partial void OnSectionChanged(SettingsSectionVm? value)
    {
        // Compares by reference, so only the chosen instance is flagged; when value is null every
        // flag is cleared.
        foreach (var s in Sections)
            s.IsSelected = ReferenceEquals(s, value);
        // With no section there is nothing to build, so Content and _save keep their last values.
        if (value is null) return;

        // Looks up the key "Set.Hint." plus the section key, for example "Set.Hint.tax", and
        // clears the hint when that key is missing.
        SectionHint = L.Has("Set.Hint." + value.Key) ? L.T("Set.Hint." + value.Key) : null;
        // CanSave is computed from Section and has no backing field, so the change has to be
        // announced by hand.
        OnPropertyChanged(nameof(CanSave));
        Build(value.Key);
    }

    /// <summary>
    /// Each case reads one settings record and adds fields pre-filled from it. It then sets _save
    /// to a closure that captures both the fields and the record. Cases that show a dedicated panel
    /// set Content themselves and return early. A key matching no case leaves an empty form and a
    /// null _save.
    /// </summary>
    private void Build(string key)
    {
        // A new form is made on every build, so fields from the previous section are never reused.
        var form = new FormVm();

        // Cleared first so panel sections without saving, and unknown keys, keep no save action
        // from the previous section.
        _save = null;
        switch (key)
        {
            case "restaurant":
                // The record p is captured by the save closure below and is changed in place just
                // before saving.
                var p = _settings.Copy<RestaurantProfile>();
                var en = form.Add(new TextFieldVm { Label = L.T("Set.NameEn"), Value = p.NameEn, LeftToRight = true });
                var ar = form.Add(new TextFieldVm { Label = L.T("Set.NameAr"), Value = p.NameAr });
                var addrEn = form.Add(new TextFieldVm { Label = L.T("Set.AddressEn"), Value = p.AddressEn ?? "", LeftToRight = true });
                var addrAr = form.Add(new TextFieldVm { Label = L.T("Set.AddressAr"), Value = p.AddressAr ?? "" });
                var phone = form.Add(new TextFieldVm { Label = L.T("Col.Phone"), Value = p.Phone ?? "", LeftToRight = true });
                var email = form.Add(new TextFieldVm { Label = L.T("Col.Email"), Value = p.Email ?? "", LeftToRight = true });
                var tax = form.Add(new TextFieldVm { Label = L.T("Set.TaxNumber"), Value = p.TaxNumber ?? "", LeftToRight = true });
                var cr = form.Add(new TextFieldVm { Label = L.T("Set.CommercialReg"), Value = p.CommercialRegistration ?? "", LeftToRight = true });
                var web = form.Add(new TextFieldVm { Label = L.T("Set.Website"), Value = p.Website ?? "", LeftToRight = true });
                // The stored logo is only a file name; it is joined to ImagesDirectory so the
                // picker shows a full path, and null stays null.
                var logo = form.Add(new FileFieldVm
                {
                    Label = L.T("Set.Logo"),
                    Hint = L.T("Set.LogoHint"),
                    Path = p.LogoFile is not null ? Path.Combine(_paths.ImagesDirectory, p.LogoFile) : null
                });
                // Async because a new logo must be imported before the profile is saved.
                _save = async () =>
                {
                    // Both name fields are always strings here, so plain Trim is used; the
                    // optional fields go through Trimmed instead.
                    p.NameEn = en.Value.Trim();
                    p.NameAr = ar.Value.Trim();
                    p.AddressEn = addrEn.Trimmed;
                    p.AddressAr = addrAr.Trimmed;
                    p.Phone = phone.Trimmed;
                    p.Email = email.Trimmed;
                    p.TaxNumber = tax.Trimmed;
                    p.CommercialRegistration = cr.Trimmed;
                    p.Website = web.Trimmed;
                    // The check runs after the fields are copied into p, so a failed check still
                    // leaves p changed. Only one name needs a value: an English name with an empty
                    // Arabic one passes.
                    if (string.IsNullOrWhiteSpace(p.NameEn) && string.IsNullOrWhiteSpace(p.NameAr))
                        throw new Domain.Common.BusinessException("Err.Required", "Name");
                    // لا ينسخ إلا شعارًا جديدًا — وإلا أعاد نسخ نفسه في كل مرة
                    if (logo.Path is null)
                        p.LogoFile = null;
                    else if (!logo.Path.StartsWith(_paths.ImagesDirectory, StringComparison.OrdinalIgnoreCase))
                        p.LogoFile = await _menu.ImportImageAsync(logo.Path);
                    // Runs only after a successful import, so the saved LogoFile names a file that
                    // is already in the images directory.
                    await _settings.SaveCheckedAsync(p);
                };
                // Sections that use the generic form break out to the Content assignment at the
                // end of Build.
                break;

            // Order types, numeric limits and behaviour switches for the point-of-sale screen, all
            // stored in one PosSettings record.
            case "pos":
                var q = _settings.Copy<PosSettings>();
                form.Add(new SectionFieldVm { Label = L.T("Set.OrderTypes") });
                // Span 2 makes the checklist take a wider slot in the form. Required lets the
                // form's check reject an empty selection before saving.
                var types = form.Add(new MultiChoiceFieldVm { Label = "", Span = 2, Required = true });
                // One checkbox per OrderType value, ticked when that type is already in
                // EnabledOrderTypes.
                foreach (var type in Enum.GetValues<OrderType>())
                    types.Options.Add(new CheckOption(type, L.Enum(type), q.EnabledOrderTypes.Contains(type)));
                var def = form.Add(new ChoiceFieldVm { Label = L.T("Set.DefaultOrderType") })
                             .With(Enum.GetValues<OrderType>().Select(t => new Option(t, L.Enum(t))), q.DefaultOrderType);
                // Decimals 0 allows whole hours only, so the int cast on save drops nothing.
                var dayStart = form.Add(new NumberFieldVm { Label = L.T("Set.DayStart"), Hint = L.T("Set.DayStartHint"), Decimals = 0, Max = 12, Text = q.BusinessDayStartHour.ToString() });
                var service = form.Add(new NumberFieldVm { Label = L.T("Set.ServiceCharge"), Decimals = 2, Max = 100, Text = Fmt.Number(q.ServiceChargePercent) });
                var fee = form.Add(new NumberFieldVm { Label = L.T("Set.DeliveryFee"), Text = Fmt.Number(q.DefaultDeliveryFee), IsMoney = true });
                var variance = form.Add(new NumberFieldVm { Label = L.T("Set.VarianceThreshold"), Hint = L.T("Set.VarianceHint"), Text = Fmt.Number(q.ShiftVarianceThreshold) });
                var autoLock = form.Add(new NumberFieldVm { Label = L.T("Set.AutoLock"), Hint = L.T("Set.AutoLockHint"), Decimals = 0, Max = 240, Text = q.AutoLockMinutes.ToString() });
                var warn = form.Add(new NumberFieldVm { Label = L.T("Set.KitchenWarn"), Decimals = 0, Min = 1, Max = 240, Text = q.KitchenWarnMinutes.ToString() });
                var late = form.Add(new NumberFieldVm { Label = L.T("Set.KitchenLate"), Decimals = 0, Min = 1, Max = 480, Text = q.KitchenLateMinutes.ToString() });
                var expiryDays = form.Add(new NumberFieldVm { Label = L.T("Set.ExpiryDays"), Decimals = 0, Max = 60, Text = q.ExpiryAlertDays.ToString() });
                var table = form.Add(new ChoiceFieldVm { Label = L.T("Set.TableAfterPayment") })
                                .With(Enum.GetValues<TableAfterPayment>().Select(t => new Option(t, L.Enum(t))), q.TableAfterPayment);
                form.Add(new SectionFieldVm { Label = L.T("Set.Behaviour") });
                var requireShift = form.Add(new BoolFieldVm { Label = L.T("Set.RequireShift"), Value = q.RequireOpenShift });
                var shared = form.Add(new BoolFieldVm { Label = L.T("Set.ShiftShared"), Value = q.ShiftSharedByUsers });
                var negative = form.Add(new BoolFieldVm { Label = L.T("Set.AllowNegative"), Value = q.AllowNegativeStock });
                var deduct = form.Add(new BoolFieldVm { Label = L.T("Set.DeductStock"), Value = q.DeductStockOnPayment });
                var authRemove = form.Add(new BoolFieldVm { Label = L.T("Set.AuthRemoveUnsent"), Value = q.AuthorizeRemovingUnsentItems });
                var waste = form.Add(new BoolFieldVm { Label = L.T("Set.VoidAsWaste"), Value = q.VoidedSentItemsAsWaste });
                var sendOnPay = form.Add(new BoolFieldVm { Label = L.T("Set.SendOnPay"), Value = q.SendUnsentItemsOnPayment });
                var autoComplete = form.Add(new BoolFieldVm { Label = L.T("Set.AutoCompleteKitchen"), Value = q.AutoCompleteKitchenOnPayment });
                var printReceipt = form.Add(new BoolFieldVm { Label = L.T("Set.PrintReceipt"), Value = q.PrintReceiptAfterPayment });
                var printKitchen = form.Add(new BoolFieldVm { Label = L.T("Set.PrintKitchen"), Value = q.PrintKitchenTicketsOnSend });
                var returnStock = form.Add(new BoolFieldVm { Label = L.T("Set.ReturnStockDefault"), Value = q.ReturnRefundsToStockByDefault });
                var images = form.Add(new BoolFieldVm { Label = L.T("Set.ShowImages"), Value = q.ShowItemImages });
                var customerDisplay = form.Add(new BoolFieldVm { Label = L.T("Set.CustomerDisplay"), Hint = L.T("Set.CustomerDisplayHint"), Value = q.CustomerDisplay });
                // The closure saves without awaiting anything else, so it returns the save task
                // directly rather than being async.
                _save = () =>
                {
                    // Rebuilt from the ticked options every time, so unticking a type removes it
                    // from the stored list.
                    q.EnabledOrderTypes = types.Selected<OrderType>().ToList();
                    q.DefaultOrderType = def.Get<OrderType>();
                    // Whole-number fields are cast to int. Their Decimals 0 setting keeps the text
                    // free of fractions.
                    q.BusinessDayStartHour = (int)dayStart.Value;
                    q.ServiceChargePercent = service.Value;
                    q.DefaultDeliveryFee = fee.Value;
                    q.ShiftVarianceThreshold = variance.Value;
                    q.AutoLockMinutes = (int)autoLock.Value;
                    q.KitchenWarnMinutes = (int)warn.Value;
                    q.KitchenLateMinutes = (int)late.Value;
                    q.ExpiryAlertDays = (int)expiryDays.Value;
                    q.TableAfterPayment = table.Get<TableAfterPayment>();
                    q.RequireOpenShift = requireShift.Value;
                    q.ShiftSharedByUsers = shared.Value;
                    q.AllowNegativeStock = negative.Value;
                    q.DeductStockOnPayment = deduct.Value;
                    q.AuthorizeRemovingUnsentItems = authRemove.Value;
                    q.VoidedSentItemsAsWaste = waste.Value;
                    q.SendUnsentItemsOnPayment = sendOnPay.Value;
                    q.AutoCompleteKitchenOnPayment = autoComplete.Value;
                    q.PrintReceiptAfterPayment = printReceipt.Value;
                    q.PrintKitchenTicketsOnSend = printKitchen.Value;
                    q.ReturnRefundsToStockByDefault = returnStock.Value;
                    q.ShowItemImages = images.Value;
                    q.CustomerDisplay = customerDisplay.Value;
                    return _settings.SaveCheckedAsync(q);
                };
                break;

            // Tax on or off, the tax names in both languages, the default rate, and whether
            // prices, delivery fees and service charges include or carry tax.
            case "tax":
                var t = _settings.Copy<TaxSettings>();
                var enabled = form.Add(new BoolFieldVm { Label = L.T("Set.TaxEnabled"), Value = t.Enabled, Span = 2 });
                var en2 = form.Add(new TextFieldVm { Label = L.T("Set.TaxNameEn"), Value = t.NameEn, LeftToRight = true });
                var ar2 = form.Add(new TextFieldVm { Label = L.T("Set.TaxNameAr"), Value = t.NameAr });
                // The rate is a percentage with up to two decimals, capped at 100.
                var rate = form.Add(new NumberFieldVm { Label = L.T("Set.TaxRate"), Decimals = 2, Max = 100, Text = Fmt.Number(t.DefaultRate) });
                var inclusive = form.Add(new BoolFieldVm { Label = L.T("Set.TaxInclusive"), Value = t.PricesIncludeTax });
                var fee2 = form.Add(new BoolFieldVm { Label = L.T("Set.TaxDelivery"), Value = t.TaxDeliveryFee });
                var svc = form.Add(new BoolFieldVm { Label = L.T("Set.TaxService"), Value = t.TaxServiceCharge });
                _save = () =>
                {
                    t.Enabled = enabled.Value;
                    t.NameEn = en2.Value.Trim();
                    t.NameAr = ar2.Value.Trim();
                    t.DefaultRate = rate.Value;
                    t.PricesIncludeTax = inclusive.Value;
                    t.TaxDeliveryFee = fee2.Value;
                    t.TaxServiceCharge = svc.Value;
                    return _settings.SaveCheckedAsync(t);
                };
                break;

            // Receipt and kitchen ticket language, header and footer texts, number of copies, font
            // scale, and which details are printed.
            case "receipt":
                var r = _settings.Copy<ReceiptSettings>();
                // The list is built once and handed to both language pickers, so receipt and
                // kitchen tickets offer the same choices.
                var options = Enum.GetValues<ReceiptLanguage>()
                    .Select(l => new Option(l, L.Enum(l))).ToList();
                var lang = form.Add(new ChoiceFieldVm { Label = L.T("Set.ReceiptLanguage") }).With(options, r.Language);
                var kitchenLang = form.Add(new ChoiceFieldVm { Label = L.T("Set.KitchenLanguage") }).With(options, r.KitchenLanguage);
                var headerEn = form.Add(new TextFieldVm { Label = L.T("Set.HeaderEn"), Value = r.HeaderEn ?? "", LeftToRight = true });
                var headerAr = form.Add(new TextFieldVm { Label = L.T("Set.HeaderAr"), Value = r.HeaderAr ?? "" });
                var footerEn = form.Add(new TextFieldVm { Label = L.T("Set.FooterEn"), Value = r.FooterEn, LeftToRight = true });
                var footerAr = form.Add(new TextFieldVm { Label = L.T("Set.FooterAr"), Value = r.FooterAr });
                // Copies is a whole number from 1 to 5.
                var copies = form.Add(new NumberFieldVm { Label = L.T("Set.Copies"), Decimals = 0, Min = 1, Max = 5, Text = r.Copies.ToString() });
                var scale = form.Add(new NumberFieldVm
                {
                    Label = L.T("Set.FontScale"), Decimals = 2, Min = 0.7m, Max = 1.6m,
                    Text = r.FontScale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                });
                var showLogo = form.Add(new BoolFieldVm { Label = L.T("Set.ShowLogo"), Value = r.ShowLogo });
                var showAddress = form.Add(new BoolFieldVm { Label = L.T("Set.ShowAddress"), Value = r.ShowAddress });
                var showPhone = form.Add(new BoolFieldVm { Label = L.T("Set.ShowPhone"), Value = r.ShowPhone });
                var showTax = form.Add(new BoolFieldVm { Label = L.T("Set.ShowTaxNo"), Value = r.ShowTaxNumber });
                var showCashier = form.Add(new BoolFieldVm { Label = L.T("Set.ShowCashier"), Value = r.ShowCashier });
                var showTable = form.Add(new BoolFieldVm { Label = L.T("Set.ShowTable"), Value = r.ShowTable });
                var showMods = form.Add(new BoolFieldVm { Label = L.T("Set.ShowModifiers"), Value = r.ShowModifiers });
                var showQueue = form.Add(new BoolFieldVm { Label = L.T("Set.ShowQueue"), Value = r.ShowQueueNumber });
                _save = () =>
                {
                    r.Language = lang.Get<ReceiptLanguage>();
                    r.KitchenLanguage = kitchenLang.Get<ReceiptLanguage>();
                    // Headers are optional and go through Trimmed, while the footers are always
                    // strings and are trimmed with Trim.
                    r.HeaderEn = headerEn.Trimmed;
                    r.HeaderAr = headerAr.Trimmed;
                    r.FooterEn = footerEn.Value.Trim();
                    r.FooterAr = footerAr.Value.Trim();
                    r.Copies = (int)copies.Value;
                    // The field holds a decimal and the record stores a double, hence the cast.
                    r.FontScale = (double)scale.Value;
                    r.ShowLogo = showLogo.Value;
                    r.ShowAddress = showAddress.Value;
                    r.ShowPhone = showPhone.Value;
                    r.ShowTaxNumber = showTax.Value;
                    r.ShowCashier = showCashier.Value;
                    r.ShowTable = showTable.Value;
                    r.ShowModifiers = showMods.Value;
                    r.ShowQueueNumber = showQueue.Value;
                    return _settings.SaveCheckedAsync(r);
                };
                break;

            // Currency code, decimal places, symbols and their position, cash rounding step, and
            // the quick cash and denomination lists.
            case "currency":
                var c = _settings.Copy<CurrencySettings>();
                var code = form.Add(new TextFieldVm { Label = L.T("Set.CurrencyCode"), Required = true, Value = c.Code, LeftToRight = true });
                var decimals = form.Add(new NumberFieldVm { Label = L.T("Set.Decimals"), Decimals = 0, Max = 4, Text = c.Decimals.ToString() });
                var symEn = form.Add(new TextFieldVm { Label = L.T("Set.SymbolEn"), Value = c.SymbolEn, LeftToRight = true });
                var symAr = form.Add(new TextFieldVm { Label = L.T("Set.SymbolAr"), Value = c.SymbolAr });
                var pos = form.Add(new ChoiceFieldVm { Label = L.T("Set.SymbolPosition") })
                              .With(Enum.GetValues<SymbolPosition>().Select(s => new Option(s, L.Enum(s))), c.SymbolPosition);
                // A step of zero is shown as a plain "0" instead of being formatted. Up to three
                // decimals are allowed.
                var rounding = form.Add(new NumberFieldVm { Label = L.T("Set.CashRounding"), Hint = L.T("Set.CashRoundingHint"), Decimals = 3, Text = c.CashRoundingStep == 0 ? "0" : Fmt.Number(c.CashRoundingStep) });
                // Both lists are edited as one comma-separated line and read back through
                // ParseList on save.
                var quick = form.Add(new TextFieldVm { Label = L.T("Set.QuickCash"), Hint = "1, 5, 10, 20", Value = string.Join(", ", c.QuickCashAmounts.Select(Fmt.Number)), LeftToRight = true, Span = 2 });
                var denoms = form.Add(new TextFieldVm { Label = L.T("Set.Denominations"), Value = string.Join(", ", c.Denominations.Select(Fmt.Number)), LeftToRight = true, Span = 2 });
                _save = () =>
                {
                    // The code is upper-cased with the invariant culture, so "sar" is stored as
                    // "SAR".
                    c.Code = code.Value.Trim().ToUpperInvariant();
                    c.Decimals = (int)decimals.Value;
                    c.SymbolEn = symEn.Value.Trim();
                    c.SymbolAr = symAr.Value.Trim();
                    c.SymbolPosition = pos.Get<SymbolPosition>();
                    c.CashRoundingStep = rounding.Value;
                    // Quick cash amounts keep the order they were typed in, with duplicates
                    // dropped.
                    c.QuickCashAmounts = ParseList(quick.Value);
                    // Denominations are sorted from largest to smallest; for example "5, 20, 10"
                    // is stored as 20, 10, 5.
                    c.Denominations = ParseList(denoms.Value).OrderByDescending(d => d).ToList();
                    return _settings.SaveCheckedAsync(c);
                };
                break;

            // The save closure stores whatever the editor's Result returns, so the editor decides
            // the final list.
            case "payments":
                // طرق الدفع بجزء خاص: القائمة متغيرة العدد
                var editor = new PaymentMethodsEditorVm(_settings.Copy<PaymentMethodsSettings>());
                // Content is set here directly, and the empty form made at the top is dropped.
                Content = editor;
                _save = () => _settings.SaveCheckedAsync(editor.Result());
                return;                                 // لا يبني النموذج الافتراضي

            // The list editor is built from PosSettings, so its Result is expected to be the
            // PosSettings record that gets saved.
            case "lists":
                // القوائم تُدار في جزء خاص لأن عددها متغيّر — نموذج ثابت لا يكفي
                var lists = new TextListEditorVm(_settings.Copy<PosSettings>());
                Content = lists;
                _save = () => _settings.SaveCheckedAsync(lists.Result());
                return;                                 // لا يبني النموذج الافتراضي

            // Interface language and UI scale.
            case "appearance":
                var a = _settings.Copy<AppearanceSettings>();
                // Only two languages are offered, with fixed display names that are not localized.
                var lang2 = form.Add(new ChoiceFieldVm { Label = L.T("Set.Language") })
                                .With(new[] { new Option("ar", "العربية"), new Option("en", "English") }, a.Language);
                // The scale options are double values from 0.9 to 1.3; the current FontScale
                // decides which one starts selected.
                var scale2 = form.Add(new ChoiceFieldVm { Label = L.T("Set.UiScale") })
                                 .With(new[]
                                 {
                                     new Option(0.9, "90%"), new Option(1.0, "100%"),
                                     new Option(1.1, "110%"), new Option(1.2, "120%"),
                                     new Option(1.3, "130%")
                                 }, a.FontScale);
                // Async so the language is applied only after the save has finished.
                _save = async () =>
                {
                    // With no selection, the language falls back to "ar".
                    a.Language = lang2.Get<string>() ?? "ar";
                    // A scale of zero or below, such as the default of an empty choice, is stored
                    // as 1.
                    a.FontScale = scale2.Get<double>() is > 0 and var v ? v : 1;
                    await _settings.SaveCheckedAsync(a);
                    // Skipped when the save throws, so the interface language changes only once
                    // the new setting is stored.
                    L.Apply(a.Language);
                };
                break;

            // Password and lockout limits, approval validity, allowed login methods and how
            // managers authorize actions.
            case "security":
                var s = _settings.Copy<SecuritySettings>();
                var min = form.Add(new NumberFieldVm { Label = L.T("Set.MinPassword"), Decimals = 0, Min = 6, Max = 64, Text = s.MinPasswordLength.ToString() });
                // A minimum of 0 allows a lockout threshold of zero, unlike the other limits here.
                var lockN = form.Add(new NumberFieldVm { Label = L.T("Set.LockoutThreshold"), Decimals = 0, Min = 0, Max = 20, Text = s.LockoutThreshold.ToString() });
                var lockMin = form.Add(new NumberFieldVm { Label = L.T("Set.LockoutMinutes"), Decimals = 0, Min = 1, Max = 1440, Text = s.LockoutMinutes.ToString() });
                // The approval validity is entered in seconds, from 15 to 600.
                var validity = form.Add(new NumberFieldVm { Label = L.T("Set.ApprovalValidity"), Decimals = 0, Min = 15, Max = 600, Text = s.ApprovalValiditySeconds.ToString() });
                form.Add(new SectionFieldVm { Label = L.T("Set.LoginMethods") });
                var pin = form.Add(new BoolFieldVm { Label = L.T("Set.AllowPinLogin"), Value = s.AllowPinLogin });
                var nfcLogin = form.Add(new BoolFieldVm { Label = L.T("Set.AllowNfcLogin"), Value = s.AllowNfcLogin });
                form.Add(new SectionFieldVm { Label = L.T("Set.ManagerAuth") });
                var byPassword = form.Add(new BoolFieldVm { Label = L.T("Set.AuthPassword"), Value = s.ManagerAuthByPassword });
                var byPin = form.Add(new BoolFieldVm { Label = L.T("Set.AuthPin"), Value = s.ManagerAuthByPin });
                var byNfc = form.Add(new BoolFieldVm { Label = L.T("Set.AuthNfc"), Value = s.ManagerAuthByNfc });
                _save = () =>
                {
                    s.MinPasswordLength = (int)min.Value;
                    s.LockoutThreshold = (int)lockN.Value;
                    s.LockoutMinutes = (int)lockMin.Value;
                    s.ApprovalValiditySeconds = (int)validity.Value;
                    s.AllowPinLogin = pin.Value;
                    s.AllowNfcLogin = nfcLogin.Value;
                    s.ManagerAuthByPassword = byPassword.Value;
                    s.ManagerAuthByPin = byPin.Value;
                    s.ManagerAuthByNfc = byNfc.Value;
                    return _settings.SaveCheckedAsync(s);
                };
                break;

            // Earning and redeeming rules for loyalty points.
            case "loyalty":
                var l = _settings.Copy<LoyaltySettings>();
                var enabled2 = form.Add(new BoolFieldVm { Label = L.T("Set.LoyaltyEnabled"), Value = l.Enabled, Span = 2 });
                var earn = form.Add(new NumberFieldVm { Label = L.T("Set.PointsPerUnit"), Decimals = 3, Text = Fmt.Number(l.PointsPerCurrencyUnit) });
                var value = form.Add(new NumberFieldVm { Label = L.T("Set.PointValue"), Decimals = 3, Text = Fmt.Number(l.PointValue) });
                // Minimum redeem points is a whole number with no upper bound set.
                var minRedeem = form.Add(new NumberFieldVm { Label = L.T("Set.MinRedeem"), Decimals = 0, Text = l.MinRedeemPoints.ToString() });
                var maxPct = form.Add(new NumberFieldVm { Label = L.T("Set.MaxRedeemPct"), Decimals = 2, Max = 100, Text = Fmt.Number(l.MaxRedeemPercent) });
                _save = () =>
                {
                    l.Enabled = enabled2.Value;
                    l.PointsPerCurrencyUnit = earn.Value;
                    l.PointValue = value.Value;
                    l.MinRedeemPoints = (int)minRedeem.Value;
                    l.MaxRedeemPercent = maxPct.Value;
                    return _settings.SaveCheckedAsync(l);
                };
                break;

            // One prefix field and one padding field for each numbering format already in the
            // settings; no formats are added or removed here.
            case "numbering":
                var n = _settings.Copy<NumberingSettings>();
                // Remembers which format key each pair of fields belongs to, because the labels
                // alone cannot be mapped back.
                var fields = new List<(string Key, TextFieldVm Prefix, NumberFieldVm Padding)>();
                // Sorting by key keeps the order of the fields the same from one build to the
                // next.
                foreach (var (key2, f) in n.Formats.OrderBy(k => k.Key))
                {
                    // The label comes from the key "Seq." plus the format key. Prefixes are
                    // limited to 12 characters.
                    var prefix = form.Add(new TextFieldVm { Label = L.T("Seq." + key2), Value = f.Prefix, LeftToRight = true, MaxLength = 12 });
                    var padding = form.Add(new NumberFieldVm { Label = L.T("Set.Padding"), Decimals = 0, Min = 1, Max = 12, Text = f.Padding.ToString() });
                    fields.Add((key2, prefix, padding));
                }
                _save = () =>
                {
                    // لا يمس القيمة التالية
                    foreach (var (k, prefix, padding) in fields)
                        n.Formats[k] = new SequenceFormat(prefix.Value.Trim(), (int)padding.Value);
                    // Only keys captured when the form was built are written back.
                    return _settings.SaveCheckedAsync(n);
                };
                break;

            // WhatsApp number, email report switch, SMTP connection settings, and an optional test
            // email that is sent after saving.
            case "owner":
                var o = _settings.Copy<OwnerReportSettings>();
                // Taken from the service provider on each build. GetRequiredService throws if the
                // service is not registered.
                var owner = Ui.Services.GetRequiredService<IOwnerReportService>();
                form.Add(new SectionFieldVm { Label = L.T("Set.OwnerWhatsApp") });
                var phone2 = form.Add(new TextFieldVm { Label = L.T("Set.WhatsAppNumber"), Hint = L.T("Set.WhatsAppHint"), Value = o.WhatsAppNumber ?? "", LeftToRight = true });
                form.Add(new SectionFieldVm { Label = L.T("Set.OwnerEmail") });
                var enabled3 = form.Add(new BoolFieldVm { Label = L.T("Set.EmailEnabled"), Value = o.EmailEnabled });
                var to = form.Add(new TextFieldVm { Label = L.T("Set.EmailTo"), Hint = L.T("Set.EmailToHint"), Value = o.ToAddresses ?? "", LeftToRight = true });
                var from = form.Add(new TextFieldVm { Label = L.T("Set.EmailFrom"), Value = o.FromAddress ?? "", LeftToRight = true });
                var host = form.Add(new TextFieldVm { Label = L.T("Set.SmtpHost"), Hint = L.T("Set.SmtpHint"), Value = o.SmtpHost ?? "", LeftToRight = true });
                // The port range matches valid TCP ports, 1 to 65535.
                var port = form.Add(new NumberFieldVm { Label = L.T("Set.SmtpPort"), Decimals = 0, Min = 1, Max = 65535, Text = o.SmtpPort.ToString() });
                var ssl = form.Add(new BoolFieldVm { Label = L.T("Set.SmtpUseSsl"), Value = o.SmtpSsl });
                var user = form.Add(new TextFieldVm { Label = L.T("Set.SmtpUser"), Value = o.SmtpUser ?? "", LeftToRight = true });
                // لا تُعرض كلمة السر المحفوظة — خانة فارغة تعني الإبقاء عليها
                var password = form.Add(new PasswordFieldVm
                {
                    Label = L.T("Set.SmtpPassword"),
                    Hint = L.T(o.SmtpPasswordProtected is null ? "Set.SmtpPasswordHint" : "Set.SmtpPasswordKeep")
                });
                // The checkbox always starts unticked, so a test email is sent only when it is
                // ticked for this save.
                var test = form.Add(new BoolFieldVm { Label = L.T("Set.SendTestEmail"), Value = false });
                _save = async () =>
                {
                    o.WhatsAppNumber = phone2.Value.Trim();
                    o.EmailEnabled = enabled3.Value;
                    o.ToAddresses = to.Value.Trim();
                    o.FromAddress = from.Value.Trim();
                    o.SmtpHost = host.Value.Trim();
                    o.SmtpPort = (int)port.Value;
                    o.SmtpSsl = ssl.Value;
                    o.SmtpUser = user.Value.Trim();
                    // An empty password field keeps the stored protected value. Only a typed
                    // password replaces it, and it is stored as ProtectPassword's result, not as
                    // plain text.
                    if (!string.IsNullOrEmpty(password.Value))
                        o.SmtpPasswordProtected = owner.ProtectPassword(password.Value);
                    // Saved before the test send, so the test runs only after the new settings are
                    // stored.
                    await _settings.SaveCheckedAsync(o);
                    // The typed password is cleared so a later save does not protect and store it
                    // again.
                    password.Value = "";
                    if (test.Value)
                    {
                        // The checkbox is reset before sending, so a failed send does not leave it
                        // ticked. If the send throws, the success toast is not shown.
                        test.Value = false;
                        await owner.SendTestEmailAsync();
                        global::GalreVik.App.Infrastructure.ViewModelBase.Ui.Toast(global::GalreVik.App.Infrastructure.ViewModelBase.L.T("Set.TestEmailSent"), ToastKind.Success);
                    }
                };
                break;

            // The panel gets a LicenseService from the service provider. No save action is set,
            // and CanSave hides saving for this key.
            case "license":
                Content = new LicensePanelVm(Ui.Services.GetRequiredService<LicenseService>());
                return;

            // The demo panel has no save action either, and CanSave is false for this key as well.
            case "demo":
                // لا حقل هنا
                Content = new DemoPanelVm(_demo);
                return;
        }

        // Reached only by the form-based cases and by keys that match no case.
        Content = form;
    }

    // قيم الحقل العددية — يقبل الفاصلة العشرية والفصل بفاصلة أو فراغ
    private static List<decimal> ParseList(string text)
        => text.Split(new[] { ',', '،', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
               .Select(s => Fmt.TryParseDecimal(s, out var d) ? d : -1m)
               .Where(d => d > 0)
               .Distinct().ToList();

    /// <summary>
    /// False only for the demo and license sections. A null Section also gives true, because a null
    /// key matches neither name.
    /// </summary>
    public bool CanSave => Section?.Key is not ("demo" or "license");

    /// <summary>
    /// Does nothing without a save action, or when the form check fails. Panels are not FormVm, so
    /// they skip the form check.
    /// </summary>
    [RelayCommand]
    private async Task Save()
    {
        if (_save is null) return;
        if (Content is FormVm form && !form.Validate()) return;

        // On success the same section is rebuilt and its settings read again, so the fields show
        // what was actually stored. That includes trimmed texts, the sorted denominations and the
        // imported logo path, and it clears the password and test fields.
        if (await RunAsync(_save, "Common.Saved") && Section is not null)
            Build(Section.Key);
    }
}
