/*
 * Opens and closes the Windows on-screen keyboard in response to touch and pen taps. Register
 * installs class handlers across the app. A tap on a text or password field starts a debounced,
 * delayed Show, while a tap elsewhere in a window or Enter in a single-line box starts a delayed
 * hide. Both paths go through Toggle, which flips the keyboard's state, so each one first asks
 * IsVisible and toggles only when the state needs to change. IsVisible asks the input pane through
 * COM and falls back to the keyboard window's style bits, and failures are logged rather than
 * thrown.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace GalreVik.App.Infrastructure;

/// <summary>
/// Shows the Windows touch keyboard (TabTip) when a text field is tapped with touch or pen,
/// and hides it again when a tap lands outside the fields.
/// </summary>
/// <remarks>
/// Two mechanisms are used:
/// <list type="bullet">
/// <item><term><c>IFrameworkInputPane</c></term><description>
/// reports whether the keyboard is currently on screen.
/// </description></item>
/// <item><term><c>ITipInvocation.Toggle</c></term><description>
/// shows or hides the keyboard.
/// </description></item>
/// </list>
/// </remarks>
public static partial class TouchKeyboard
{
    /// <summary>
    /// Fixed install location; Show checks that the file exists before starting the process.
    /// </summary>
    private const string TabTipPath = @"C:\Program Files\Common Files\microsoft shared\ink\TabTip.exe";

    /// <summary>Hooks text fields and windows app-wide. Call once at startup.</summary>
    public static void Register()
    {
        // Every touch-up on a field counts. The mouse handler below lets through only mouse clicks
        // that came from pen or touch.
        void OnTouchUp(object? sender, TouchEventArgs _) => OnTapped(sender);
        MouseButtonEventHandler onMouse = (sender, e) =>
        {
            // Only clicks that came from a stylus or touch open the keyboard; plain mouse
            // clicks do not.
            if (e.StylusDevice != null || CameFromTouch())
                OnTapped(sender);
        };

        // The handlers pass true for handledEventsToo, so they still run when the control has
        // already handled the event itself.
        foreach (var type in new[] { typeof(TextBoxBase), typeof(PasswordBox) })
        {
            EventManager.RegisterClassHandler(type, UIElement.TouchUpEvent, (EventHandler<TouchEventArgs>)OnTouchUp, true);
            EventManager.RegisterClassHandler(type, UIElement.PreviewMouseLeftButtonUpEvent, onMouse, true);
        }

        // Stops windows from bouncing when a touch manipulation reaches its boundary.
        EventManager.RegisterClassHandler(typeof(Window), UIElement.ManipulationBoundaryFeedbackEvent,
            (EventHandler<ManipulationBoundaryFeedbackEventArgs>)((_, e) => e.Handled = true));

        // Dismissing: a tap anywhere outside the fields hides the keyboard again.
        EventManager.RegisterClassHandler(typeof(Window), UIElement.TouchUpEvent,
            (EventHandler<TouchEventArgs>)((_, e) => OnTappedElsewhere(e.OriginalSource)), true);
        // A tap on a field also reaches this handler. OnTappedElsewhere finds the field among the
        // source's ancestors and leaves the keyboard up.
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseLeftButtonUpEvent,
            (MouseButtonEventHandler)((_, e) =>
            {
                if (e.StylusDevice != null || CameFromTouch())
                    OnTappedElsewhere(e.OriginalSource);
            }), true);

        // Enter in a one-line field hides the keyboard.
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.TextBox), UIElement.PreviewKeyUpEvent,
            (KeyEventHandler)((sender, e) =>
            {
                // Boxes with AcceptsReturn use Enter for a new line, so they keep the keyboard
                // open.
                if (e.Key == Key.Enter && sender is System.Windows.Controls.TextBox tb && !tb.AcceptsReturn)
                    HideSoon();
            }), true);
    }

    private static void OnTappedElsewhere(object? source)
    {
        // Visual elements are walked through their visual parent. Content elements such as a Run
        // have none, so their logical parent is used instead. The loop ends at the root.
        for (DependencyObject? d = source as DependencyObject; d != null;
             d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
        {
            if (d is TextBoxBase or PasswordBox)
                return;          // another field: the keyboard stays up
        }
        HideSoon();
    }

    /// <summary>Hides the keyboard after a short delay, if it is showing.</summary>
    private static void HideSoon()
    {
        // Each call creates its own timer, which stops itself after one tick.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            try
            {
                // Toggle flips the state, so it is sent only while the keyboard is up; toggling a
                // hidden keyboard would open it instead.
                if (IsVisible())
                    Toggle();
            }
            catch (Exception ex)
            {
                UiServices.Instance.Log?.Warn("Touch keyboard could not be closed", null, ex);
            }
        };
        timer.Start();
    }

    private static void OnTapped(object? sender)
    {
        // Read-only boxes and disabled controls never open the keyboard.
        if (sender is TextBoxBase { IsReadOnly: true } || sender is UIElement { IsEnabled: false })
            return;
        // One tap raises both a TouchUp and a promoted mouse-up, and both arrive here. The 500 ms
        // window stops the second one from starting another Show. _lastTap starts at the DateTime
        // default, so the first tap always passes.
        if (DateTime.UtcNow - _lastTap < TimeSpan.FromMilliseconds(500))
            return;
        _lastTap = DateTime.UtcNow;

        // The field's own click still has to land first: TabTip inserts into whatever is focused.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Show();
        };
        timer.Start();
    }

    /// <summary>
    /// Shared by all fields, so the debounce applies across the whole app rather than to one
    /// control.
    /// </summary>
    private static DateTime _lastTap;

    /// <summary>Whether the current mouse message was synthesized from pen or touch input: its
    /// extra info then carries the 0xFF515700 signature.</summary>
    private static bool CameFromTouch() => (GetMessageExtraInfo() & 0xFFFFFF00L) == 0xFF515700L;

    /// <summary>Shows the soft keyboard, starting TabTip if it is not running.</summary>
    public static void Show()
    {
        try
        {
            // Already visible, so a toggle here would close it.
            if (IsVisible())
                return;
            // With no TabTip process running, the keyboard has to be started before it can be
            // toggled.
            if (Process.GetProcessesByName("TabTip").Length == 0)
            {
                // If the executable is missing there is no keyboard to show, and the call returns
                // quietly.
                if (!File.Exists(TabTipPath))
                    return;
                Process.Start(new ProcessStartInfo(TabTipPath) { UseShellExecute = true });

                // The keyboard window appears a moment after the process starts; a toggle sent
                // before it exists is lost, so it is sent after a delay.
                var retry = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                retry.Tick += (_, _) =>
                {
                    retry.Stop();
                    try
                    {
                        // The new process may already show its window by now; the toggle is
                        // skipped in that case so it does not close it.
                        if (!IsVisible())
                            Toggle();
                    }
                    catch (Exception ex)
                    {
                        UiServices.Instance.Log?.Warn("Touch keyboard could not be opened", null, ex);
                    }
                };
                retry.Start();
                // Returns here so that the direct toggle below is not sent too early.
                return;
            }
            // The process is running and the keyboard is hidden, so one toggle opens it.
            Toggle();
        }
        catch (Exception ex)
        {
            // The interface is undocumented; a failed keyboard open must never take a screen
            // down with it.
            UiServices.Instance.Log?.Warn("Touch keyboard could not be opened", null, ex);
        }
    }

    private static void Toggle()
    {
        // A new COM object is created on every call.
        var tip = (ITipInvocation)new UIHostNoLaunch();
        try
        {
            // The desktop window handle is passed as the window argument.
            tip.Toggle(GetDesktopWindow());
        }
        finally
        {
            // Released at once in finally, so the COM reference does not wait for garbage
            // collection.
            Marshal.ReleaseComObject(tip);
        }
    }

    /// <summary>
    /// Whether the keyboard is on screen. Asks the input pane for its location first and falls
    /// back to the keyboard window's styles when that interface is not available.
    /// </summary>
    private static bool IsVisible()
    {
        try
        {
            var input = (IFrameworkInputPane)new FrameworkInputPane();
            try
            {
                input.Location(out var r);
                // A zero-sized rectangle means the pane is not on screen; both width and height
                // must be positive.
                return r.Right - r.Left > 0 && r.Bottom - r.Top > 0;
            }
            finally
            {
                Marshal.ReleaseComObject(input);
            }
        }
        catch (COMException)
        {
        }

        // Reached only when creating or querying the input pane throws a COMException. Other
        // exceptions propagate to Show or HideSoon, which log them.
        var hwnd = FindWindow("IPTip_Main_Window", null);
        if (hwnd == IntPtr.Zero)
            return false;
        var style = GetWindowLong(hwnd, GWL_STYLE);
        // The keyboard counts as visible only when WS_VISIBLE is set and WS_DISABLED is clear. If
        // the window cannot be found, it counts as hidden.
        return (style & WS_VISIBLE) != 0 && (style & WS_DISABLED) == 0;
    }

    /// <summary>
    /// The Win32 style index and flag bits named here, read through GetWindowLong.
    /// </summary>
    private const int GWL_STYLE = -16;
    private const int WS_VISIBLE = 0x10000000;
    private const int WS_DISABLED = 0x08000000;

    [DllImport("user32.dll")]
    private static extern IntPtr GetDesktopWindow();

    [DllImport("user32.dll")]
    private static extern IntPtr GetMessageExtraInfo();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string className, string? windowName);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [ComImport, Guid("37c994e7-432b-4834-a2f7-dce1f13b834b"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITipInvocation
    {
        void Toggle(IntPtr hwnd);
    }

    /// <summary>The input pane's interface; it derives from IUnknown.</summary>
    [ComImport, Guid("5752238B-24F0-495A-82F1-2FD593056796"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFrameworkInputPane
    {
        /// <summary>
        /// COM calls go through the vtable in declaration order, so the unused methods must stay in
        /// place ahead of Location.
        /// </summary>
        void Advise([MarshalAs(UnmanagedType.IUnknown)] object pHandler, out int pdwCookie);
        void AdviseWithHWND(IntPtr hwnd, [MarshalAs(UnmanagedType.IUnknown)] object pHandler, out int pdwCookie);
        void Unadvise(int dwCookie);
        void Location(out Rect prcInputPaneScreenRect);
    }

    /// <summary>TabTip's COM server, behind <see cref="ITipInvocation"/>.</summary>
    [ComImport, Guid("4CE576FA-83DC-4F88-951C-9D0782B4E376")]
    private class UIHostNoLaunch
    {
    }

    /// <summary>CLSID_FrameworkInputPane, behind <see cref="IFrameworkInputPane"/>.</summary>
    [ComImport, Guid("D5120AA3-46BA-44C5-822D-CA8092C1FC72")]
    private class FrameworkInputPane
    {
    }

    /// <summary>
    /// Sequential layout of four ints in Left, Top, Right, Bottom order, matching the Win32 RECT
    /// that the input pane fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }
}
