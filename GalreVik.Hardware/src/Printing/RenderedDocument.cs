/*
 * A document drawn by ReceiptRenderer: its size in dots, the one-bit raster that ESC/POS printers
 * take, and the colour PNG used for previews and simulation files.
 */
namespace GalreVik.Hardware.Printing;

/// <summary>A rendered document: a 1-bit raster for ESC/POS printers and a PNG of the same drawing.</summary>
public sealed class RenderedDocument
{
    /// <summary>Width in dots.</summary>
    public int Width { get; init; }

    /// <summary>Height in dots (rows).</summary>
    public int Height { get; init; }

    /// <summary>Rows of (Width + 7) / 8 bytes, most significant bit first, 1 = black: the data of GS v 0.</summary>
    public byte[] Raster { get; init; } = [];

    /// <summary>The colour bitmap as PNG.</summary>
    public byte[] Png { get; init; } = [];
}
