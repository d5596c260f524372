/*
 * Jobs through the services the program registers (TestHost), called as the Hardware,
 * POS/Cash and Settings pages call them: this terminal and its devices, device tests and
 * status, the no-sale drawer opening, and the settings sections with their checked
 * save.
 */
using System.Net;
using System.Net.Sockets;
using GalreVik.Application.Cash;
using GalreVik.Application.Common;
using GalreVik.Application.Hardware;
using GalreVik.Application.Menu;
using GalreVik.Application.Orders;
using GalreVik.Application.Payments;
using GalreVik.Application.Printing;
using GalreVik.Application.Security;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Common;
using GalreVik.Domain.Devices;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Security;
using GalreVik.Domain.Settings;
using GalreVik.Infrastructure;

namespace GalreVik.Tests.Jobs;

public sealed class HardwareSettingsJobTests
{
    [Fact]
    public async Task The_first_start_makes_this_terminal_and_the_page_edits_its_printers_drawer_and_readers()
    {
        await using var first = await TestHost.StartAsync();
        var config = first.Get<IHardwareConfigService>();
        var terminal = await config.GetTerminalAsync();
        // First start creates exactly one printer, and it becomes the terminal's receipt printer.
        var receipt = Assert.Single(await config.GetPrintersAsync());
        // The terminal Id matches the identity stored under the host's paths, which is how the
        // restart below finds the same terminal.
        Assert.Equal(TerminalIdentity.Load(first.Paths), terminal.Id);
        // Defaults: code T01, the machine name as the terminal name, and the drawer driven through
        // the receipt printer.
        Assert.Equal(("T01", Environment.MachineName, (Guid?)receipt.Id, DrawerConnection.ViaReceiptPrinter, (Guid?)receipt.Id),
            (terminal.Code, terminal.Name, terminal.ReceiptPrinterId, terminal.DrawerConnection, terminal.DrawerPrinterId));

        var kitchen = await config.SavePrinterAsync(new PrinterDevice
            { Name = "Kitchen", Role = PrinterRole.Kitchen, Connection = PrinterConnection.NetworkEscPos, Host = "192.168.1.50", Port = 9100 });
        kitchen.Name = "Hot kitchen";
        // Saving the object returned by the first save edits that printer instead of adding
        // another one.
        await config.SavePrinterAsync(kitchen);
        (terminal.Name, terminal.DrawerPin) = ("Front till", 1);
        await config.SaveTerminalAsync(terminal);
        terminal.Name = " ";
        // A blank terminal name is refused with Err.Required.
        await first.Refused("Err.Required", () => config.SaveTerminalAsync(terminal));
        // Three HardwareChange entries match the three saves that succeeded. The refused save adds
        // none.
        Assert.Equal(3, (await first.Audit("HardwareChange")).Count);
        var settings = first.Get<ISettingsService>();
        await settings.SaveCheckedAsync(new NfcSettings { Mode = NfcReaderMode.Simulation });
        await settings.SaveCheckedAsync(new BarcodeSettings { Enabled = true, Prefix = "#", MinLength = 4, MaxKeyIntervalMs = 30 });

        // A restart finds the same terminal and applies the reader settings (App.ApplySettings → Configure).
        await using var second = await first.RestartAsync();
        config = second.Get<IHardwareConfigService>();
        // The restart reuses the stored terminal instead of creating a second one.
        Assert.Single(await config.GetTerminalsAsync());
        terminal = await config.GetTerminalAsync();
        Assert.Equal(("Front till", 1), (terminal.Name, terminal.DrawerPin));
        // Printers are listed with the first-start receipt printer first, then the kitchen printer
        // under its new name.
        Assert.Equal([receipt.Name, "Hot kitchen"], (await config.GetPrintersAsync()).Select(p => p.Name));
        Assert.Equal(DeviceState.Simulation, second.Get<INfcReaderService>().GetStatus().State);
        var scanner = second.Get<IBarcodeScannerService>();
        string? scanned = null;
        scanner.Scanned += (_, code) => scanned = code;
        long t = 0;
        // Keys arrive 5 ms apart, inside the 30 ms limit set above. The eight characters after the
        // # prefix meet the minimum length of 4.
        foreach (var c in "#62812345") scanner.ProcessCharacter(c, t += 5);
        // ProcessEnter returns true when it accepts the buffered keys as a scan.
        Assert.True(scanner.ProcessEnter(t + 5));
        // The scanned code is passed on without its # prefix.
        Assert.Equal("62812345", scanned);
    }

