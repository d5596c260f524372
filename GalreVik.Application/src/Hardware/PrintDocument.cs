/*
 * Builds a printer-independent description of a document by appending blocks to an ordered list
 * and turns it into fixed-width plain text. Each builder method appends one block record and
 * returns the same instance, so calls chain in the order the lines should print. ToPlainText walks
 * the blocks in insertion order and picks a layout by each block's record type; page settings such
 * as the width in millimetres, cutting, right-to-left and font scale have no effect on that text
 * output.
 */
namespace GalreVik.Application.Hardware;

/// <summary>
/// A device-independent printable description; renderers translate it.
/// </summary>
public sealed class PrintDocument
{
    /// <summary>Document kind: Receipt, Kitchen, Label or Report.</summary>
    public string Kind { get; set; } = "Receipt";

    /// <summary>Title printed at the top.</summary>
    public string Title { get; set; } = "";

    /// <summary>Paper width in millimetres.</summary>
    public int WidthMm { get; set; } = 80;

    /// <summary>Ordered content blocks.</summary>
    public List<PrintBlock> Blocks { get; } = [];

    /// <summary>Whether to cut the paper after printing.</summary>
    public bool Cut { get; set; } = true;

    /// <summary>Right-to-left layout.</summary>
    public bool RightToLeft { get; set; }

    /// <summary>Font size multiplier.</summary>
    public double FontScale { get; set; } = 1.0;

    /// <summary>Adds a text line.</summary>
    /// <param name="text">The text.</param>
    /// <param name="align">Alignment.</param>
    /// <param name="bold">Whether to render it bold.</param>
    /// <param name="scale">The relative font size.</param>
    /// <returns>This document.</returns>
    public PrintDocument Text(string text, PrintAlign align = PrintAlign.Start, bool bold = false, double scale = 1) { Blocks.Add(new PrintText(text, align, bold, scale)); return this; }

    /// <summary>Adds a centered line.</summary>
    /// <param name="text">The text.</param>
    /// <param name="bold">Whether to render it bold.</param>
    /// <param name="scale">The relative font size.</param>
    /// <returns>This document.</returns>
    public PrintDocument Center(string text, bool bold = false, double scale = 1) => Text(text, PrintAlign.Center, bold, scale);

    /// <summary>Adds a key/value row (start … end).</summary>
    /// <param name="start">The left part.</param>
    /// <param name="end">The right part.</param>
    /// <param name="bold">Whether to render it bold.</param>
    /// <param name="scale">The relative font size.</param>
    /// <returns>This document.</returns>
    public PrintDocument Row(string start, string end, bool bold = false, double scale = 1) { Blocks.Add(new PrintRow(start, end, bold, scale)); return this; }

    ///<summary>Adds an order item row with optional modifier lines.</summary>
    /// <param name="quantity">The quantity text.</param>
    /// <param name="name">The item name.</param>
    /// <param name="amount">The price text.</param>
    /// <param name="details">Modifier/detail lines.</param>
    /// <param name="voided">Whether the item is struck out (voided).</param>
    /// <returns>This document.</returns>
    public PrintDocument Item(string quantity, string name, string amount, IEnumerable<string>? details = null, bool voided = false)
    { Blocks.Add(new PrintItem(quantity, name, amount, details?.ToList() ?? [], voided)); return this; }

    ///<summary>Adds a separator line.</summary>
    /// <param name="dashed">True for dashes, false for a double line.</param>
    /// <returns>This document.</returns>
    public PrintDocument Separator(bool dashed = true) { Blocks.Add(new PrintSeparator(dashed)); return this; }

    ///<summary>Adds vertical space.</summary>
    /// <param name="lines">The number of blank lines.</param>
    /// <returns>This document.</returns>
    public PrintDocument Space(double lines = 0.5) { Blocks.Add(new PrintSpace(lines)); return this; }

    ///<summary>Adds a PNG image (e.g. a QR code), width in millimetres.</summary>
    /// <param name="png">The PNG bytes.</param>
    /// <param name="widthMm">The desired width in millimetres.</param>
    /// <returns>This document.</returns>
    public PrintDocument Image(byte[] png, double widthMm) { Blocks.Add(new PrintImage(png, widthMm)); return this; }

    /// <summary>Adds a bold banner (order number, fiscal header, …).</summary>
    /// <param name="text">The banner text.</param>
    /// <returns>This document.</returns>
    public PrintDocument Banner(string text) { Blocks.Add(new PrintBanner(text)); return this; }

