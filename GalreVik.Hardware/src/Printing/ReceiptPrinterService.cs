/*
 * Prints a PrintDocument by the printer's connection: Simulation writes the document to the
 * simulation folder and publishes a SimulatedOutput; NetworkEscPos sends the ESC/POS raster to
 * Host:Port over TCP; WindowsRawEscPos sends the same bytes to the spooler as a raw job;
 * WindowsDriver prints the WPF visual through the Windows driver. Failures come back as a
 * HardwareResult, never as an exception. CheckAsync reports readiness without printing. The WPF
 * renderer is only in the net10.0-windows build: elsewhere the raster and driver printers fail
 * with a detail saying so, and no Windows printers are listed.
 */
using System.Net.Sockets;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Hardware;
using GalreVik.Domain.Devices;
#if WINDOWS
using System.Printing;
using System.Windows;
#endif

namespace GalreVik.Hardware.Printing;

/// <summary>Receipt and kitchen printing (one instance serves both contracts).</summary>
public sealed class ReceiptPrinterService : IReceiptPrinterService, IKitchenPrinterService
{
    private readonly IAppPaths _paths;
    private readonly IEventBus _events;
    private readonly IAppLogger _log;
    private readonly IClock _clock;

    public ReceiptPrinterService(IAppPaths paths, IEventBus events, IAppLogger log, IClock clock)
    {
        _paths = paths;
        _events = events;
        _log = log;
        _clock = clock;
    }

    public async Task<HardwareResult> PrintAsync(PrintDocument document, PrinterDevice printer, CancellationToken ct = default)
    {
        try
        {
            switch (printer.Connection)
            {
                case PrinterConnection.Simulation:
                    return HardwareResult.Ok(simulated: true, detail: await SimulateAsync(document, printer, ct));
                case PrinterConnection.NetworkEscPos when string.IsNullOrWhiteSpace(printer.Host):
                case PrinterConnection.WindowsRawEscPos or PrinterConnection.WindowsDriver when string.IsNullOrWhiteSpace(printer.WindowsPrinterName):
                    return HardwareResult.Fail("Err.Printer.NotConfigured");
#if WINDOWS
                case PrinterConnection.NetworkEscPos:
                    await NetworkSender.SendAsync(printer.Host!, printer.Port, await EscPosAsync(document, printer, ct), ct);
                    return HardwareResult.Ok();
                case PrinterConnection.WindowsRawEscPos:
                    var bytes = await EscPosAsync(document, printer, ct);
                    await Task.Run(() => RawSpooler.Send(printer.WindowsPrinterName!, bytes, $"AG WELRAREN {document.Kind} {document.Title}"), ct);
                    return HardwareResult.Ok();
                case PrinterConnection.WindowsDriver:
                    await Task.Run(() => StaRunner.Run(() => PrintThroughDriver(document, printer.WindowsPrinterName!)), ct);
                    return HardwareResult.Ok();
                default:
                    return HardwareResult.Fail("Err.Printer.NotConfigured");
#else
                default:
                    return HardwareResult.Fail("Err.Printer.Failed", "No renderer: this build (net10.0) has no WPF, so only Simulation printers print");
#endif
            }
        }
        catch (Exception ex)
        {
            _log.Error("Printing failed", ex, new { printer.Name, printer.Connection, document.Kind });
            return HardwareResult.Fail("Err.Printer.Failed", ex.Message);
        }
    }

