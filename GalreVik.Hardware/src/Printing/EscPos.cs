/*
 * The few ESC/POS commands the printers and drawers need: reset, raster image (GS v 0), feed, cut
 * and drawer pulse. Each call returns a new array, so callers may concatenate or change it.
 */
namespace GalreVik.Hardware.Printing;

/// <summary>ESC/POS command bytes.</summary>
public static class EscPos
{
    /// <summary>ESC @: resets the printer to its defaults.</summary>
    public static byte[] Initialize => [0x1B, 0x40];

    /// <summary>ESC p m t1 t2: pulses drawer pin 2 (pin 0) or pin 5 (pin 1), 50 ms on and 500 ms off.</summary>
    public static byte[] DrawerKick(int pin) => [0x1B, 0x70, (byte)pin, 25, 250];

    /// <summary>GS v 0 in bands of at most <paramref name="bandRows"/> rows, so each band fits the printer's buffer.</summary>
    public static byte[] Raster(RenderedDocument document, int bandRows = 256)
    {
        var rowBytes = (document.Width + 7) / 8;
        var bytes = new List<byte>(document.Raster.Length + 8 * (document.Height / bandRows + 1));
        for (var y = 0; y < document.Height; y += bandRows)
        {
            var rows = Math.Min(bandRows, document.Height - y);
            bytes.AddRange([0x1D, 0x76, 0x30, 0x00, (byte)rowBytes, (byte)(rowBytes >> 8), (byte)rows, (byte)(rows >> 8)]);
            bytes.AddRange(document.Raster.AsSpan(y * rowBytes, rows * rowBytes));
        }
        return bytes.ToArray();
    }

    /// <summary>ESC d n: prints the buffer and feeds n lines.</summary>
    public static byte[] Feed(int lines) => [0x1B, 0x64, (byte)Math.Clamp(lines, 0, 255)];

    /// <summary>GS V 66 0: feeds to the cutter and cuts partially.</summary>
    public static byte[] Cut() => [0x1D, 0x56, 0x42, 0x00];
}
