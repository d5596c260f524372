/*
 * Lays out form fields either as two half-width slots per row or as one full-width slot, reading
 * each child's span and visibility from its FieldVm data context. MeasureOverride and
 * ArrangeOverride visit the children in the same order and apply matching row rules. If the two
 * passes broke rows differently, a field would be measured for one slot and placed in another.
 * Below 420 pixels of width, every visible field is treated as full width.
 */
namespace GalreVik.App.Controls;

using System.Windows;
using System.Windows.Controls;
using GalreVik.App.Infrastructure;

/// <summary>Form layout: 1-unit fields flow two per row; 2-unit fields span a whole row; hidden fields
/// take no space. Columns never shrink narrower than the slot they belong in — a short label in one
/// column can't make that column's text boxes narrower than the other column's, so paired fields stay
/// visually aligned. Below a usable width (side-by-side panel, tablet) everything stacks in one column.</summary>
public sealed class FormPanel : Panel
{
    public double ColumnGap { get; set; } = 16;
    public double RowGap { get; set; } = 10;

    /// <summary>
    /// A hidden FieldVm yields 0 and is skipped by both passes. A child without a FieldVm counts as
    /// one half-width field.
    /// </summary>
    private static int SpanOf(UIElement child)
    {
        if (child is FrameworkElement { DataContext: FieldVm v })
            return v.IsVisible ? v.Span : 0;
        return 1;
    }

    protected override Size MeasureOverride(Size available)
    {
        // An unbounded width falls back to 600 so that slots stay finite. With ColumnGap 16, each
        // slot is then (600 − 16) / 2 = 292 wide.
        var width = double.IsInfinity(available.Width) ? 600d : available.Width;
        var narrow = width < 420;
        var slot = (width - ColumnGap) / 2;
        double y = 0, rowHeight = 0, usedInRow = 0;
        foreach (UIElement child in InternalChildren)
        {
            var span = SpanOf(child);
            if (span == 0) { child.Measure(new Size(0, 0)); continue; }
            var full = span == 2 || narrow;
            // A full-width field, or a half field that would overflow, first closes any open row.
            // The ±1 tolerances absorb rounding: at width 600, one field leaves usedInRow at 308,
            // and 308 + 292 = 600 still fits.
            if (full || (usedInRow > 0 && usedInRow + slot > width + 1))
                if (usedInRow > 0) { y += rowHeight + RowGap; rowHeight = 0; usedInRow = 0; }
            child.Measure(new Size(full ? width : slot, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            // A full field always ends its row. A half field ends it once usedInRow reaches width
            // − 1, for example 616 ≥ 599 after the second slot.
            if (full) { y += rowHeight + RowGap; rowHeight = 0; usedInRow = 0; }
            else { usedInRow += slot + ColumnGap; if (usedInRow >= width - 1) { y += rowHeight + RowGap; rowHeight = 0; usedInRow = 0; } }
        }
        if (usedInRow > 0) y += rowHeight;
        return new Size(width, Math.Max(0, y));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var width = finalSize.Width;
        var narrow = width < 420;
        var slot = (width - ColumnGap) / 2;
        double y = 0, rowHeight = 0, usedInRow = 0;
        foreach (UIElement child in InternalChildren)
        {
            var span = SpanOf(child);
            if (span == 0) { child.Arrange(new Rect()); continue; }
            var full = span == 2 || narrow;
            // This pass breaks early only before a full-width field. A row of half fields ends
            // through the usedInRow ≥ width − 1 check below.
            if (full && usedInRow > 0) { y += rowHeight + RowGap; rowHeight = 0; usedInRow = 0; }
            var w = full ? width : slot;
            // The x position is usedInRow, so the second half field starts at slot + ColumnGap
            // (308 at width 600). Height is the child's own desired height, not the row's.
            child.Arrange(new Rect(usedInRow, y, w, child.DesiredSize.Height));
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            if (full) { y += rowHeight + RowGap; rowHeight = 0; usedInRow = 0; }
            else { usedInRow += slot + ColumnGap; if (usedInRow >= width - 1) { y += rowHeight + RowGap; rowHeight = 0; usedInRow = 0; } }
        }
        return finalSize;
    }
}