    public async Task<DeviceStatus> CheckAsync(PrinterDevice printer, CancellationToken ct = default)
    {
        try
        {
            switch (printer.Connection)
            {
                case PrinterConnection.Simulation:
                    return new DeviceStatus(DeviceState.Simulation);
                case PrinterConnection.NetworkEscPos:
                    if (string.IsNullOrWhiteSpace(printer.Host)) return new DeviceStatus(DeviceState.NotConfigured);
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    using (var client = new TcpClient())
                    {
                        timeout.CancelAfter(TimeSpan.FromSeconds(2));
                        await client.ConnectAsync(printer.Host, printer.Port, timeout.Token);
                    }
                    return new DeviceStatus(DeviceState.Ready, $"{printer.Host}:{printer.Port}");
                default:
                    if (string.IsNullOrWhiteSpace(printer.WindowsPrinterName)) return new DeviceStatus(DeviceState.NotConfigured);
#if WINDOWS
                    using (var server = new LocalPrintServer())
                    {
                        var queue = FindQueue(server, printer.WindowsPrinterName);
                        if (queue is null) return new DeviceStatus(DeviceState.Offline, "not installed");
                        return queue.IsOffline ? new DeviceStatus(DeviceState.Offline, "offline")
                            : queue.IsOutOfPaper ? new DeviceStatus(DeviceState.Error, "out of paper")
                            : queue.IsPaperJammed ? new DeviceStatus(DeviceState.Error, "paper jam")
                            : queue.IsInError ? new DeviceStatus(DeviceState.Error, "error")
                            : new DeviceStatus(DeviceState.Ready, queue.FullName);
                    }
#else
                    return new DeviceStatus(DeviceState.Offline, "not installed");
#endif
            }
        }
        catch (Exception ex)
        {
            return new DeviceStatus(DeviceState.Offline, ex.Message);
        }
    }

    public IReadOnlyList<string> GetInstalledPrinters()
    {
#if WINDOWS
        try
        {
            using var server = new LocalPrintServer();
            return Queues(server).Select(q => q.FullName).Order().ToList();
        }
        catch { return Array.Empty<string>(); }
#else
        return Array.Empty<string>();
#endif
    }

    /// <summary>Writes the plain text (and, on Windows, the rendered PNG) and returns the file announced.</summary>
    private async Task<string> SimulateAsync(PrintDocument document, PrinterDevice printer, CancellationToken ct)
    {
        Directory.CreateDirectory(_paths.SimulationDirectory);
        var name = string.Join("_", $"{_clock.Now:yyyyMMdd-HHmmss-fff}-{document.Kind}-{document.Title}".Split(Path.GetInvalidFileNameChars()));
        var file = Path.Combine(_paths.SimulationDirectory, name + ".txt");
        await File.WriteAllTextAsync(file, document.ToPlainText(), ct);
#if WINDOWS
        var rendered = await Task.Run(() => ReceiptRenderer.Render(document, printer.DotsPerLine), ct);
        file = Path.ChangeExtension(file, ".png");
        await File.WriteAllBytesAsync(file, rendered.Png, ct);
#endif
        _events.Publish(new SimulatedOutput("Print", file, $"{printer.Name}: {document.Kind} {document.Title} (simulation)", printer.Name, $"{document.Kind}|{document.Title}"));
        return file;
    }

#if WINDOWS
    /// <summary>Reset, the raster, a short feed, and the cut when both the printer and the document want it.</summary>
    private static async Task<byte[]> EscPosAsync(PrintDocument document, PrinterDevice printer, CancellationToken ct)
    {
        var rendered = await Task.Run(() => ReceiptRenderer.Render(document, printer.DotsPerLine), ct);
        return [.. EscPos.Initialize, .. EscPos.Raster(rendered), .. EscPos.Feed(3), .. (printer.CutPaper && document.Cut ? EscPos.Cut() : [])];
    }

    /// <summary>Lays the visual out across the queue's printable width and prints it (runs on an STA thread).</summary>
    private static bool PrintThroughDriver(PrintDocument document, string printerName)
    {
        using var server = new LocalPrintServer();
        var queue = FindQueue(server, printerName) ?? throw new InvalidOperationException($"Printer '{printerName}' is not installed");
        var area = queue.GetPrintCapabilities().PageImageableArea;
        var width = area?.ExtentWidth ?? document.WidthMm * 96 / 25.4;
        var visual = ReceiptRenderer.BuildVisual(document, width);
        visual.Measure(new Size(width, double.PositiveInfinity));
        visual.Arrange(new Rect(new Point(area?.OriginWidth ?? 0, area?.OriginHeight ?? 0), visual.DesiredSize));
        visual.UpdateLayout();
        PrintQueue.CreateXpsDocumentWriter(queue).Write(visual);
        return true;
    }

    private static PrintQueueCollection Queues(LocalPrintServer server)
        => server.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]);

    private static PrintQueue? FindQueue(LocalPrintServer server, string name)
        => Queues(server).FirstOrDefault(q => q.FullName.Equals(name, StringComparison.OrdinalIgnoreCase));
#endif
}