    [Theory] // A printer the page would save wrongly
    [InlineData(PrinterConnection.NetworkEscPos, 80, "Err.Printer.Network")]
    [InlineData(PrinterConnection.WindowsDriver, 80, "Err.Printer.WindowsName")]
    [InlineData(PrinterConnection.Simulation, 300, "Err.Printer.Width")]
    public async Task A_printer_without_its_address_or_with_a_wrong_width_is_refused(PrinterConnection connection, int width, string code)
    {
        await using var host = await TestHost.StartAsync();
        await host.Refused(code, () => host.Get<IHardwareConfigService>().SavePrinterAsync(
            new PrinterDevice { Name = "Bar", Connection = connection, PaperWidthMm = width }));
    }

    [Fact]
    public async Task Test_pages_a_drawer_test_and_the_status_of_each_device()
    {
        await using var host = await TestHost.StartAsync();
        var config = host.Get<IHardwareConfigService>();
        var front = await config.SavePrinterAsync(new PrinterDevice { Name = "Front", Connection = PrinterConnection.Simulation });
        var grill = await config.SavePrinterAsync(new PrinterDevice { Name = "Grill", Role = PrinterRole.Kitchen, Connection = PrinterConnection.Simulation });
        var terminal = await config.GetTerminalAsync();
        (terminal.ReceiptPrinterId, terminal.DrawerPrinterId) = (front.Id, front.Id);
        await config.SaveTerminalAsync(terminal);
        var print = host.Get<IPrintService>();
        var drawer = host.Get<IDrawerController>();

        foreach (var printer in new[] { front, grill })
        {
            // A simulated test page is written to a file, and Detail holds that file's path.
            var page = await print.PrintTestAsync(printer.Id);
            Assert.True(page is { Success: true, Simulated: true });
            var text = await File.ReadAllTextAsync(page.Detail!);
            Assert.Contains("*** PRINTER TEST / اختبار الطابعة ***", text);
            Assert.Contains(printer.Name, text);
        }
        Assert.True(await drawer.TestAsync() is { Success: true, Simulated: true });
        // A drawer test is audited as a manual opening with the description "hardware test".
        Assert.Equal("hardware test", Assert.Single(await host.Audit("ManualDrawerOpen")).Description);

        // HardwareVm.RefreshStatus: the receipt printer, the drawer through it, the reader, and a
        // network printer on a loopback port nothing listens on.
        var printers = host.Get<IReceiptPrinterService>();
        // Port 0 asks the system for a free port. Stopping the listener at once leaves a port that
        // nobody is listening on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var silent = await config.SavePrinterAsync(new PrinterDevice { Name = "Bar", Connection = PrinterConnection.NetworkEscPos, Host = "127.0.0.1", Port = port });
        Assert.Equal(DeviceState.Simulation, (await printers.CheckAsync(front)).State);
        Assert.Equal(DeviceState.Simulation, (await drawer.GetStatusAsync()).State);
        // With no reader configured on this host, the NFC reader reports NotConfigured.
        Assert.Equal(DeviceState.NotConfigured, host.Get<INfcReaderService>().GetStatus().State);
        // The network printer on the closed port reports Offline.
        Assert.Equal(DeviceState.Offline, (await printers.CheckAsync(silent)).State);

        await host.AddUserAsync("sara", "Cashier123");
        await host.SignInAsync("sara", "Cashier123");
        // A newly added cashier lacks the permission needed to print a test page.
        await host.Refused("Err.Permission", () => print.PrintTestAsync(front.Id));
    }

