/*
 * Gives every WPF window a dark title bar with fixed caption, border and text colours through DWM
 * attributes. Register hooks a class-wide Loaded handler once, and ApplyDarkTitleBar does the work
 * for each window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BrineNex;

internal static class WindowTheme
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_BORDER_COLOR = 34;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;
    /// <summary>
    /// Guards Register so the class handler is added only once.
    /// </summary>
    private static bool _registered;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd,
        int attribute,
        ref int attributeValue,
        int attributeSize);

    public static void Register()
    {
        if (_registered)
            return;

        _registered = true;
        // A class handler on Loaded reaches every Window, and by Loaded the native handle exists.
        EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((object sender, RoutedEventArgs _) =>
            {
                if (sender is Window window)
                    ApplyDarkTitleBar(window);
            }));
    }

    public static void ApplyDarkTitleBar(Window window)
    {
        // Return codes are ignored and exceptions swallowed, so a rejected attribute just leaves
        // the default title bar.
        try
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            // Without a native handle there is nothing to set.
            if (hwnd == IntPtr.Zero)
                return;

            int useDarkMode = 1;
            // Both the newer and older dark-mode attribute IDs are set, so whichever the system
            // recognises takes effect.
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDarkMode, sizeof(int));
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, ref useDarkMode, sizeof(int));

            int captionColor = ToColorRef(11, 22, 40);
            int borderColor = ToColorRef(31, 58, 95);
            int textColor = ToColorRef(255, 255, 255);

            DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref captionColor, sizeof(int));
            DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref borderColor, sizeof(int));
            DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref textColor, sizeof(int));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Packs RGB as 0x00BBGGRR, e.g. (11, 22, 40) gives 0x0028160B.
    /// </summary>
    private static int ToColorRef(byte r, byte g, byte b) =>
        r | (g << 8) | (b << 16);
}
