/*
 * Opens or checks the drawer for a terminal, optionally through a printer, and lists serial port
 * names for configuring a serial drawer.
 */
using GalreVik.Domain.Devices;

namespace GalreVik.Application.Hardware;

/// <summary>
/// The cash drawer has no data line (spec §14): it's pulsed from the terminal or
/// receipt printer, or by a COM/USB module. Transports here: ESC/POS over the
/// printer, and a DTR dwell over a serial port.
/// </summary>
public interface ICashDrawerService
{
    Task<HardwareResult> OpenAsync(Terminal terminal, PrinterDevice? printer, CancellationToken ct = default);
    Task<DeviceStatus> CheckAsync(Terminal terminal, PrinterDevice? printer, CancellationToken ct = default);
    IReadOnlyList<string> GetSerialPorts();
}
