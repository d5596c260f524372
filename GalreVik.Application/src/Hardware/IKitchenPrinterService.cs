/*
 * Sends a print document to a kitchen printer device and returns a hardware result.
 */
using GalreVik.Domain.Devices;

namespace GalreVik.Application.Hardware;

public interface IKitchenPrinterService
{
    Task<HardwareResult> PrintAsync(PrintDocument document, PrinterDevice printer, CancellationToken ct = default);
}
