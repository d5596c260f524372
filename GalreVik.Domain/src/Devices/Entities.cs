/*
 * Printer connection and role choices, and drawer connection choices. A drawer defaults to None.
 */
namespace GalreVik.Domain.Devices;

public enum PrinterConnection { WindowsDriver, WindowsRawEscPos, NetworkEscPos, Simulation }
public enum PrinterRole { Receipt, Kitchen, Document }
public enum DrawerConnection { None, ViaReceiptPrinter, Serial, Simulation }
