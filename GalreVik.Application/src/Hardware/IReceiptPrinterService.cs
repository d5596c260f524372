/*
 * Receipt printing contract: print a document to a configured printer, check its status, and list
 * installed printer names to choose from.
 */
using GalreVik.Domain.Devices;

namespace GalreVik.Application.Hardware;

/// <summary>
/// Spec §13.8 says 80mm receipts are ESC/POS. Skia cannot emit raw ESC/POS, and
/// the driver-based XPS render comes out blurry, tiny and centred on most 80mm
/// printers — so output goes to the driver as a raw job (the byte-identical
/// ESC/POS the spec wants).
/// </summary>
public interface IReceiptPrinterService
{
    Task<HardwareResult> PrintAsync(PrintDocument document, PrinterDevice printer, CancellationToken ct = default);
    /// <summary>
    /// Returns a device status without printing anything, for status displays.
    /// </summary>
    Task<DeviceStatus> CheckAsync(PrinterDevice printer, CancellationToken ct = default);

    /// <summary>Installed Windows printers (for device discovery / test print).</summary>
    IReadOnlyList<string> GetInstalledPrinters();
}
