/*
 * Builds a FlowDocument from strings that are already formatted and sends it to the printer the
 * user picks. The document has the restaurant name and title as headings, one table with a shaded
 * header row, an optional footer line and a timestamp of when it was printed. It runs right to
 * left when the interface language is Arabic.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace GalreVik.App.Infrastructure;

/// <summary>
/// Prints a preview's rows. The preview already holds the visible rows as display strings, so
/// printing reuses exactly what the user sees - no second query that could disagree with it.
/// </summary>
public static class ReportPrinter
{
    /// <param name="columns">Header text with whether the column is numeric (numeric ones get a wider share).</param>
    public static void Print(string restaurant, string title,
        IReadOnlyList<(string Header, bool Numeric)> columns, IReadOnlyList<string[]> rows, string footer)
    {
        var dialog = new PrintDialog();
        // Cancelling the print dialog prints nothing.
        if (dialog.ShowDialog() != true)
            return;

        var arabic = Loc.Instance.IsArabic;
        // Page size comes from the chosen printer's printable area. Setting ColumnWidth to the
        // full width keeps the FlowDocument in a single column instead of splitting the page into
        // several.
        var doc = new FlowDocument
        {
            PageWidth = dialog.PrintableAreaWidth,
            PageHeight = dialog.PrintableAreaHeight,
            ColumnWidth = dialog.PrintableAreaWidth,
            PagePadding = new Thickness(40),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 11,
            FlowDirection = arabic ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight
        };

        doc.Blocks.Add(new Paragraph(new Run(restaurant)) { FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 2) });
        doc.Blocks.Add(new Paragraph(new Run(title)) { FontSize = 13, Margin = new Thickness(0, 0, 0, 10) });

        var table = new Table { CellSpacing = 0 };
        table.BorderBrush = Brushes.Gray;
        table.BorderThickness = new Thickness(0.5);
        // Star widths are relative: numeric columns weigh 2 and others 1. With three columns where
        // only the middle one is numeric, the shares are 25%, 50% and 25%.
        foreach (var column in columns)
            table.Columns.Add(new TableColumn { Width = new GridLength(column.Numeric ? 2 : 1, GridUnitType.Star) });

        var group = new TableRowGroup();
        var header = new TableRow { Background = new SolidColorBrush(Color.FromRgb(236, 238, 242)), FontWeight = FontWeights.SemiBold };
        foreach (var column in columns)
            header.Cells.Add(Cell(column.Header));
        group.Rows.Add(header);
        foreach (var source in rows)
        {
            var row = new TableRow();
            // Each string fills one cell in order, so a row shorter than the column list gets
            // fewer cells. A null value prints as a blank cell.
            foreach (var value in source)
                row.Cells.Add(Cell(value ?? ""));
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);

        // A blank or whitespace-only footer is left out entirely.
        if (!string.IsNullOrWhiteSpace(footer))
            doc.Blocks.Add(new Paragraph(new Run(footer)) { Margin = new Thickness(0, 10, 0, 0), FontWeight = FontWeights.SemiBold });
        // Stamped with the local time of printing.
        doc.Blocks.Add(new Paragraph(new Run($"AG WELRAREN · {DateTime.Now:yyyy-MM-dd HH:mm}")) { FontSize = 9, Foreground = Brushes.Gray });

        // The title also serves as the name of the print job.
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, title);
    }

    private static TableCell Cell(string text) => new(new Paragraph(new Run(text))
    {
        Margin = new Thickness(0)
    })
    {
        // Cells draw only a bottom border, which gives a horizontal rule under each row.
        Padding = new Thickness(4, 2, 4, 2),
        BorderBrush = Brushes.LightGray,
        BorderThickness = new Thickness(0, 0, 0, 0.5)
    };
}
