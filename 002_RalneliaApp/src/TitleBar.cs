/*
 * Colors the native window frame from the current scheme through DWM attributes: the dark-mode
 * flag, the caption from Bg1, caption text from Text and the border from Line. Hook registers a
 * class handler that paints each Window when it loads, and it repaints all open windows when Theme
 * raises Changed. Each call to Hook adds both handlers again.
 */
namespace Ralnelia.App;

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Ralnelia.Core;

/// <summary>
/// 窗口标题栏跟随频道。
/// Win11 用 DWM 属性；Win10 没这套属性，勉强能存，看不见效果。
/// </summary>
internal static class TitleBar
{
    private const int ImmersiveDarkMode = 20;
    private const int CaptionColor = 35;
    private const int TextColor = 36;
    private const int BorderColor = 34;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    private static int ColorRef(string hex)
    {
        var (r, g, b) = StudioScheme.Rgb(hex);
        // Packs the color in COLORREF order with red in the low byte, so Bg1 29292E becomes
        // 0x2E2929.
        return (int)Math.Round(r * 255) | (int)Math.Round(g * 255) << 8 | (int)Math.Round(b * 255) << 16;
    }

    public static void Apply(Window window)
    {
        var h = new WindowInteropHelper(window).Handle;
        // The handle stays zero until the native window exists, which is why Hook waits for
        // Loaded.
        if (h == IntPtr.Zero) return;
        var s = Theme.Current;
        try
        {
            int d = s.IsDark ? 1 : 0;
            // Return codes are ignored, so an attribute the system rejects just leaves that part
            // of the frame unchanged.
            DwmSetWindowAttribute(h, ImmersiveDarkMode, ref d, 4);
            int cap = ColorRef(s.Bg1);
            DwmSetWindowAttribute(h, CaptionColor, ref cap, 4);
            int txt = ColorRef(s.Text);
            DwmSetWindowAttribute(h, TextColor, ref txt, 4);
            int bd = ColorRef(s.Line);
            DwmSetWindowAttribute(h, BorderColor, ref bd, 4);
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    public static void Hook()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => { if (sender is Window w) Apply(w); }));
        Theme.Changed += () =>
        {
            foreach (Window w in Application.Current.Windows) Apply(w);
        };
    }
}
