/*
 * Shows the customer-facing order screen in the app's text language; F11 switches between a
 * maximized borderless view and a normal bordered window.
 */
using System.Windows.Input;

namespace GalreVik.App.Views;

public partial class CustomerDisplayWindow
{
    public CustomerDisplayWindow()
    {
        InitializeComponent();
        Language = Infrastructure.Loc.TextLanguage;
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.F11) return;
            // The toggle tests the window style, not its state, so a bordered window that the user
            // maximized still goes borderless on the next F11.
            if (WindowStyle == System.Windows.WindowStyle.None)
            {
                WindowStyle = System.Windows.WindowStyle.SingleBorderWindow;
                WindowState = System.Windows.WindowState.Normal;
            }
            else
            {
                WindowStyle = System.Windows.WindowStyle.None;
                WindowState = System.Windows.WindowState.Maximized;
            }
        };
    }
}
