/*
 * Drives the hardware settings page. LoadAsync reads the terminal record and the printer list from
 * the config service, rebuilds the terminal, NFC and barcode forms from that data and from current
 * settings, then fills the device status cards and the per-printer status. Each save command
 * validates its form, writes the field values into a copy of the stored terminal or settings
 * object, and reloads the page when the save succeeds. The field objects are kept in private
 * fields between building and saving, so the save and visibility code expects LoadAsync to have
 * built the forms first. Printer edits run through a modal form dialog whose callback stores the
 * printer, and test commands report their outcome as a toast.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Common;
using GalreVik.Application.Hardware;
using GalreVik.Application.Printing;
using GalreVik.Application.Security;
using GalreVik.Domain.Devices;
using GalreVik.Domain.Settings;

namespace GalreVik.App.ViewModels.Pages;

public sealed partial class HardwareVm : PageVm
{
    private readonly IHardwareConfigService config;
    private readonly IReceiptPrinterService printers;
    private readonly IDrawerController drawer;
    private readonly ICashDrawerService drawerDevice;
    private readonly IPrintService print;
    private readonly INfcReaderService nfc;
    private readonly ISettingsService settings;

    public HardwareVm(IHardwareConfigService config, IReceiptPrinterService printers, IDrawerController drawer,
        ICashDrawerService drawerDevice, IPrintService print, INfcReaderService nfc, ISettingsService settings)
    {
        this.config = config; this.printers = printers; this.drawer = drawer; this.drawerDevice = drawerDevice;
        this.print = print; this.nfc = nfc; this.settings = settings;
    }

    public override string TitleKey => "Nav.Hardware";

    public ObservableCollection<PrinterRowVm> Printers { get; } = new();
    public ObservableCollection<DeviceCardVm> Devices { get; } = new();

    public FormVm TerminalForm { get; } = new();
    public FormVm NfcForm { get; } = new();
    public FormVm BarcodeForm { get; } = new();

    /// <summary>
    /// Fallback target for EditPrinter and TestPrinter when the command is invoked without a row
    /// parameter.
    /// </summary>
    [ObservableProperty] private PrinterRowVm? _selectedPrinter;
    [ObservableProperty] private string _terminalTitle = "";
    [ObservableProperty] private string _barcodeTest = "";
    [ObservableProperty] private string? _barcodeResult;

    /// <summary>
    /// Set by LoadAsync and null before it. SaveTerminal returns early while it is null, and status
    /// lookups compare against its printer ids through null-conditional access.
    /// </summary>
    private Terminal? terminal;

    /// <summary>
    /// Assigned by the Build methods and read back by the save commands and visibility handlers;
    /// default! only silences nullability, so these are usable only after the matching form has
    /// been built.
    /// </summary>
    private ChoiceFieldVm receiptPrinter = default!;
    private ChoiceFieldVm documentPrinter = default!;
    private ChoiceFieldVm drawerMode = default!;
    private ChoiceFieldVm drawerPrinter = default!;
    private ChoiceFieldVm drawerPin = default!;
    private ChoiceFieldVm serial = default!;
    private TextFieldVm terminalName = default!;
    private NumberFieldVm baud = default!;

    private ChoiceFieldVm nfcMode = default!;
    private ChoiceFieldVm nfcReader = default!;
    private NumberFieldVm nfcMin = default!;

    private BoolFieldVm barcodeEnabled = default!;
    private TextFieldVm barcodePrefix = default!;
    private NumberFieldVm barcodeMin = default!;
    private NumberFieldVm barcodeInterval = default!;

    /// <summary>
    /// The status refresh runs after RunAsync, and its returned value is not checked, so the cards
    /// are rebuilt even when the loading block reports failure.
    /// </summary>
    public override async Task LoadAsync(object? parameter = null)
    {
        await RunAsync(async () =>
        {
            terminal = await config.GetTerminalAsync();
            TerminalTitle = L.F("Hw.TerminalTitle", terminal.Name, terminal.Code);
            var list = await config.GetPrintersAsync();
            Printers.Clear();
            foreach (var printer in list) Printers.Add(new PrinterRowVm(printer));
            // Must follow the assignment of terminal, because BuildTerminalForm dereferences
            // terminal! for every initial value.
            BuildTerminalForm(list);
            BuildNfcForm();
            BuildBarcodeForm();
        });
        await RefreshStatusAsync();
    }

    private void BuildTerminalForm(IReadOnlyList<PrinterDevice> list)
    {
        TerminalForm.Fields.Clear();
        // Options start with a null-valued entry so a printer slot can be left unset; only active
        // printers are listed. Each label combines the printer name with its connection in
        // parentheses.
        var options = new[] { new Option(null, L.T("Common.None")) }
            .Concat(list.Where(p => p.IsActive).Select(p => new Option(p.Id, $"{p.Name} ({L.Enum(p.Connection)})"))).ToList();

        terminalName = TerminalForm.Add(new TextFieldVm { Label = L.T("Hw.TerminalName"), Required = true, Value = terminal!.Name });
        receiptPrinter = TerminalForm.Add(new ChoiceFieldVm { Label = L.T("Hw.ReceiptPrinter") }).With(options, terminal.ReceiptPrinterId);
        documentPrinter = TerminalForm.Add(new ChoiceFieldVm { Label = L.T("Hw.DocumentPrinter") }).With(options, terminal.DocumentPrinterId);
        drawerMode = TerminalForm.Add(new ChoiceFieldVm { Label = L.T("Hw.DrawerConnection") })
            .With(Enum.GetValues<DrawerConnection>().Select(d => new Option(d, L.Enum(d))), terminal.DrawerConnection);
        // With no stored drawer printer, the selection falls back to the terminal's receipt
        // printer.
        drawerPrinter = TerminalForm.Add(new ChoiceFieldVm { Label = L.T("Hw.DrawerPrinter") })
            .With(options, terminal.DrawerPrinterId ?? terminal.ReceiptPrinterId);
        // The two pin choices carry the values 0 and 1, which are matched against DrawerPin and
        // read back with Get<int> on save.
        drawerPin = TerminalForm.Add(new ChoiceFieldVm { Label = L.T("Hw.DrawerPin") })
            .With([new Option(0, "Pin 2"), new Option(1, "Pin 5")], terminal.DrawerPin);
        serial = TerminalForm.Add(new ChoiceFieldVm { Label = L.T("Hw.SerialPort") })
            .With(new[] { new Option(null, L.T("Common.None")) }.Concat(drawerDevice.GetSerialPorts().Select(p => new Option(p, p))), terminal.DrawerSerialPort);
        // Whole numbers only, limited to 1200 through 115200.
        baud = TerminalForm.Add(new NumberFieldVm { Label = L.T("Hw.Baud"), Decimals = 0, Min = 1200, Max = 115200, Text = terminal.DrawerSerialBaud.ToString() });

        // Re-runs visibility only when Selected changes, ignoring other property notifications.
        // The direct call that follows applies the stored mode once at build time.
        drawerMode.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ChoiceFieldVm.Selected)) UpdateDrawerFields(); };
        UpdateDrawerFields();
    }

    private void UpdateDrawerFields()
    {
        // Serial shows pin, port and baud and hides the drawer printer. ViaReceiptPrinter shows
        // printer and pin only. Any other mode hides all four. Hidden fields are still read by
        // SaveTerminal, so their values are saved as well.
        var mode = drawerMode.Get<DrawerConnection>();
        drawerPrinter.IsVisible = mode == DrawerConnection.ViaReceiptPrinter;
        drawerPin.IsVisible = mode is DrawerConnection.ViaReceiptPrinter or DrawerConnection.Serial;
        serial.IsVisible = mode == DrawerConnection.Serial;
        baud.IsVisible = mode == DrawerConnection.Serial;
    }

    private void BuildNfcForm()
    {
        var nfcSettings = settings.Current<NfcSettings>();
        NfcForm.Fields.Clear();
        nfcMode = NfcForm.Add(new ChoiceFieldVm { Label = L.T("Hw.NfcMode"), Hint = L.T("Hw.NfcModeHint") }).With(Enum.GetValues<NfcReaderMode>().Select(m => new Option(m, L.Enum(m))), nfcSettings.Mode);
        // The first option has a null value, so choosing it stores a null PcScReaderName. The
        // other entries come from the names that nfc.ListReaders returns.
        nfcReader = NfcForm.Add(new ChoiceFieldVm { Label = L.T("Hw.NfcReader") })
            .With([new Option(null, L.T("Hw.FirstReader")), .. nfc.ListReaders().Select(r => new Option(r, r))], nfcSettings.PcScReaderName);
        // Minimum key length is limited to 4 through 32.
        nfcMin = NfcForm.Add(new NumberFieldVm { Label = L.T("Hw.NfcMinLength"), Decimals = 0, Min = 4, Max = 32, Text = nfcSettings.KeyboardMinLength.ToString() });
    }

    private void BuildBarcodeForm()
    {
        var barcode = settings.Current<BarcodeSettings>();
        BarcodeForm.Fields.Clear();
        barcodeEnabled = BarcodeForm.Add(new BoolFieldVm { Label = L.T("Hw.BarcodeEnabled"), Value = barcode.Enabled });
        // A null stored prefix is shown as an empty text box.
        barcodePrefix = BarcodeForm.Add(new TextFieldVm { Label = L.T("Hw.BarcodePrefix"), Value = barcode.Prefix ?? "", LeftToRight = true });
        barcodeMin = BarcodeForm.Add(new NumberFieldVm { Label = L.T("Hw.BarcodeMin"), Decimals = 0, Min = 2, Max = 64, Text = barcode.MinLength.ToString() });
        // Minimum length is limited to 2 through 64, and the key interval to 15 through 500.
        barcodeInterval = BarcodeForm.Add(new NumberFieldVm { Label = L.T("Hw.BarcodeInterval"), Hint = L.T("Hw.BarcodeIntervalHint"), Decimals = 0, Min = 15, Max = 500, Text = barcode.MaxKeyIntervalMs.ToString() });
    }

    /// <summary>
    /// All four cards are added before any check runs, so they appear even when a check throws. The
    /// exception is only logged, and any cards or rows not reached keep whatever they held before.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        Devices.Clear();
        var receiptCard = new DeviceCardVm(L.T("Hw.ReceiptPrinter"), "\xE749");
        var drawerCard = new DeviceCardVm(L.T("Hw.Drawer"), "\xE8C7");
        var nfcCard = new DeviceCardVm(L.T("Hw.NfcReader"), "\xE8D7");
        var scannerCard = new DeviceCardVm(L.T("Hw.Scanner"), "\xE8EC");
        foreach (var card in new[] { receiptCard, drawerCard, nfcCard, scannerCard }) Devices.Add(card);

        try
        {
            // No match (no terminal, no receipt id, or an id absent from the loaded rows) shows
            // NotConfigured without a device check.
            var receipt = Printers.FirstOrDefault(p => p.Printer.Id == terminal?.ReceiptPrinterId);
            Apply(receiptCard, receipt is null ? new DeviceStatus(DeviceState.NotConfigured, null) : await printers.CheckAsync(receipt.Printer), receipt?.Name);
            Apply(drawerCard, await this.drawer.GetStatusAsync(), terminal is null ? null : L.Enum(terminal.DrawerConnection));
            Apply(nfcCard, nfc.GetStatus(), L.Enum(nfc.Mode));
            var barcode = settings.Current<BarcodeSettings>();
            // The scanner card reflects only the Enabled setting; no device is queried.
            Apply(scannerCard, new DeviceStatus(barcode.Enabled ? DeviceState.Ready : DeviceState.NotConfigured, L.T("Hw.KeyboardWedge")), null);

            // Printers are checked one after another, so one throwing check leaves the remaining
            // rows without a new status.
            foreach (var row in Printers)
            {
                var status = await printers.CheckAsync(row.Printer);
                row.Status = L.Enum(status.State);
                row.StatusKind = Kind(status.State);
            }
        }
        catch (Exception ex) { Ui.Log?.Warn("Hardware status failed", null, ex); }
    }

    /// <summary>
    /// Any state other than Ready, Offline or NotConfigured maps to "Bad".
    /// </summary>
    private static string Kind(DeviceState state) => state switch
    {
        DeviceState.Ready => "Ok",
        DeviceState.Offline => "Warn",
        DeviceState.NotConfigured => "Muted",
        _ => "Bad"
    };

    private void Apply(DeviceCardVm card, DeviceStatus status, string? detail)
    {
        card.Status = L.Enum(status.State);
        card.Kind = Kind(status.State);
        // Blank parts are dropped before joining: detail "Main" with a null status detail gives
        // "Main", and both present give "Main · X".
        card.Detail = string.Join(" · ", new[] { detail, status.Detail }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    [RelayCommand]
    private async Task SaveTerminal()
    {
        if (terminal is null || !TerminalForm.Validate()) return;
        // Only the result of Json.Clone is modified. The terminal field is replaced by the reload
        // that follows a successful save.
        var updated = Json.Clone(terminal);
        updated.Name = terminalName.Value.Trim();
        updated.ReceiptPrinterId = receiptPrinter.Get<Guid?>();
        updated.DocumentPrinterId = documentPrinter.Get<Guid?>();
        updated.DrawerConnection = drawerMode.Get<DrawerConnection>();
        updated.DrawerPrinterId = drawerPrinter.Get<Guid?>();
        updated.DrawerPin = drawerPin.Get<int>();
        updated.DrawerSerialPort = serial.Get<string>();
        // Decimals = 0 keeps the value whole before the int cast.
        updated.DrawerSerialBaud = (int)baud.Value;
        // The page reloads only when RunAsync reports success, which also rebuilds the forms from
        // the saved data.
        if (await RunAsync(() => config.SaveTerminalAsync(updated), "Common.Saved")) await LoadAsync();
    }

    [RelayCommand]
    private async Task SaveNfc()
    {
        if (!NfcForm.Validate()) return;
        // Edits go to the object from settings.Copy. The settings.Current instance that the forms
        // were built from is not written here.
        var current = settings.Copy<NfcSettings>();
        current.Mode = nfcMode.Get<NfcReaderMode>();
        current.PcScReaderName = nfcReader.Get<string>();
        current.KeyboardMinLength = (int)nfcMin.Value;
        if (await RunAsync(() => settings.SaveCheckedAsync(current), "Common.Saved")) await LoadAsync();
    }

    [RelayCommand]
    private async Task SaveBarcode()
    {
        if (!BarcodeForm.Validate()) return;
        var current = settings.Copy<BarcodeSettings>();
        current.Enabled = barcodeEnabled.Value;
        // Uses the trimmed text, unlike the untrimmed Value the form was filled with.
        current.Prefix = barcodePrefix.Trimmed;
        current.MinLength = (int)barcodeMin.Value;
        current.MaxKeyIntervalMs = (int)barcodeInterval.Value;
        if (await RunAsync(() => settings.SaveCheckedAsync(current), "Common.Saved")) await LoadAsync();
    }

    [RelayCommand]
    private Task AddPrinter() => EditPrinterAsync(new PrinterDevice { Name = "", Connection = PrinterConnection.WindowsDriver });

    [RelayCommand]
    private Task EditPrinter(PrinterRowVm? row)
    {
        // An explicit row wins over the selection; if both are null nothing happens.
        var target = row ?? SelectedPrinter;
        return target is null ? Task.CompletedTask : EditPrinterAsync(target.Printer);
    }

    private async Task EditPrinterAsync(PrinterDevice printer)
    {
        var installed = this.printers.GetInstalledPrinters();
        var form = new FormVm();
        var name = form.Add(new TextFieldVm { Label = L.T("Common.Name"), Required = true, Value = printer.Name });
        var role = form.Add(new ChoiceFieldVm { Label = L.T("Hw.Role") }).With(Enum.GetValues<PrinterRole>().Select(r => new Option(r, L.Enum(r))), printer.Role);
        var connection = form.Add(new ChoiceFieldVm { Label = L.T("Hw.Connection"), Span = 2 })
            .With(Enum.GetValues<PrinterConnection>().Select(c => new Option(c, L.Enum(c) + " — " + L.T("Hw.ConnHint." + c))), printer.Connection);
        // A stored printer name missing from the installed list is appended so the current value
        // stays selectable. For example, installed A and B with stored C gives A, B, C.
        var windows = form.Add(new ChoiceFieldVm { Label = L.T("Hw.WindowsPrinter"), Span = 2 })
            .With(installed.Select(p => new Option(p, p)).Concat(printer.WindowsPrinterName is { } w && !installed.Contains(w) ? [new Option(w, w)] : []), printer.WindowsPrinterName);
        var host = form.Add(new TextFieldVm { Label = L.T("Hw.Host"), Value = printer.Host ?? "", LeftToRight = true });
        var port = form.Add(new NumberFieldVm { Label = L.T("Hw.Port"), Decimals = 0, Min = 1, Max = 65535, Text = printer.Port.ToString() });
        var width = form.Add(new ChoiceFieldVm { Label = L.T("Hw.PaperWidth") }).With([new Option(58, "58 mm"), new Option(80, "80 mm"), new Option(210, "A4 (210 mm)")], printer.PaperWidthMm);
        var cut = form.Add(new BoolFieldVm { Label = L.T("Hw.Cut"), Value = printer.CutPaper });
        var active = form.Add(new BoolFieldVm { Label = L.T("Common.Active"), Value = printer.IsActive });

        void SyncVisibility()
        {
            // Windows printer visibility uses the enum's declaration order: every connection
            // declared up to WindowsRawEscPos shows it, so reordering PrinterConnection changes
            // which types show the field.
            var type = connection.Get<PrinterConnection>();
            windows.IsVisible = type <= PrinterConnection.WindowsRawEscPos;
            // Host and port appear only for NetworkEscPos, and cut only for WindowsDriver and
            // NetworkEscPos.
            port.IsVisible = host.IsVisible = type == PrinterConnection.NetworkEscPos;
            cut.IsVisible = type is PrinterConnection.WindowsDriver or PrinterConnection.NetworkEscPos;
        }
        connection.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ChoiceFieldVm.Selected)) SyncVisibility(); };
        SyncVisibility();

        // The save callback runs inside the dialog. A result of true triggers a reload so the
        // printer list and terminal options include the change.
        var result = await Ui.ShowAsync(new FormDialogVm(L.T(printer.Name.Length == 0 ? "Hw.AddPrinter" : "Hw.EditPrinter"), form, async () =>
        {
            var updated = Json.Clone(printer);
            updated.Name = name.Value.Trim();
            updated.Role = role.Get<PrinterRole>();
            updated.Connection = connection.Get<PrinterConnection>();
            updated.WindowsPrinterName = windows.Get<string?>();
            updated.Host = host.Trimmed;
            updated.Port = (int)port.Value;
            updated.PaperWidthMm = width.Get<int>();
            // Derived from the chosen width: 58 mm gives 384 dots, while 80 mm and A4 (210) give
            // 576.
            updated.DotsPerLine = updated.PaperWidthMm <= 58 ? 384 : 576;
            updated.CutPaper = cut.Value;
            updated.IsActive = active.Value;
            await config.SavePrinterAsync(updated);
        }, 680, "Common.Save"));
        if (result is true) await LoadAsync();
    }

    [RelayCommand]
    private async Task TestPrinter(PrinterRowVm? row)
    {
        var target = row ?? SelectedPrinter;
        if (target is null) return;
        OutputResult? result = null;
        // The lambda fills result, and a false RunAsync return exits early, so the toast code
        // relies on result being set once RunAsync reports success.
        if (!await RunAsync(async () => { result = await print.PrintTestAsync(target.Printer.Id); })) return;
        // On success the message tells a simulated print from a real one. On failure it uses the
        // result's ErrorKey, or a printer fallback key when none is given, followed by its Detail.
        Ui.Toast(result!.Success ? L.T(result.Simulated ? "Hw.TestSimulated" : "Hw.TestPrinted") : L.T(result.ErrorKey ?? "Err.Printer.Failed") + " " + result.Detail,
            result.Success ? ToastKind.Success : ToastKind.Error);
        // Statuses are rechecked so the cards and rows reflect the printer after the test.
        await RefreshStatusAsync();
    }

    [RelayCommand]
    private async Task TestReceipt()
    {
        // Uses the same receipt lookup as the status card, so the command warns in exactly the
        // cases where that card shows NotConfigured without a check.
        var target = Printers.FirstOrDefault(p => p.Printer.Id == terminal?.ReceiptPrinterId);
        if (target is null) { Ui.Toast(L.T("Err.Printer.NotConfigured"), ToastKind.Warning); return; }
        await TestPrinter(target);
    }

    [RelayCommand]
    private async Task TestKitchen()
    {
        // Picks the first active kitchen-role printer in list order.
        var target = Printers.FirstOrDefault(p => p.Printer.Role == PrinterRole.Kitchen && p.Printer.IsActive);
        if (target is null) { Ui.Toast(L.T("Hw.NoKitchenPrinter"), ToastKind.Warning); return; }
        await TestPrinter(target);
    }

    [RelayCommand]
    private async Task TestDrawer()
    {
        OutputResult? result = null;
        // Unlike the printer test, this does not refresh the status cards afterwards.
        if (!await RunAsync(async () => { result = await drawer.TestAsync(); })) return;
        Ui.Toast(result!.Success ? L.T(result.Simulated ? "Drawer.OpenedSimulation" : "Drawer.Opened") : L.T(result.ErrorKey ?? "Err.Drawer.Failed") + " " + result.Detail,
            result.Success ? ToastKind.Success : ToastKind.Error);
    }

    [RelayCommand]
    private async Task TestNfc()
    {
        // A null or blank dialog result shows nothing. Only the value from NfcCardHasher.Hint is
        // displayed, never the raw card string.
        var card = await Ui.ShowAsync<string?>(new ScanCardDialogVm(L.T("Hw.TestNfc")));
        if (!string.IsNullOrWhiteSpace(card)) await Ui.InfoAsync(L.T("Hw.TestNfc"), L.F("Hw.NfcRead", NfcCardHasher.Hint(card)));
    }

    [RelayCommand]
    private void CheckBarcode()
    {
        // Shows the trimmed input as the result and clears the box, ready for the next scan.
        if (string.IsNullOrWhiteSpace(BarcodeTest)) return;
        BarcodeResult = L.F("Hw.BarcodeRead", BarcodeTest.Trim());
        BarcodeTest = "";
    }
}
