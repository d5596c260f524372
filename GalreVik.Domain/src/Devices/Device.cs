/*
 * Defines printer and terminal records. A printer has a role, a connection kind that defaults to
 * Simulation, an optional Windows printer name or host and port, and paper settings. A terminal
 * refers to printers by id and describes how its cash drawer is wired.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Devices;

public sealed class PrinterDevice : Entity, IActivatable
{
    public string Name { get; set; } = "";
    public PrinterRole Role { get; set; }
    public PrinterConnection Connection { get; set; } = PrinterConnection.Simulation;
    /// <summary>GDI name for Windows printers.</summary>
    public string? WindowsPrinterName { get; set; }
    public string? Host { get; set; }
    public int Port { get; set; } = 9100;
    /// <summary>
    /// By default a new printer uses 80 mm paper at 576 dots per line and cuts after printing.
    /// </summary>
    public int PaperWidthMm { get; set; } = 80;
    public int DotsPerLine { get; set; } = 576;
    public bool CutPaper { get; set; } = true;
    public bool IsActive { get; set; } = true;
}

/// <summary>A physical POS terminal: its own printers and cash-drawer wiring.</summary>
public sealed class Terminal : Entity, IActivatable
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Printers are linked by nullable ids, so a terminal holds no printer objects and may have
    /// none assigned.
    /// </summary>
    public Guid? ReceiptPrinterId { get; set; }
    public Guid? DocumentPrinterId { get; set; }
    public DrawerConnection DrawerConnection { get; set; }
    public Guid? DrawerPrinterId { get; set; }
    public int DrawerPin { get; set; }
    public string? DrawerSerialPort { get; set; }
    public int DrawerSerialBaud { get; set; } = 9600;
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// This stays null until something records the terminal being seen.
    /// </summary>
    public DateTime? LastSeenAt { get; set; }
}