    [Fact]
    public async Task A_no_sale_opening_is_approved_recorded_on_the_shift_and_audited_though_the_drawer_fails()
    {
        await using var host = await TestHost.StartAsync();
        // A manager with PIN 1357 will approve the cashier's request below.
        var boss = await host.AddUserAsync("boss", "Manager123", SystemRoles.Manager, "1357");
        await host.AddUserAsync("sara", "Cashier123");
        await host.SignInAsync("sara", "Cashier123");
        var shifts = host.Get<IShiftService>();
        var shift = await shifts.OpenAsync(0, null);
        var drawer = host.Get<IDrawerController>();
        // A blank reason is refused before any permission check.
        await host.Refused("Err.Reason.Required", () => drawer.OpenManualAsync(" "));
        // The cashier lacks DrawerOpen. The exception names exactly the permission that needs
        // approval.
        var asked = await Assert.ThrowsAsync<AuthorizationRequiredException>(() => drawer.OpenManualAsync("Change for 20"));
        Assert.Equal([Permissions.DrawerOpen], asked.Permissions);
        // The manager's PIN approval returns a token for these permissions and this reason.
        var token = await host.Get<IManagerApprovalService>().ApproveAsync(new()
            { Permissions = asked.Permissions, Method = AuthMethod.Pin, UserId = boss.Id, Secret = "1357", Reason = "Change for 20" });

        // The retry with the token passes the permission check.
        var result = await drawer.OpenManualAsync("Change for 20", token);

        // The first-start receipt printer that drives the drawer names no Windows printer yet.
        Assert.Equal((false, "Err.Drawer.Failed"), (result.Success, result.ErrorKey));
        // The opening is recorded on the shift even though the drawer itself failed, with the
        // approving manager as AuthorizedBy.
        var record = Assert.Single(await shifts.GetTransactionsAsync(shift.Id), c => c.Type == CashTransactionType.DrawerOpen);
        Assert.Equal(("Change for 20", (Guid?)boss.Id), (record.Reason, record.AuthorizedBy));
        Assert.Equal(1, (await shifts.GetSummaryAsync(shift.Id)).ManualDrawerOpenings);
        var audit = Assert.Single(await host.Audit("ManualDrawerOpen"));
        // The audit entry points at the shift and keeps the reason and the approving manager.
        Assert.Equal(((Guid?)shift.Id, "Change for 20", (Guid?)boss.Id), (audit.EntityId, audit.Reason, audit.AuthorizedById));
    }

    [Fact]
    public async Task The_restaurant_profile_and_logo_head_the_receipt()
    {
        await using var host = await TestHost.StartAsync();
        var settings = host.Get<ISettingsService>();
        var png = Path.Combine(host.Dir, "logo.png");
        await File.WriteAllBytesAsync(png, [0x89, 0x50, 0x4E, 0x47]);
        // Copy returns a separate object. The refused save at the end therefore leaves Current
        // unchanged, as the last assertion shows.
        var profile = settings.Copy<RestaurantProfile>();
        (profile.NameEn, profile.NameAr, profile.Phone) = ("Galre Grill", "", "22223333");
        // ImportImageAsync stores the image and returns the value used as LogoFile.
        profile.LogoFile = await host.Get<IMenuService>().ImportImageAsync(png);
        await settings.SaveCheckedAsync(profile);
        await host.OpenShiftAsync(0);

        var receipt = await host.Get<IPrintService>().BuildReceiptPreviewAsync((await host.OrderAsync(1m, null)).Id);

        // The first image block on the receipt holds exactly the imported file's bytes.
        Assert.Equal(await File.ReadAllBytesAsync(png), receipt.Blocks.OfType<PrintImage>().First().Png);
        Assert.Contains("Galre Grill", receipt.ToPlainText());
        Assert.Contains("Tel: 22223333", receipt.ToPlainText());
        profile.NameEn = " ";
        await host.Refused("Err.Required", () => settings.SaveCheckedAsync(profile));
        // After the refused save, the current profile still has the name that was saved earlier.
        Assert.Equal("Galre Grill", settings.Current<RestaurantProfile>().NameEn);
    }

