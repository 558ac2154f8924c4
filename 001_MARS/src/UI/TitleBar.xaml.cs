/*
 * Draws a custom title bar for its host window and ties the window's behavior to it. On Loaded it
 * attaches once per window: it follows the window's Title and state changes, hooks its Win32
 * message loop to suppress the native caption and frame painting, strips the maximize style when
 * ShowMaximize is false, and queues a move back into the monitor's work area. While the window is
 * maximized, BorderThickness pads the part that extends past the work area, and the border
 * captured on attach comes back when it is not. Unloaded removes the subscriptions and clears
 * _window, so the button handlers do nothing until the next Loaded attaches again.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace MARS.UI;

public partial class TitleBar : UserControl
{
    /// <summary>
    /// A null Title, the default, makes UpdateTitle show the host window's own title instead.
    /// </summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(null, (d, _) => ((TitleBar)d).UpdateTitle()));
    public static readonly DependencyProperty ShowMinimizeProperty = DependencyProperty.Register(nameof(ShowMinimize), typeof(bool), typeof(TitleBar), new PropertyMetadata(false, (d, _) => ((TitleBar)d).UpdateButtons()));
    public static readonly DependencyProperty ShowMaximizeProperty = DependencyProperty.Register(nameof(ShowMaximize), typeof(bool), typeof(TitleBar), new PropertyMetadata(false, (d, _) => ((TitleBar)d).UpdateButtons()));
    public static readonly DependencyProperty LogoTextProperty = DependencyProperty.Register(nameof(LogoText), typeof(string), typeof(TitleBar), new PropertyMetadata("M"));
    public static readonly DependencyProperty CloseToolTipProperty = DependencyProperty.Register(nameof(CloseToolTip), typeof(string), typeof(TitleBar), new PropertyMetadata("Закрыть", (d, _) => ((TitleBar)d).UpdateButtons()));
    private Window? _window;
    private HwndSource? _source;
    /// <summary>
    /// The window's border as found on attach, captured before any maximized padding and restored
    /// whenever the window leaves the maximized state.
    /// </summary>
    private Thickness _normalBorder;
    /// <summary>
    /// WndProc swallows these two messages; the remaining constants are Win32 values for
    /// MonitorFromWindow and the window style word.
    /// </summary>
    private const int WM_NCUAHDRAWCAPTION = 0x00AE;
    private const int WM_NCUAHDRAWFRAME = 0x00AF;
    private const int MONITOR_DEFAULTTONEAREST = 2;
    private const int GWL_STYLE = -16;
    private const int WS_MAXIMIZEBOX = 0x00010000;
    private const int WS_VISIBLE = 0x10000000;

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public bool ShowMinimize { get => (bool)GetValue(ShowMinimizeProperty); set => SetValue(ShowMinimizeProperty, value); }
    public bool ShowMaximize { get => (bool)GetValue(ShowMaximizeProperty); set => SetValue(ShowMaximizeProperty, value); }
    public string LogoText { get => (string)GetValue(LogoTextProperty); set => SetValue(LogoTextProperty, value); }
    public string CloseToolTip { get => (string)GetValue(CloseToolTipProperty); set => SetValue(CloseToolTipProperty, value); }

    public TitleBar()
    {
        InitializeComponent();
        // The default values raise no change callbacks, so button visibility and the close tooltip
        // are applied here once.
        UpdateButtons();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        // A repeated Loaded for the window already attached is ignored, so the handlers and the
        // message hook are not added twice.
        if (window is null || ReferenceEquals(window, _window)) return;

        _window = window;
        _normalBorder = window.BorderThickness;
        DependencyPropertyDescriptor
            .FromProperty(Window.TitleProperty, typeof(Window))
            ?.AddValueChanged(window, OnWindowTitleChanged);
        window.StateChanged += OnWindowStateChanged;
        // _source is null when the window has no Win32 handle yet; then no hook is added and the
        // native caption and frame painting are not suppressed.
        _source = PresentationSource.FromVisual(window) as HwndSource;
        _source?.AddHook(WndProc);
        UpdateTitle();
        if (!ShowMaximize) RemoveMaximizeBox(window);
        ApplyMaximizedBorder();
        UpdateMaximizeIcon();
        // Возвращает с диска позиции, которые выпали за край экрана: менялось
        // разрешение, панель задач, убирали монитор.
        Dispatcher.BeginInvoke(() => KeepOnScreen(window),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Nothing to undo if OnLoaded never attached to a window.
        if (_window is null) return;
        DependencyPropertyDescriptor
            .FromProperty(Window.TitleProperty, typeof(Window))
            ?.RemoveValueChanged(_window, OnWindowTitleChanged);
        _window.StateChanged -= OnWindowStateChanged;
        _source?.RemoveHook(WndProc);
        _source = null;
        // Clearing _window lets a later Loaded attach again.
        _window = null;
    }

    private static nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Borderless-окна в Windows 11 отрисовывали встроенные заголовок и тонкую
        // синюю рамку сверх нашего кастомного титула. Окно полностью остаётся
        // клиентской областью, и единственный заголовок приложения — этот TitleBar.
        if (msg is WM_NCUAHDRAWCAPTION or WM_NCUAHDRAWFRAME) handled = true;
        // For every other message handled stays false, so normal processing continues and the
        // return value is ignored.
        return IntPtr.Zero;
    }

    private void OnWindowTitleChanged(object? sender, EventArgs e)
    {
        UpdateTitle();
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        ApplyMaximizedBorder();
        UpdateMaximizeIcon();
        // Copied to a local so the deferred callback keeps this window even if Unloaded clears
        // _window before it runs.
        var window = _window;
        if (window?.WindowState == WindowState.Normal)
            Dispatcher.BeginInvoke(() => KeepOnScreen(window),
                System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void UpdateTitle()
    {
        // An explicit Title wins, then the window's title, then an empty string before attach.
        TitleText.Text = Title ?? _window?.Title ?? "";
    }

    private void UpdateButtons()
    {
        MinimizeButton.Visibility = ShowMinimize ? Visibility.Visible : Visibility.Collapsed;
        MaximizeButton.Visibility = ShowMaximize ? Visibility.Visible : Visibility.Collapsed;
        CloseButton.ToolTip = CloseToolTip;
    }

    private void ApplyMaximizedBorder()
    {
        if (_window is null) return;
        // При максимизации без рамки окно закрывало таскбар и углы экрана.
        // Поля равны расстоянию от раскрытого окна до рабочей области выбранного монитора.
        _window.BorderThickness = _window.WindowState == WindowState.Maximized ? GetMaximizedOverhang(_window) : _normalBorder;
    }

    private static void KeepOnScreen(Window window)
    {
        // Only a normal, visible window is moved; without a handle or monitor info nothing
        // changes.
        if (window.WindowState != WindowState.Normal || !window.IsVisible) return;
        if (GetWorkArea(window) is not { } work) return;

        // Если сохранённый/растянутый размер не влезает — подгоняем его под область.
        if (window.ActualHeight > work.Height)
        {
            // MinHeight is lowered first because WPF lets MinHeight override both Height and
            // MaxHeight, which would undo the fit.
            window.MinHeight = Math.Min(window.MinHeight, work.Height);
            // A window sized to content gets a MaxHeight cap so its content-driven sizing stays in
            // effect; any other window gets its Height set directly.
            if (window.SizeToContent is SizeToContent.Height or SizeToContent.WidthAndHeight)
                window.MaxHeight = work.Height;
            else window.Height = work.Height;
        }
        if (window.ActualWidth > work.Width)
        {
            window.MinWidth = Math.Min(window.MinWidth, work.Width);
            if (window.SizeToContent is SizeToContent.Width or SizeToContent.WidthAndHeight)
                window.MaxWidth = work.Width;
            else window.Width = work.Width;
        }

        // ActualHeight and ActualWidth may still hold the old size until the next layout pass, so
        // they are clamped here. Example: work area 0–1040, window height 600 at Top 900 gives Top
        // = max(0, min(900, 440)) = 440.
        var height = Math.Min(window.ActualHeight, work.Height);
        var width = Math.Min(window.ActualWidth, work.Width);
        window.Top = Math.Max(work.Top, Math.Min(window.Top, work.Bottom - height));
        window.Left = Math.Max(work.Left, Math.Min(window.Left, work.Right - width));
    }

    private static Rect? GetWorkArea(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        var source = PresentationSource.FromVisual(window);
        if (handle == IntPtr.Zero || source?.CompositionTarget is null) return null;
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        // MONITOR_DEFAULTTONEAREST returns a monitor even when the window lies off every screen,
        // which is the case KeepOnScreen has to fix.
        if (!GetMonitorInfo(MonitorFromWindow(handle, MONITOR_DEFAULTTONEAREST), ref info)) return null;
        // rcWork is in device pixels; at 150% scaling a 1920-pixel-wide work area becomes 1280 WPF
        // units.
        var dip = source.CompositionTarget.TransformFromDevice;
        return new Rect(dip.Transform(new Point(info.rcWork.Left, info.rcWork.Top)),
                        dip.Transform(new Point(info.rcWork.Right, info.rcWork.Bottom)));
    }

    private static Thickness GetMaximizedOverhang(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        var source = PresentationSource.FromVisual(window);
        if (handle == IntPtr.Zero || source?.CompositionTarget is null)
        {
            return new Thickness(0);
        }

        var monitorInfo = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!GetWindowRect(handle, out var windowRect) ||
            !GetMonitorInfo(MonitorFromWindow(handle, MONITOR_DEFAULTTONEAREST), ref monitorInfo))
        {
            return new Thickness(0);
        }

        var toDip = source.CompositionTarget.TransformFromDevice;
        // Only the scale factors are applied, since these are distances rather than positions;
        // negative distances become 0. Example at 150%: window left −12 px and work-area left 0 px
        // give 12 × (1 / 1.5) = 8 units of left padding.
        double X(int px) => Math.Max(0, px * toDip.M11);
        double Y(int px) => Math.Max(0, px * toDip.M22);
        return new Thickness(
            X(monitorInfo.rcWork.Left - windowRect.Left),
            Y(monitorInfo.rcWork.Top - windowRect.Top),
            X(windowRect.Right - monitorInfo.rcWork.Right),
            Y(windowRect.Bottom - monitorInfo.rcWork.Bottom));
    }

    // WS_MAXIMIZEBOX также управляет системным прикреплением окон к краям экрана.
    private static void RemoveMaximizeBox(Window window)
    {
        // Skipped while maximized, and OnLoaded does not retry it, so a window loaded maximized
        // keeps the maximize style.
        if (window.WindowState == WindowState.Maximized) return;
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        var style = GetWindowLong(handle, GWL_STYLE);
        if ((style & WS_MAXIMIZEBOX) == 0) return;

        var withoutMaximize = style & ~WS_MAXIMIZEBOX;
        // The style is written twice, first also without WS_VISIBLE and then with the original
        // visibility bit, so the final style differs from the old one only by the maximize bit;
        // InvalidateRect then asks for the whole window to be repainted without erasing.
        SetWindowLong(handle, GWL_STYLE, withoutMaximize & ~WS_VISIBLE);
        SetWindowLong(handle, GWL_STYLE, withoutMaximize);
        InvalidateRect(handle, IntPtr.Zero, false);
    }

    private void UpdateMaximizeIcon()
    {
        // Without an attached window this counts as not maximized.
        var isMaximized = _window?.WindowState == WindowState.Maximized;
        MaximizeIcon.Data = Geometry.Parse(isMaximized
            ? "M 0.5,3 L 8,3 L 8,10.5 L 0.5,10.5 Z M 3,3 L 3,0.5 L 10.5,0.5 L 10.5,8 L 8,8"
            : "M 0.5,0.5 L 10.5,0.5 L 10.5,10.5 L 0.5,10.5 Z");
        MaximizeButton.ToolTip = isMaximized ? "Восстановить" : "Развернуть на весь экран";
    }

    private void Maximize_Click(object sender, RoutedEventArgs e)
    {
        // Before attach or after unload, these button handlers do nothing.
        if (_window is null) return;
        _window.WindowState = _window.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
        if (_window is not null)
            _window.WindowState = WindowState.Minimized;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => _window?.Close();

    /// <summary>
    /// Sequential layout follows the Win32 MONITORINFO; cbSize is set to the struct size before
    /// every GetMonitorInfo call here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public int dwFlags; }
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int dwFlags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
    /// <summary>
    /// The W entry points read and write the 32-bit style word, handled here as an int.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    [DllImport("user32.dll")] private static extern bool InvalidateRect(IntPtr hWnd, IntPtr lpRect, bool bErase);
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
}
