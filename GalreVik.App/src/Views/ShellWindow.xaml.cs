/*
 * Hosts the main window; both user-menu handlers uncheck the toggle, which closes the popup bound
 * to it.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace GalreVik.App.Views;

public partial class ShellWindow
{
    public ShellWindow()
    {
        InitializeComponent();
        // لغة الواجهة حسب لغة النص.
        Language = Infrastructure.Loc.TextLanguage;
    }

    /// <summary>
    /// إغلاق قائمة المستخدم عند الضغط داخلها.
    /// </summary>
    private void CloseUserMenu(object sender, RoutedEventArgs e) => UserMenuToggle.IsChecked = false;

    private void OpenAbout(object sender, RoutedEventArgs e)
    {
        UserMenuToggle.IsChecked = false;
        // The dialog is modal and owned by this window, so it centers over the window.
        new AboutWindow { Owner = this }.ShowDialog();
    }
}
