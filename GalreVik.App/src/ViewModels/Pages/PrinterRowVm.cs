/*
 * Wraps one printer device as a list row, turning its role, connection and target into display
 * text through Loc.Instance, and holding status text and kind that start empty and "Muted".
 */
using GalreVik.App.Infrastructure;
using GalreVik.Domain.Devices;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreVik.App.ViewModels.Pages;

public sealed partial class PrinterRowVm : ObservableObject
{
    public PrinterDevice Printer { get; }

    public PrinterRowVm(PrinterDevice printer)
    {
        Printer = printer;
        _status = "";
        _statusKind = "Muted";
    }

    public string Name => Printer.Name;
    public string Role => Loc.Instance.Enum<PrinterRole>(Printer.Role);
    public string Connection => Loc.Instance.Enum<PrinterConnection>(Printer.Connection);

    /// <summary>
    /// Network printers show host:port, simulated ones a localized note, and any other connection
    /// shows the system printer name, or empty when none is set.
    /// </summary>
    public string Target => Printer.Connection switch
    {
        PrinterConnection.NetworkEscPos => $"{Printer.Host}:{Printer.Port}",
        PrinterConnection.Simulation => Loc.Instance.T("Hw.SimulationTarget"),
        _ => Printer.WindowsPrinterName ?? ""
    };

    /// <summary>
    /// A width of 80 gives "80 mm".
    /// </summary>
    public string Paper => $"{Printer.PaperWidthMm} mm";

    public bool IsSimulation => Printer.Connection == PrinterConnection.Simulation;

    /// <summary>
    /// The generated Status and StatusKind properties notify bound views when set later, unlike the
    /// computed properties above, which raise no change events.
    /// </summary>
    [ObservableProperty] private string _status;
    [ObservableProperty] private string _statusKind;
}