    [Fact]
    public async Task A_disabled_order_type_and_the_open_shift_rule_decide_new_orders()
    {
        await using var host = await TestHost.StartAsync();
        var settings = host.Get<ISettingsService>();
        var orders = host.Get<IOrderService>();
        var pos = settings.Copy<PosSettings>();
        pos.EnabledOrderTypes.Remove(OrderType.Delivery);
        await settings.SaveCheckedAsync(pos);
        // RequireOpenShift is still on here, so with no shift open even an enabled order type is
        // refused.
        await host.Refused("Err.Shift.NotOpen", () => orders.CreateAsync(new NewOrderRequest { Type = OrderType.Takeaway }));

        pos.RequireOpenShift = false;
        await settings.SaveCheckedAsync(pos);

        // Once the rule is off, an order is created without a shift, and ShiftId is null.
        Assert.Null((await orders.CreateAsync(new NewOrderRequest { Type = OrderType.Takeaway })).ShiftId);
        // Delivery was removed from the enabled types, so it is refused even with no shift needed.
        await host.Refused("Err.Order.TypeDisabled", () => orders.CreateAsync(new NewOrderRequest { Type = OrderType.Delivery }));
    }

    [Fact]
    public async Task Numbering_cash_rounding_and_the_receipt_footer_reach_the_next_order()
    {
        await using var host = await TestHost.StartAsync();
        var settings = host.Get<ISettingsService>();
        var numbering = settings.Copy<NumberingSettings>();
        // Prefix TG- with five digits makes the first order number TG-00001.
        numbering.Formats[Sequences.Order] = new("TG-", 5);
        await settings.SaveCheckedAsync(numbering);
        var currency = settings.Copy<CurrencySettings>();
        (currency.CashRoundingStep, currency.Denominations) = (0.050m, [20, 10, 5, 1, 0.5m]);
        await settings.SaveCheckedAsync(currency);
        var receipt = settings.Copy<ReceiptSettings>();
        receipt.FooterEn = "Thank you for dining with us";
        await settings.SaveCheckedAsync(receipt);
        await host.OpenShiftAsync(0);

        var order = await host.OrderAsync(1.234m, null);

        // The 1.234 total is rounded to the nearest 0.050: 1.25 is 0.016 away and 1.20 is 0.034
        // away, so the total becomes 1.25.
        Assert.Equal(("TG-00001", 1.25m), (order.Number, order.Total));
        Assert.Contains(receipt.FooterEn, (await host.Get<IPrintService>().BuildReceiptPreviewAsync(order.Id)).ToPlainText());
        // The saved denominations come back in the same order.
        Assert.Equal([20, 10, 5, 1, 0.5m], settings.Current<CurrencySettings>().Denominations);
    }

