/*
 * Opens a cash drawer by sending an ESC/POS kick for the terminal's pin to a serial port or
 * through its receipt printer, or publishes a simulated-output event instead. OpenAsync reports
 * every outcome as a HardwareResult with a message key and does not throw. CheckAsync reports
 * readiness without sending anything: printer-based drawers defer to the injected printer service,
 * and serial drawers are checked against GetSerialPorts.
 */
using System.IO.Ports;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Hardware;
using GalreVik.Domain.Devices;
using GalreVik.Hardware.Printing;

namespace GalreVik.Hardware.Devices;

/// <summary>
/// Cash drawer connector: via the attached receipt printer (ESC/POS pulse), a serial
/// port, or simulation.
/// </summary>
public sealed class CashDrawerService : ICashDrawerService
{
    private readonly IEventBus _events;
    private readonly IAppLogger _log;
    private readonly IReceiptPrinterService _printers;

    public CashDrawerService(IEventBus events, IAppLogger log, IReceiptPrinterService printers)
    {
        _events = events;
        _log = log;
        _printers = printers;
    }

    public async Task<HardwareResult> OpenAsync(Terminal terminal, PrinterDevice? printer, CancellationToken ct = default)
    {
        // Every failure, a cancelled token included, is caught below, logged with the terminal
        // name and connection, and returned as Err.Drawer.Failed.
        try
        {
            switch (terminal.DrawerConnection)
            {
                case DrawerConnection.None:
                    return HardwareResult.Fail("Err.Drawer.NotConfigured");
                case DrawerConnection.Simulation:
                    _events.Publish(new SimulatedOutput("Drawer", "", $"{terminal.Name}: cash drawer opened (simulation)", terminal.Name, ""));
                    return HardwareResult.Ok(simulated: true);
                case DrawerConnection.Serial:
                    if (string.IsNullOrWhiteSpace(terminal.DrawerSerialPort))
                        return HardwareResult.Fail("Err.Drawer.NotConfigured");
                    // The blocking open and write run on the thread pool; the token only stops a
                    // start, and a write under way is bounded by the 2000 ms timeout instead.
                    await Task.Run(() =>
                    {
                        using var port = new SerialPort(terminal.DrawerSerialPort, terminal.DrawerSerialBaud)
                        { WriteTimeout = 2000 };
                        port.Open();
                        var pulse = EscPos.DrawerKick(terminal.DrawerPin);
                        port.Write(pulse, 0, pulse.Length);
                    }, ct);
                    return HardwareResult.Ok();
                case DrawerConnection.ViaReceiptPrinter:
                {
                    if (printer is null)
                        return HardwareResult.Fail("Err.Drawer.NoPrinter");
                    // Initialize is prepended here but not on the serial path, so the printer
                    // resets before the kick.
                    var pulse = EscPos.Initialize.Concat(EscPos.DrawerKick(terminal.DrawerPin)).ToArray();
                    switch (printer.Connection)
                    {
                        case PrinterConnection.NetworkEscPos:
                            await NetworkSender.SendAsync(printer.Host ?? "", printer.Port, pulse, ct);
                            return HardwareResult.Ok();
                        case PrinterConnection.Simulation:
                            _events.Publish(new SimulatedOutput("Drawer", "", $"{terminal.Name}: cash drawer opened via {printer.Name} (simulation)", terminal.Name, ""));
                            return HardwareResult.Ok(simulated: true);
                        // Any other printer connection sends the raw bytes through the Windows
                        // spooler, with an empty name when none is set.
                        default:
                            await Task.Run(() => RawSpooler.Send(printer.WindowsPrinterName ?? "", pulse, "AG WELRAREN drawer"), ct);
                            return HardwareResult.Ok();
                    }
                }
                default:
                    return HardwareResult.Fail("Err.Drawer.NotConfigured");
            }
        }
        catch (Exception ex)
        {
            _log.Error("Cash drawer failed", ex, new { terminal.Name, terminal.DrawerConnection });
            return HardwareResult.Fail("Err.Drawer.Failed", ex.Message);
        }
    }

    public async Task<DeviceStatus> CheckAsync(Terminal terminal, PrinterDevice? printer, CancellationToken ct = default)
    {
        switch (terminal.DrawerConnection)
        {
            case DrawerConnection.None:
                return new DeviceStatus(DeviceState.NotConfigured);
            case DrawerConnection.Simulation:
                return new DeviceStatus(DeviceState.Simulation);
            case DrawerConnection.Serial:
                // Only checks that the name is among the enumerated ports, ignoring case; the port
                // is not opened, so one held elsewhere still reads as Ready.
                return GetSerialPorts().Contains(terminal.DrawerSerialPort ?? "", StringComparer.OrdinalIgnoreCase)
                    ? new DeviceStatus(DeviceState.Ready, terminal.DrawerSerialPort)
                    : new DeviceStatus(DeviceState.Offline, terminal.DrawerSerialPort);
            // ViaReceiptPrinter and any unlisted connection report the printer's own status.
            default:
                return printer is null
                    ? new DeviceStatus(DeviceState.NotConfigured)
                    : await _printers.CheckAsync(printer, ct);
        }
    }

    public IReadOnlyList<string> GetSerialPorts()
    {
        // Names come back sorted, and an enumeration failure gives an empty list instead of an
        // exception.
        try { return SerialPort.GetPortNames().Order().ToList(); }
        catch { return Array.Empty<string>(); }
    }
}
