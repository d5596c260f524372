/*
 * The device services through AddAgRestaurantHardware: a simulated receipt is written and
 * announced, a network printer without a host is not configured, a simulated drawer opens and is
 * announced, the scanner tells a fast burst from typing, and a simulated NFC tap is raised.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Hardware;
using GalreVik.Domain.Devices;
using GalreVik.Domain.Settings;

namespace GalreVik.Tests.Hardware;

public sealed class DeviceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so each test gets its
    /// own host, and Assert.Single on Outputs sees only that test's output.
    /// </summary>
    readonly HardwareHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task A_receipt_on_a_simulation_printer_is_written_and_announced()
    {
        var printers = _host.Get<IReceiptPrinterService>();
        // One object serves both receipt and kitchen printing, which is why a later test can check
        // a kitchen printer through the receipt service.
        Assert.Same(printers, _host.Get<IKitchenPrinterService>());
        var doc = new PrintDocument { Kind = "Receipt", Title = "ORD-000042" }.Center("Galre").Row("Total", "1.500");

        var result = await printers.PrintAsync(doc, new PrinterDevice { Name = "Front", Connection = PrinterConnection.Simulation });

        // A simulation print reports Simulated and puts the path of the written file in Detail,
        // which is read back below.
        Assert.True(result.Success);
        Assert.True(result.Simulated);
        Assert.Contains("Total", File.ReadAllText(result.Detail!));
        var output = Assert.Single(_host.Outputs);
        // The announcement carries that file, the printer's Name, and the document's Kind and
        // Title joined by '|'.
        Assert.Equal(("Print", result.Detail, "Front", "Receipt|ORD-000042"), (output.Kind, output.FilePath, output.Device, output.Subject));
    }

    [Fact]
    public async Task A_network_printer_without_a_host_is_not_configured()
    {
        var printer = new PrinterDevice { Name = "Kitchen", Connection = PrinterConnection.NetworkEscPos, Host = null };

        // A network ESC/POS printer with a null Host fails with the NotConfigured key, and
        // CheckAsync reports the same printer as NotConfigured.
        var result = await _host.Get<IKitchenPrinterService>().PrintAsync(new PrintDocument().Text("x"), printer);

        Assert.False(result.Success);
        Assert.Equal("Err.Printer.NotConfigured", result.ErrorKey);
        Assert.Equal(DeviceState.NotConfigured, (await _host.Get<IReceiptPrinterService>().CheckAsync(printer)).State);
    }

    [Fact]
    public async Task A_simulation_drawer_opens_and_is_announced()
    {
        // The second argument is null; the terminal's Name is what the announcement records as the
        // device.
        var result = await _host.Get<ICashDrawerService>().OpenAsync(new Terminal { Name = "T1", DrawerConnection = DrawerConnection.Simulation }, null);

        Assert.True(result.Success && result.Simulated);
        var output = Assert.Single(_host.Outputs);
        Assert.Equal(("Drawer", "T1"), (output.Kind, output.Device));
    }

    [Fact]
    public void The_scanner_takes_a_fast_burst_as_one_scan_and_ignores_typing()
    {
        var scanner = _host.Get<IBarcodeScannerService>();
        // A scan needs at least 4 characters, each at most 30 ms after the one before.
        scanner.Configure(new BarcodeSettings { Enabled = true, MinLength = 4, MaxKeyIntervalMs = 30 });
        var scans = new List<string>();
        scanner.Scanned += (_, code) => scans.Add(code);

        long t = 1000;
        // Thirteen digits 8 ms apart stay inside the 30 ms window, so Enter completes a scan and
        // returns true.
        foreach (var c in "6281234567890") scanner.ProcessCharacter(c, t += 8);
        Assert.True(scanner.ProcessEnter(t += 8));
        // Five letters 250 ms apart break the window, so Enter returns false and nothing is
        // raised.
        foreach (var c in "hello") scanner.ProcessCharacter(c, t += 250);
        Assert.False(scanner.ProcessEnter(t += 250));

        // Only the burst was raised, and only once.
        Assert.Equal(["6281234567890"], scans);
    }

    [Fact]
    public void A_simulated_tap_raises_CardScanned()
    {
        var nfc = _host.Get<INfcReaderService>();
        // With Simulation mode set first, the tap reports status Simulation and an event whose
        // Source is "simulation" and whose Uid is the one given.
        nfc.Configure(new NfcSettings { Mode = NfcReaderMode.Simulation });
        NfcCardScannedEventArgs? scanned = null;
        nfc.CardScanned += (_, e) => scanned = e;

        nfc.SimulateTap("04A1B2C3");

        Assert.Equal(DeviceState.Simulation, nfc.GetStatus().State);
        Assert.Equal(("04A1B2C3", "simulation"), (scanned?.Uid, scanned?.Source));
    }
}