    [Fact]
    public async Task A_new_payment_method_asks_for_its_reference_and_a_new_void_reason_is_offered()
    {
        await using var host = await TestHost.StartAsync();
        var settings = host.Get<ISettingsService>();
        var methods = settings.Copy<PaymentMethodsSettings>();
        methods.Methods.Add(new() { Code = "talabat", NameEn = "Talabat", Kind = PaymentKind.Other, RequiresReference = true, DisplayOrder = 5 });
        await settings.SaveCheckedAsync(methods);
        var pos = settings.Copy<PosSettings>();
        pos.VoidReasons.Add(new("burnt", "Burnt", "محروق"));
        await settings.SaveCheckedAsync(pos);
        await host.OpenShiftAsync(0);
        var order = await host.OrderAsync(2m, null);

        // The new method has RequiresReference set, so a payment line without a reference is
        // refused.
        await host.Refused("Err.Payment.Reference", () => host.PayAsync(order, new PaymentLine("talabat", 2m)));
        var paid = await host.PayAsync(order, new PaymentLine("talabat", 2m, Reference: "TB-7781"));

        Assert.True(paid.FullyPaid);
        Assert.Equal(("talabat", "TB-7781"), (paid.Payments[0].MethodCode, paid.Payments[0].Reference));
        // The new reason is added after the existing "other" reason.
        Assert.Equal(["other", "burnt"], settings.Current<PosSettings>().VoidReasons.Select(r => r.Code));
    }

    [Fact]
    public async Task Pin_sign_in_turned_off_a_longer_password_and_a_lockout_after_one_failure()
    {
        await using var host = await TestHost.StartAsync();
        var settings = host.Get<ISettingsService>();
        var sara = await host.AddUserAsync("sara", "Cashier123", pin: "2468");
        var security = settings.Copy<SecuritySettings>();
        (security.AllowPinLogin, security.LockoutThreshold, security.MinPasswordLength) = (false, 1, 12);
        await settings.SaveCheckedAsync(security);
        var auth = host.Get<IAuthenticationService>();

        // With PIN sign-in off, even the correct PIN is refused.
        await host.Refused("Err.Login.PinDisabled", () => auth.LoginWithPinAsync(sara.Id, "2468"));
        // An 11-character password is shorter than the new minimum of 12.
        await host.Refused("Err.Password.TooShort", () => host.AddUserAsync("ali", "Waiter12345"));
        // With a threshold of 1, the very first wrong password already answers Err.Login.Locked.
        await host.Refused("Err.Login.Locked", () => auth.LoginAsync("sara", "wrong1"));
    }

    [Theory] // Each section refuses a value its page does not allow, naming the field
    [InlineData("EnabledOrderTypes", "Err.Required")]
    [InlineData("KitchenWarnMinutes", "Err.Settings.Range")]
    [InlineData("Copies", "Err.Settings.Range")]
    [InlineData("Code", "Err.Required")]
    [InlineData("Decimals", "Err.Settings.Range")]
    [InlineData("order", "Err.Settings.Range")]
    [InlineData("MinPasswordLength", "Err.Settings.Range")]
    public async Task A_section_with_a_wrong_value_is_refused_naming_the_field(string field, string code)
    {
        await using var host = await TestHost.StartAsync();
        var settings = host.Get<ISettingsService>();
        // Each case saves a section with a single wrong field. For example, "order" is a numbering
        // format with 0 digits.
        Func<Task> save = field switch
        {
            "EnabledOrderTypes" => () => settings.SaveCheckedAsync(new PosSettings { EnabledOrderTypes = [] }),
            "KitchenWarnMinutes" => () => settings.SaveCheckedAsync(new PosSettings { KitchenWarnMinutes = 0 }),
            "Copies" => () => settings.SaveCheckedAsync(new ReceiptSettings { Copies = 6 }),
            "Code" => () => settings.SaveCheckedAsync(new CurrencySettings { Code = "" }),
            "Decimals" => () => settings.SaveCheckedAsync(new CurrencySettings { Decimals = 5 }),
            "order" => () => settings.SaveCheckedAsync(new NumberingSettings { Formats = { [Sequences.Order] = new("TG-", 0) } }),
            _ => () => settings.SaveCheckedAsync(new SecuritySettings { MinPasswordLength = 5 }),
        };
        var refused = await Assert.ThrowsAsync<BusinessException>(save);
        // The first error argument is the name of the field that failed, so the page can point to
        // it.
        Assert.Equal((code, (object)field), (refused.Code, refused.Args[0]));
    }
}
