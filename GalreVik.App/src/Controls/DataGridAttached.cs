/*
 * Attached properties for WPF controls. GridColumns.Source rebuilds a DataGrid's columns from a
 * list of ColumnDef each time it is set: each column shows the item's Cells[i] as text or as a
 * badge, with Badges[i] as the badge Tag, and sorts on that same path. Column headers take their
 * text through resource references. GridColumns.DoubleClick runs a command when a row is
 * double-clicked. PasswordAssist keeps PasswordBox.Password and a bindable string in step, and
 * uses a private Updating flag to stop each side from echoing the other.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using GalreVik.App.Infrastructure;

namespace GalreVik.App.Controls;

/// <summary>
/// GridColumns.Source — بنية أعمدة تعريفية (ColumnDef).
/// أعمدة DataGridTemplateColumn (رؤوس من الموارد تتحدّث فوراً مع تغيّر اللغة،
/// فرز بـ Cells[i]) مع خلية نص/شارة مشتركة.
/// </summary>
public static class GridColumns
{
    /// <summary>
    /// Turns the row's Muted value into an opacity: true gives 0.5, and any other value, null
    /// included, gives 1; it only works one way.
    /// </summary>
    private sealed class MutedOpacity : IValueConverter
    {
        public static readonly MutedOpacity Instance = new();
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) =>
            value is true ? 0.5 : 1d;
        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) =>
            Binding.DoNothing;
    }

    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached("Source", typeof(IList), typeof(GridColumns),
            new PropertyMetadata(null, OnSourceChanged));

    public static void SetSource(DependencyObject d, IList? value) => d.SetValue(SourceProperty, value);
    public static IList? GetSource(DependencyObject d) => (IList?)d.GetValue(SourceProperty);

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A null or non-list value leaves the current columns as they are; any list replaces them
        // all, and the foreach casts every entry to ColumnDef.
        if (d is not DataGrid grid || e.NewValue is not IList defs) return;
        grid.Columns.Clear();
        var index = 0;
        foreach (ColumnDef def in defs)
        {
            // i fixes this column's position in the binding and sort paths; the third definition,
            // for example, binds to Cells[2].
            var i = index++;
            var header = new TextBlock();
            // A resource reference, unlike a plain value, updates the header whenever the resource
            // under HeaderKey is replaced.
            header.SetResourceReference(TextBlock.TextProperty, def.HeaderKey);
            // For star columns, a Width of 0 gives 1*, a Width of 300 gives 3*, and results below
            // 1 are raised to 1; other columns size to their content and use Width as their
            // minimum.
            var width = def.Star
                ? new DataGridLength(Math.Max(1, def.Width == 0 ? 1 : def.Width / 100), DataGridLengthUnitType.Star)
                : DataGridLength.Auto;
            DataTemplate cell;
            if (def.Badge != null)
            {
                // خلية شارة — ContentControl بستايل BadgeHost، والـ Tag مربوط بـ Badges[i].
                var badgeCell = new FrameworkElementFactory(typeof(ContentControl));
                // FindResource throws when no BadgeHost resource can be found, so the grid cannot
                // be built without it.
                badgeCell.SetValue(FrameworkElement.StyleProperty, System.Windows.Application.Current.FindResource("BadgeHost"));
                badgeCell.SetBinding(ContentControl.ContentProperty,
                    new Binding($"Cells[{i}]"));
                badgeCell.SetBinding(FrameworkElement.TagProperty,
                    new Binding($"Badges[{i}]"));
                badgeCell.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                    def.Align == CellAlign.Center ? HorizontalAlignment.Center : HorizontalAlignment.Left);
                cell = new DataTemplate { VisualTree = badgeCell };
            }
            else
            {
                var text = new FrameworkElementFactory(typeof(TextBlock));
                text.SetBinding(TextBlock.TextProperty, new Binding($"Cells[{i}]"));
                text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                // End columns also get a forced LeftToRight flow, so in Arabic, Left puts the
                // figures at the visual left, which is the end of a right-to-left row; the
                // language is read only when the columns are built.
                text.SetValue(TextBlock.TextAlignmentProperty, def.Align switch
                {
                    CellAlign.Center => TextAlignment.Center,
                    CellAlign.End => Loc.Instance.IsArabic ? TextAlignment.Left : TextAlignment.Right,
                    _ => TextAlignment.Left,
                });
                if (def.Align == CellAlign.End)
                    // المبالغ LTR حتى داخل الصف العربي.
                    text.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight);
                if (def.Mono)
                    text.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Consolas, Segoe UI"));
                // الصفوف المعطّلة (Muted) تظهر بشفافية نصفية.
                text.SetBinding(UIElement.OpacityProperty,
                    new Binding("Muted") { Converter = MutedOpacity.Instance });
                cell = new DataTemplate { VisualTree = text };
            }
            // Star columns get a fixed MinWidth of 20, while auto columns use the definition's
            // Width as their MinWidth.
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = header,
                Width = width,
                MinWidth = def.Star ? 20 : def.Width,
                CellTemplate = cell,
                SortMemberPath = $"Cells[{i}]",
                CanUserSort = true,
                HeaderStyle = HeaderStyle(def.Align),
            });
        }
    }

    // الترويسات تتبع محاذاة محتوى العمود.
    private static Style? _endHeader, _centerHeader;

    /// <summary>
    /// Each aligned style is built once and then shared; start-aligned columns get null, which
    /// keeps the grid's default header style.
    /// </summary>
    private static Style? HeaderStyle(CellAlign align) => align switch
    {
        CellAlign.End => _endHeader ??= MakeHeaderStyle(HorizontalAlignment.Right),
        CellAlign.Center => _centerHeader ??= MakeHeaderStyle(HorizontalAlignment.Center),
        _ => null,
    };

    private static Style MakeHeaderStyle(HorizontalAlignment alignment)
    {
        // Basing the style on the app's implicit header style changes only the alignment, and
        // sealing it lets every grid share it.
        var style = new Style(typeof(DataGridColumnHeader), (Style)System.Windows.Application.Current.FindResource(typeof(DataGridColumnHeader)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, alignment));
        style.Seal();
        return style;
    }

    public static readonly DependencyProperty DoubleClickProperty =
        DependencyProperty.RegisterAttached("DoubleClick", typeof(ICommand), typeof(GridColumns),
            new PropertyMetadata(null, OnDoubleClickChanged));

    public static void SetDoubleClick(DependencyObject d, ICommand? value) => d.SetValue(DoubleClickProperty, value);
    public static ICommand? GetDoubleClick(DependencyObject d) => (ICommand?)d.GetValue(DoubleClickProperty);

    private static void OnDoubleClickChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Removing the handler before adding it prevents a second subscription when the command
        // changes; a null command leaves it removed. This works on any Control, not only a
        // DataGrid.
        if (d is not Control control) return;
        control.MouseDoubleClick -= OnDoubleClick;
        if (e.NewValue != null) control.MouseDoubleClick += OnDoubleClick;
    }

    private static void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // النقر المزدوج خارج الصفوف (شريط التمرير/الترويسة) يُتجاهَل.
        if (e.OriginalSource is DependencyObject o
            && FindParent<DataGridRow>(o) == null && sender is DataGrid)
            return;
        // The command always runs with a null parameter, and only when CanExecute(null) allows it.
        if (GetDoubleClick((DependencyObject)sender) is { } cmd && cmd.CanExecute(null)) cmd.Execute(null);
    }

    /// <summary>
    /// Climbs visual parents for Visual and Visual3D elements and logical parents otherwise, such
    /// as text content elements; returns null when no ancestor is a T.
    /// </summary>
    public static T? FindParent<T>(DependencyObject d) where T : DependencyObject
    {
        while (d != null && d is not T)
            d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as T;
    }
}

/// <summary>خاصية ملحقة منطقية IsOn.</summary>
public static class Sel
{
    /// <summary>
    /// A plain flag with no change callback, for styles and triggers to read.
    /// </summary>
    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.RegisterAttached("IsOn", typeof(bool), typeof(Sel), new FrameworkPropertyMetadata(false));
    public static void SetIsOn(DependencyObject d, bool value) => d.SetValue(IsOnProperty, value);
    public static bool GetIsOn(DependencyObject d) => (bool)d.GetValue(IsOnProperty);
}

/// <summary>
/// PasswordBox لا يدعم الربط أصلاً — هذه الخاصية الملحقة تسدّ الفجوة.
/// </summary>
public static class PasswordAssist
{
    public static readonly DependencyProperty BoundPasswordProperty =
        DependencyProperty.RegisterAttached("BoundPassword", typeof(string), typeof(PasswordAssist),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBoundPasswordChanged, AttachOnCoerce));

    /// <summary>
    /// Hooks the box up whenever a value is set, even one equal to the current value.
    /// </summary>
    private static object AttachOnCoerce(DependencyObject d, object baseValue)
    {
        if (d is PasswordBox box)
        {
            box.PasswordChanged -= Changed;
            box.PasswordChanged += Changed;
        }
        return baseValue;
    }

    /// <summary>
    /// Set only while Changed writes the box's password back, so the change callback can tell that
    /// the value came from the box.
    /// </summary>
    private static readonly DependencyProperty UpdatingProperty =
        DependencyProperty.RegisterAttached("Updating", typeof(bool), typeof(PasswordAssist));

    public static string? GetBoundPassword(DependencyObject d) => (string?)d.GetValue(BoundPasswordProperty);
    public static void SetBoundPassword(DependencyObject d, string? value) => d.SetValue(BoundPasswordProperty, value);

    private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box) return;
        // The handler is detached while Password is assigned, so the assignment does not feed back
        // through Changed, and it is attached again afterwards, which also hooks the box up the
        // first time a value arrives.
        box.PasswordChanged -= Changed;
        // During a write-back the box already holds this value, so it is left alone; a null value
        // clears the box to an empty string.
        if (!(bool)box.GetValue(UpdatingProperty)) box.Password = e.NewValue as string ?? "";
        box.PasswordChanged += Changed;
    }

    private static void Changed(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        // The flag surrounds the write so that OnBoundPasswordChanged skips assigning the password
        // back into the box.
        box.SetValue(UpdatingProperty, true);
        SetBoundPassword(box, box.Password);
        box.SetValue(UpdatingProperty, false);
    }
}
