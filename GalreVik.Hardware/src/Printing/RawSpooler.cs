/*
 * Sends bytes to a Windows printer as a RAW spooler job through winspool.drv, so ESC/POS reaches
 * the printer unchanged. The driver must accept the RAW datatype, as POS printer drivers do.
 * Windows only; failures throw.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GalreVik.Hardware.Printing;

/// <summary>Raw print jobs through the Windows spooler.</summary>
public static class RawSpooler
{
    public static void Send(string printerName, byte[] data, string documentName)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("The Windows print spooler is not available");
        if (string.IsNullOrWhiteSpace(printerName)) throw new ArgumentException("No Windows printer name set", nameof(printerName));
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero)) throw new Win32Exception();
        try
        {
            var info = new DocInfo { DocName = documentName, DataType = "RAW" };
            if (StartDocPrinter(printer, 1, ref info) == 0) throw new Win32Exception();
            try
            {
                if (!StartPagePrinter(printer)) throw new Win32Exception();
                var written = WritePrinter(printer, data, data.Length, out var count) && count == data.Length;
                var error = Marshal.GetLastPInvokeError();
                EndPagePrinter(printer);
                if (!written) throw new Win32Exception(error);
            }
            finally { EndDocPrinter(printer); }
        }
        finally { ClosePrinter(printer); }
    }

    /// <summary>DOC_INFO_1: document name, no output file, datatype RAW.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        public string DocName;
        public string? OutputFile;
        public string DataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out nint printer, nint defaults);
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(nint printer, int level, ref DocInfo info);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(nint printer);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(nint printer, byte[] data, int length, out int written);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(nint printer);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(nint printer);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint printer);
}
