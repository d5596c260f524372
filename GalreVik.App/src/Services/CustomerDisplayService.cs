/*
 * Owns the customer-display window and the single view model it binds to. Sync refreshes the
 * restaurant name and opens or closes the window to match the CustomerDisplay setting. ShowOrder
 * and ShowPaid pass data on only while the window exists. Placement lists the monitors through
 * Win32 and sizes the window to the first non-primary one in device-independent units. Otherwise
 * it falls back to a centred 900 by 560 window.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using GalreVik.App.Infrastructure;
using GalreVik.App.ViewModels;
using GalreVik.App.Views;
using GalreVik.Application.Common;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Settings;

namespace GalreVik.App.ViewModels;

/// <summary>
/// شاشة العميل: بمجرد تفعيلها تُفتح على الشاشة الثانية (تمديد سطح المكتب) تلقائيًا
/// وتبقى كذلك، وتُحدَّث بعرض السلة الحالية من محطة الكاشير. بدون شاشة ثانية تبقى نافذة مستقلة
/// يمكن نقلها يدويًا.
/// </summary>
public sealed class CustomerDisplayService
{
    private readonly ISettingsService _settings;
    private CustomerDisplayWindow? _window;

    /// <summary>
    /// One view model lives as long as the service and is reused when the window is reopened.
    /// </summary>
    public CustomerDisplayVm Display { get; } = new();
    public bool Enabled => _settings.Current<PosSettings>().CustomerDisplay;

    public CustomerDisplayService(ISettingsService settings) => _settings = settings;

    /// <summary>يتطابق الحالة مع الإعداد: يفتح الشاشة حين تُفعَّل ويغلقها حين تُعطَّل.</summary>
    public void Sync()
    {
        var profile = _settings.Current<RestaurantProfile>();
        // This runs before the Enabled check, so the name is refreshed even when the display is
        // off.
        Display.RestaurantName = Loc.Instance.Name(profile.NameEn, profile.NameAr);
        if (!Enabled) { Close(); return; }
        if (_window is not null) return;                // مفتوحة بالفعل
        // ShowActivated false keeps the cashier's window focused when this one appears.
        _window = new CustomerDisplayWindow { DataContext = Display, ShowActivated = false };
        // Clearing the field on any close, whether by the user or by Close, is what lets the next
        // Sync open a new window.
        _window.Closed += (_, _) => _window = null;
        // Bounds and startup location are set before Show, because WPF reads them when the window
        // is first shown.
        PlaceOnSecondScreen(_window);
        _window.Show();
        Display.ShowOrder(null);                        // شاشة الشعار حتى أول طلب
    }

    public void Close() => _window?.Close();
    /// <summary>
    /// While no window is open, orders are dropped and the view model is not touched.
    /// </summary>
    public void ShowOrder(Order? order) { if (_window is not null) Display.ShowOrder(order); }

    public void ShowPaid(Order order, decimal change)
    { if (_window is not null) Display.ShowPaid(order, change); }

    private static void PlaceOnSecondScreen(Window window)   // تخطيط ملء الشاشة على الشاشة الثانية 
    {
        // The list holds structs, so with no non-primary monitor FirstOrDefault yields a default
        // record whose Width is 0.
        var second = Monitors().FirstOrDefault(m => !m.Primary);
        if (second.Width == 0)                            // شاشة واحدة: نافذة مستقلة قابلة للنقل
        {
            window.Width = 900; window.Height = 560;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return;
        }
        // Monitor bounds come in physical pixels; dividing by the main window's scale gives WPF
        // units, e.g. Left 1920 at scale 1.25 becomes 1536.
        var dpi = PrimaryDpiScale();
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = second.Left / dpi;
        window.Top = second.Top / dpi;
        window.Width = second.Width / dpi;
        window.Height = second.Height / dpi;
        // Borderless and maximized are applied after load, once the window sits on the second
        // monitor, so maximizing fills that monitor.
        window.Loaded += (_, _) =>
        { window.WindowStyle = WindowStyle.None; window.WindowState = WindowState.Maximized; };
    }

    /// <summary>
    /// M11 is the horizontal pixels-per-unit factor; it is 1.0 when there is no main window or it
    /// has no presentation source yet.
    /// </summary>
    private static double PrimaryDpiScale() =>
        System.Windows.Application.Current.MainWindow is { } w
        && PresentationSource.FromVisual(w)?.CompositionTarget is { } target
            ? target.TransformToDevice.M11 : 1.0;

    private readonly record struct MonitorRect(int Left, int Top, int Width, int Height, bool Primary);

    private static List<MonitorRect> Monitors()
    {
        var list = new List<MonitorRect>();
        // Null hdc and clip enumerate every monitor; returning true from the callback keeps the
        // enumeration going.
        EnumDisplayMonitors(nint.Zero, nint.Zero, (m, _, ref _, _) =>
        {
            // GetMonitorInfo requires Size to hold the struct's byte size before the call.
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            if (GetMonitorInfo(m, ref info))
                list.Add(new MonitorRect(info.Monitor.Left, info.Monitor.Top,
                    info.Monitor.Right - info.Monitor.Left, info.Monitor.Bottom - info.Monitor.Top,
                    (info.Flags & 1) != 0));
            return true;
        }, nint.Zero);
        return list;
    }

    #region Win32

    /// <summary>
    /// Field order matches the Win32 layout, since the struct is marshalled sequentially.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public Rect Monitor;
        public Rect Work;
        public int Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    private delegate bool MonitorEnumProc(nint monitor, nint hdc, ref Rect rect, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    #endregion
}
