/*
 * Routes keyboard input on the point-of-sale page to the view model. Typed characters feed
 * barcode-scanner detection, Enter may complete a scan, and function keys run order commands.
 * Nothing happens while a dialog is open or when the data context is not a PosVm.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalreVik.App.ViewModels.Pages;
using GalreVik.App.Infrastructure;

namespace GalreVik.App.Views;

public partial class PosView
{
    public PosView()
    {
        InitializeComponent();
        // فتح نقطة البيع يعني الكتابة في حقل البحث فورًا.
        Loaded += (_, _) => SearchBox.Focus();
        PreviewKeyDown += OnKey;
        PreviewTextInput += OnText;
    }

    private PosVm? Vm => DataContext as PosVm;
    /// <summary>
    /// Focus in any text or password box means manual typing, so scanner capture and the +, - and
    /// Delete shortcuts stay off there.
    /// </summary>
    private static bool InTextInput => Keyboard.FocusedElement is TextBox or PasswordBox;

    // الماسح كيبورد خام: العدّاد يلتقط الحروف العادية، والتركيز في أي حقل نص يعني
    // أن المستخدم يكتب بنفسه فلا نأخذ الحرف إلى عدّاد الباركود.
    private void OnText(object sender, TextCompositionEventArgs e)
    {
        var vm = Vm;
        if (vm is null || InTextInput || string.IsNullOrEmpty(e.Text)) return;
        foreach (var c in e.Text)
            if (vm.ScannerKey(c, Environment.TickCount64)) e.Handled = true;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        var vm = Vm; if (vm is null || UiServices.Instance.HasDialogs) return;
        // Enter goes to scanner detection first and reaches the shortcut table only if that
        // detection declines it.
        if (e.Key == Key.Enter && !InTextInput && vm.ScannerEnter(Environment.TickCount64)) { e.Handled = true; return; }
        var command = e.Key switch
        {
            Key.F2 => vm.NewOrderCommand,
            Key.F4 => vm.HoldCommand,
            Key.F5 => vm.RecallCommand,
            Key.F6 => vm.SendToKitchenCommand,
            Key.F7 => vm.OrderDiscountCommand,
            Key.F8 => vm.PrintBillCommand,
            Key.F9 => vm.CancelOrderCommand,
            Key.F12 => vm.PayCommand,
            Key.Add or Key.OemPlus when !InTextInput => vm.IncreaseCommand,
            Key.Subtract or Key.OemMinus when !InTextInput => vm.DecreaseCommand,
            Key.Delete when !InTextInput => vm.RemoveLineCommand,
            _ => (System.Windows.Input.ICommand?)null
        };
        // F3 = التركيز على حقل البحث وتحديد نصه.
        if (e.Key == Key.F3) { SearchBox.Focus(); SearchBox.SelectAll(); e.Handled = true; return; }
        if (command is null) return;
        if (command.CanExecute(null)) command.Execute(null);
        // The key is consumed even when CanExecute is false, so a disabled shortcut has no other
        // effect on the page.
        e.Handled = true;
    }
}
