/*
 * Handles pointer input on the table plan. Outside edit mode, a press selects a table and a double
 * click runs the click command. In edit mode the press starts a drag that snaps to a 10-unit grid
 * within the plan bounds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalreVik.App.ViewModels.Pages;

namespace GalreVik.App.Views;

public partial class TablesView
{
    public TablesView()
    {
        InitializeComponent();
    }

    private TablesVm? Vm => DataContext as TablesVm;

    private TableItemVm? _dragging;
    private Point _start;
    private double _startX, _startY;
    private bool _moved;

    private void OnTableDown(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not TableItemVm t || Vm is null) return;
        Vm.Selected = t;
        if (!Vm.EditMode)
        {
            if (e.ClickCount >= 2) Vm.ClickCommand.Execute(t);
            e.Handled = true;
            return;
        }
        // Keeping the press point and the table's starting position lets every move compute its
        // offset from the press, not from the last move.
        _dragging = t; _start = e.GetPosition(Plan); _startX = t.X; _startY = t.Y; _moved = false;
        ((FrameworkElement)sender).CaptureMouse();
        e.Handled = true;
    }

    private void OnTableMove(object sender, MouseEventArgs e)
    {
        if (_dragging is null || e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(Plan);
        var dx = p.X - _start.X; var dy = p.Y - _start.Y;
        // More than 3 units of combined travel marks a real drag, so the release is then handled.
        if (Math.Abs(dx) + Math.Abs(dy) > 3) _moved = true;
        // For example, a start X of 40 plus a dx of 27 gives 67, which rounds to 70 and is then
        // clamped to between 0 and the plan width minus the tile width.
        _dragging.X = Math.Clamp(Math.Round((_startX + dx) / 10.0) * 10, 0, Plan.Width - _dragging.Width);
        _dragging.Y = Math.Clamp(Math.Round((_startY + dy) / 10.0) * 10, 0, Plan.Height - _dragging.Height);
    }

    private void OnTableUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe) fe.ReleaseMouseCapture();
        _dragging = null;
        if (_moved) e.Handled = true;
    }
}
