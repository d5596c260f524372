/*
 * Draws a bar chart directly in OnRender from a list of ChartPoint values. Each point gets an
 * equal-width column holding a bar scaled against the largest value, its label under a shared
 * baseline, and optional value text above the bar. Assigning Items or BarBrush triggers a redraw
 * through AffectsRender. The Text helper centres every string on its column and cancels
 * right-to-left mirroring for text.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace GalreVik.App.Controls;

/// <summary>One bar of a chart.</summary>
public sealed record ChartPoint(string Label, decimal Value, string? ValueText = null);

/// <summary>Bar chart: bars scale to the maximum value, labels beneath, values above.</summary>
public sealed class BarChart : FrameworkElement
{
    public static readonly DependencyProperty ItemsProperty =
        DependencyProperty.Register(nameof(Items), typeof(IEnumerable), typeof(BarChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public IEnumerable? Items { get => (IEnumerable?)GetValue(ItemsProperty); set => SetValue(ItemsProperty, value); }

    public static readonly DependencyProperty BarBrushProperty =
        DependencyProperty.Register(nameof(BarBrush), typeof(Brush), typeof(BarChart),
            new FrameworkPropertyMetadata(Brushes.SteelBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush? BarBrush { get => (Brush?)GetValue(BarBrushProperty); set => SetValue(BarBrushProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        // Items of any other type are dropped, and a null Items draws nothing.
        var list = (Items?.OfType<ChartPoint>() ?? Enumerable.Empty<ChartPoint>()).ToList();
        var width = ActualWidth;
        var height = ActualHeight;
        if (list.Count == 0 || width < 20 || height < 40) return;
        // The floor keeps the division below finite when every value is zero or negative.
        var max = Math.Max(0.0001, (double)list.Max(p => p.Value));
        const double bottomPad = 18, topPad = 16;
        var plotH = height - bottomPad - topPad;
        // Worked example: 300 pixels wide with 5 points gives step 60 and bar width min(48, 37.2)
        // = 37.2, centred at cx = 60·i + 30.
        var step = width / list.Count;
        var barWidth = Math.Min(48, step * 0.62);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var brush = (Brush)(TryFindResource("TextSecondaryBrush") ?? Brushes.Gray);
        var rule = new Pen((Brush)(TryFindResource("BorderBrush") ?? Brushes.LightGray), 1);
        dc.DrawLine(rule, new Point(0, topPad + plotH), new Point(width, topPad + plotH));
        var rtl = FlowDirection == FlowDirection.RightToLeft;
        for (var i = 0; i < list.Count; i++)
        {
            var p = list[i];
            // Height 134 leaves plotH = 100, so with a maximum of 200 a value of 50 draws a
            // 25-pixel bar. Zero and negative values still get a 1-pixel sliver on the baseline.
            var barH = Math.Max(1, (double)p.Value / max * plotH);
            var cx = step * i + step / 2;
            var rect = new Rect(cx - barWidth / 2, topPad + plotH - barH, barWidth, barH);
            dc.DrawRoundedRectangle(BarBrush, null, rect, 3, 3);
            Text(dc, p.Label, cx, height - bottomPad + 2, brush, 11, dpi, rtl);
            if (!string.IsNullOrEmpty(p.ValueText))
                Text(dc, p.ValueText, cx, rect.Top - topPad, brush, 10.5, dpi, rtl);
        }
    }

    private static void Text(DrawingContext dc, string text, double cx, double y, Brush brush, double size, double dpi, bool rtl)
    {
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, brush, dpi) { MaxTextWidth = 120, Trimming = TextTrimming.CharacterEllipsis };
        // Under RightToLeft, WPF mirrors the element's drawing, which would show text reversed.
        // Flipping horizontally about cx undoes that for the text only, so the bar order stays
        // mirrored.
        if (rtl)
        {
            dc.PushTransform(new ScaleTransform(-1, 1, cx, 0));
            dc.DrawText(ft, new Point(cx - ft.Width / 2, y));
            dc.Pop();
        }
        else dc.DrawText(ft, new Point(cx - ft.Width / 2, y));
    }
}