    ///<summary>A plain-text rendering.</summary>
    /// <param name="width">The text width in characters.</param>
    /// <returns>The plain-text rendering.</returns>
    public string ToPlainText(int width = 42)
    {
        // Lines accumulate here in block order; every emitted line ends with AppendLine, so each
        // block contributes whole lines.
        var builder = new System.Text.StringBuilder();
        foreach (var block in Blocks)
        {
            // Dispatch is on the block's runtime record type; a block matching no case adds
            // nothing to the text.
            switch (block)
            {
                case PrintText t:
                    // Centering pads on the left only: for width 42 and "TOTAL" (5 chars), (42 +
                    // 5) / 2 = 23, so PadLeft(23) adds 18 spaces. Text longer than the width comes
                    // back unchanged from PadLeft, and any alignment other than Center prints the
                    // text as-is.
                    builder.AppendLine(t.Align == PrintAlign.Center ? t.Text.PadLeft((width + t.Text.Length) / 2) : t.Text);
                    break;
                case PrintRow r:
                    // Fills the gap so the row spans the width exactly: "Total" and "12.50" at
                    // width 42 get 42 - 5 - 5 = 32 spaces. When both parts together reach the
                    // width, Math.Max still leaves one space and the line runs past the width
                    // rather than being cut.
                    builder.AppendLine(r.Start + new string(' ', Math.Max(1, width - r.Start.Length - r.End.Length)) + r.End);
                    break;
                case PrintItem i:
                    // Quantity and name are joined with a single space and treated as the left
                    // side of a row.
                    var left = i.Quantity + " " + i.Name;
                    // Same padding as a row: "2 Burger" (8 chars) and "9.00" (4 chars) at width 42
                    // get 30 spaces; bold, size and strike flags do not change the text.
                    builder.AppendLine(left + new string(' ', Math.Max(1, width - left.Length - i.Amount.Length)) + i.Amount);
                    // Each detail line follows its item on a line of its own, indented three
                    // spaces and not wrapped.
                    foreach (var detail in i.Details) builder.AppendLine("   " + detail);
                    break;
                case PrintSeparator s:
                    // The separator is exactly width characters long, dashes or equals signs; a
                    // width of zero yields an empty line, and a negative width makes the string
                    // constructor throw.
                    builder.AppendLine(new string(s.Dashed ? '-' : '=', width));
                    break;
                case PrintBanner b:
                    // Banners are wrapped in asterisks but neither padded nor centered, so their
                    // length follows the text.
                    builder.AppendLine("*** " + b.Text + " ***");
                    break;
                case PrintSpace:
                    // Every space block produces exactly one blank line, whatever its Lines value.
                    builder.AppendLine();
                    break;
            }
        }

        // With no blocks the result is an empty string; otherwise it ends with the platform
        // newline written by the last AppendLine.
        return builder.ToString();
    }
}

/// <summary>
/// A block inside a <see cref="PrintDocument"/>.
/// </summary>
public abstract record PrintBlock;

/// <summary>
/// A text line.
/// </summary>
/// <param name="Text">The text.</param>
/// <param name="Align">Alignment.</param>
/// <param name="Bold">Bold flag.</param>
/// <param name="Size">Size multiplier.</param>
public sealed record PrintText(string Text, PrintAlign Align, bool Bold, double Size) : PrintBlock;

/// <summary>
/// A key/value line.
/// </summary>
/// <param name="Start">Left text.</param>
/// <param name="End">Right text.</param>
/// <param name="Bold">Bold flag.</param>
/// <param name="Size">Size multiplier.</param>
public sealed record PrintRow(string Start, string End, bool Bold, double Size) : PrintBlock;

/// <summary>
/// An order item line.
/// </summary>
/// <param name="Quantity">The quantity text.</param>
/// <param name="Name">The item name.</param>
/// <param name="Amount">The price text.</param>
/// <param name="Details">Modifier lines.</param>
/// <param name="Strike">Whether the item is struck out.</param>
public sealed record PrintItem(string Quantity, string Name, string Amount, IReadOnlyList<string> Details, bool Strike) : PrintBlock;

/// <summary>
/// A separator line.
/// </summary>
/// <param name="Dashed">True for dashes.</param>
public sealed record PrintSeparator(bool Dashed) : PrintBlock;

/// <summary>
/// Vertical space.
/// </summary>
/// <param name="Lines">Number of blank lines.</param>
public sealed record PrintSpace(double Lines) : PrintBlock;
