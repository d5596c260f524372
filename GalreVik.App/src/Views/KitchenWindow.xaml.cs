/*
 * Shows the kitchen order board in the app's text language; F11 flips between borderless
 * fullscreen and a normal bordered window.
 */
using System.Windows.Input;

namespace GalreVik.App.Views;

public partial class KitchenWindow
{
    public KitchenWindow()
    {
        InitializeComponent();
        Language = Infrastructure.Loc.TextLanguage;
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.F11) return;
            // Restoring sets Normal along with the border, so leaving fullscreen never keeps a
            // bordered maximized window.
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
