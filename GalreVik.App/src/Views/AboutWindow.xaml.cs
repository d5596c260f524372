/*
 * Shows a borderless about dialog with the assembly version and a support button that opens a link
 * through the shell, copying a contact number to the clipboard if launching fails.
 */
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;

namespace GalreVik.App.Views;

public partial class AboutWindow : Window
{
    public const string WhatsAppUrl = "https://wa.me/15550100000";

    public AboutWindow()
    {
        InitializeComponent();
        var version = typeof(AboutWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        ProductText.Text = "AG WELRAREN";
        VersionText.Text = $"الإصدار {version} · Version {version}";
    }

    private void WhatsApp_Click(object sender, RoutedEventArgs e)
    {
        // A URL opens in its default handler only through the shell, and any launch exception is
        // swallowed in favor of the clipboard copy.
        try { Process.Start(new ProcessStartInfo(WhatsAppUrl) { UseShellExecute = true }); }
        catch { Clipboard.SetText("+1 5550100000"); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Card_MouseDown(object sender, MouseButtonEventArgs e) => DragMove();
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
