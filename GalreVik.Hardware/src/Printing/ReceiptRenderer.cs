/*
 * Turns a PrintDocument into printer output: BuildVisual lays every block out as WPF elements
 * stacked in one panel. Render then hands RenderOnSta to StaRunner, which measures that panel,
 * draws it onto a white bitmap and reads the pixels back. The pixels are packed into a one-bit
 * raster, and the same bitmap is also encoded as PNG. The shared static font and language make
 * every element draw alike.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using GalreVik.Application.Hardware;

namespace GalreVik.Hardware.Printing;

/// <summary>
/// Renders <see cref="PrintDocument"/> blocks to a 1-bit bitmap for raster printers
/// (and a PNG). Uses WPF typography on a dedicated STA thread; the whole layout is
/// mirrored for right-to-left documents and thresholded to black and white.
/// </summary>
public static class ReceiptRenderer
{
    /// <summary>
    /// Comma-separated fallback list: WPF uses the first family present on the machine, so glyph
    /// widths and wrap points can differ between installations.
    /// </summary>
    private static readonly FontFamily Font = new("Segoe UI, Tahoma, Arial");

    /// <summary>Fixed language applied to the whole layout.</summary>
    private static readonly System.Windows.Markup.XmlLanguage NeutralLanguage =
        System.Windows.Markup.XmlLanguage.GetLanguage("en-GB");

    /// <summary>Renders a document to a bitmap of the given dot width.</summary>
    public static RenderedDocument Render(PrintDocument document, int dotsWidth)
        => StaRunner.Run(() => RenderOnSta(document, dotsWidth));

    /// <summary>Builds the visual for a document at a given width (DIPs = dots), unsized.</summary>
    public static FrameworkElement BuildVisual(PrintDocument document, double width)
    {
        // Size scales with width against a 576-dot reference, with the document scale clamped to
        // 0.6–2.0: at 576 dots and scale 1 the base is 22, at 384 dots about 14.7, and a scale of
        // 3 acts as 2.
        var baseSize = 22d * Math.Clamp(document.FontScale, 0.6, 2.0) * width / 576d;
        // FlowDirection on the panel mirrors all children, so Left/Right alignments and grid
        // columns swap sides for right-to-left documents.
        var panel = new StackPanel { Width = width, Background = Brushes.White,
                                     FlowDirection = document.RightToLeft
                                         ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                                     Language = NeutralLanguage };
        SetTextDefaults(panel, baseSize);

        foreach (var block in document.Blocks)
        {
            // Block types not matched below are skipped and add no height.
            switch (block)
            {
                case PrintText t:
                    panel.Children.Add(Text(t.Text, baseSize * t.Size, t.Bold,
                        t.Align switch { PrintAlign.Center => TextAlignment.Center,
                                         PrintAlign.End => TextAlignment.Right,
                                         _ => TextAlignment.Left }));
                    break;
                case PrintRow row:
                    // Start fills the remaining width and wraps there; End sizes to its content,
                    // so a long end value narrows the start column instead of wrapping.
                    var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var a = Text(row.Start, baseSize * row.Size, row.Bold, TextAlignment.Left);
                    var b = Text(row.End, baseSize * row.Size, row.Bold, TextAlignment.Right);
                    b.Margin = new Thickness(8, 0, 0, 0);
                    Grid.SetColumn(b, 1);
                    grid.Children.Add(a);
                    grid.Children.Add(b);
                    panel.Children.Add(grid);
                    break;
                case PrintItem item:
                    // Quantity and amount size to content and the name takes the rest, wrapping if
                    // needed.
                    var line = new Grid { Margin = new Thickness(0, 3, 0, 0) };
                    line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var qty = Text(item.Quantity, baseSize, true, TextAlignment.Left);
                    qty.Margin = new Thickness(0, 0, 8, 0);
                    var name = Text(item.Name, baseSize, true, TextAlignment.Left);
                    var amount = Text(item.Amount, baseSize, false, TextAlignment.Right);
                    amount.Margin = new Thickness(8, 0, 0, 0);
                    if (item.Strike)
                    {
                        name.TextDecorations = TextDecorations.Strikethrough;
                        qty.TextDecorations = TextDecorations.Strikethrough;
                    }
                    Grid.SetColumn(name, 1);
                    Grid.SetColumn(amount, 2);
                    line.Children.Add(qty);
                    line.Children.Add(name);
                    line.Children.Add(amount);
                    panel.Children.Add(line);
                    // Details are separate panel rows after the item grid, drawn at 85 percent
                    // size and indented 1.6 base sizes (about 35 at a base of 22).
                    foreach (var d in item.Details)
                    {
                        var detail = Text(d, baseSize * 0.85, false, TextAlignment.Left);
                        detail.Margin = new Thickness(baseSize * 1.6, 0, 0, 0);
                        panel.Children.Add(detail);
                    }
                    break;
                case PrintSeparator sep:
                    // In WPF, dash lengths are multiples of stroke thickness, so a dashed rule of
                    // thickness 2 draws 8-unit dashes with 6-unit gaps; solid rules are 3 thick.
                    panel.Children.Add(new Line
                    {
                        X1 = 0,
                        X2 = width,
                        Stroke = Brushes.Black,
                        StrokeThickness = sep.Dashed ? 2 : 3,
                        StrokeDashArray = sep.Dashed ? new DoubleCollection { 4, 3 } : null,
                        Margin = new Thickness(0, 6, 0, 6)
                    });
                    break;
                case PrintSpace space:
                    panel.Children.Add(new Border { Height = baseSize * space.Lines });
                    break;
                case PrintBanner banner:
                    panel.Children.Add(new Border
                    {
                        Background = Brushes.Black, Margin = new Thickness(0, 4, 0, 4),
                        Padding = new Thickness(4, 2, 4, 2),
                        Child = new TextBlock
                        {
                            Text = banner.Text, Foreground = Brushes.White, FontWeight = FontWeights.Bold,
                            FontSize = baseSize * 1.15, TextAlignment = TextAlignment.Center,
                            TextWrapping = TextWrapping.Wrap, FontFamily = Font
                        }
                    });
                    break;
                case PrintImage img:
                    // Bytes that fail to decode yield null, and the image is dropped instead of
                    // failing the receipt.
                    var bitmap = LoadImage(img.Png);
                    if (bitmap != null)
                    {
                        var image = new Image { Source = bitmap };
                        // Millimetres map to dots against a printable width of paper width minus
                        // 8, floored at 40: a 50 mm image on 80 mm paper at 576 dots gets
                        // 50*576/72 = 400, capped at the full width.
                        image.Width = Math.Min(width, img.WidthMm * width / Math.Max(40, document.WidthMm - 8));
                        image.Stretch = Stretch.Uniform;
                        image.HorizontalAlignment = HorizontalAlignment.Center;
                        image.Margin = new Thickness(0, 0, 0, 6);
                        panel.Children.Add(image);
                    }
                    break;
            }
        }
        panel.Children.Add(new Border { Height = baseSize * 1.5 });
        return panel;
    }

    private static void SetTextDefaults(StackPanel panel, double size)
    {
        TextBlock.SetFontFamily(panel, Font);
        TextBlock.SetFontSize(panel, size);
        TextBlock.SetForeground(panel, Brushes.Black);
    }

    private static TextBlock Text(string text, double size, bool bold, TextAlignment alignment) => new()
    {
        Text = text, FontSize = size,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        TextAlignment = alignment, TextWrapping = TextWrapping.Wrap,
        FontFamily = Font, Foreground = Brushes.Black
    };

    private static BitmapImage? LoadImage(byte[] bytes)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole stream during EndInit, and Freeze lets the bitmap be drawn
            // from another thread.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(bytes);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch { return null; }
    }

    private static RenderedDocument RenderOnSta(PrintDocument document, int dotsWidth)
    {
        // The requested width is clamped, so the returned Width can differ: 100 becomes 200.
        var width = Math.Clamp(dotsWidth, 200, 1300);
        var visual = BuildVisual(document, width);
        // Unbounded height lets the panel report its full content height; Arrange gives it exactly
        // that, and UpdateLayout makes ActualHeight valid.
        visual.Measure(new Size(width, double.PositiveInfinity));
        visual.Arrange(new Rect(0, 0, width, visual.DesiredSize.Height));
        visual.UpdateLayout();

        // Rounded up and at least 1, so the bitmap and raster are never empty.
        var height = Math.Max(1, (int)Math.Ceiling(visual.ActualHeight));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        // The bitmap starts fully transparent, whose zero bytes would fall under the threshold and
        // print black; the white fill covers the strip left by rounding the height up.
        var background = new DrawingVisual();
        using (var context = background.RenderOpen())
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
        bitmap.Render(background);
        bitmap.Render(visual);
        bitmap.Freeze();

        // Pbgra32 stores blue, green, red, alpha per pixel, so offset +2 is red and +0 is blue.
        var stride = width * 4;
        var pixels = new byte[stride * height];
        bitmap.CopyPixels(pixels, stride, 0);

        // Threshold to 1 bit, MSB first, 1 = print
        var rowBytes = (width + 7) / 8;
        // Rows are padded to whole bytes: 576 dots give 72 bytes, 201 dots give 26, and unused low
        // bits stay zero.
        var raster = new byte[rowBytes * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var i = y * stride + x * 4;
                // Weighted brightness in thousandths; below 140 the pixel prints, so mid-grey 128
                // prints and 160 does not.
                var luma = (pixels[i + 2] * 299 + pixels[i + 1] * 587 + pixels[i] * 114) / 1000;
                // Column x sets a bit in byte x/8, most significant bit first: x = 10 sets 0x20 in
                // byte 1.
                if (luma < 140)
                    raster[y * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8));
            }

        // The PNG comes from the colour bitmap, not the raster, so it can show greys the printer
        // will not.
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        png.Save(stream);

        return new RenderedDocument { Width = width, Height = height, Raster = raster, Png = stream.ToArray() };
    }
}
