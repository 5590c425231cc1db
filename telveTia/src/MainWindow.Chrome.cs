/*
 * Draws the borderless window's own title bar and a dismissable message overlay. A title-bar press
 * is left to any button under it; otherwise a double-click toggles maximize and a single press
 * drags the window. Once the window handle exists, a message hook limits the maximized bounds to
 * the work area of the current monitor. ShowToast fills the overlay, stores an optional callback
 * and restarts _toastTimer, while HideToast stops the timer and clears both. Failures go to
 * FriendlyDialog instead, with the full exception text as copyable detail.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;

namespace telveTia;

public partial class MainWindow
{
    // ── 自绘标题栏 ──
    private const int WM_GETMINMAXINFO = 0x0024;
    /// <summary>
    /// Makes MonitorFromWindow return the nearest monitor rather than none when the window is off
    /// every screen, so WindowProc still gets a monitor to measure.
    /// </summary>
    private const int MONITOR_DEFAULTTONEAREST = 2;

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int dwFlags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    private void TitleBar_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // 标题栏上的按钮自己处理点击
        if (FindVisualParent<ButtonBase>(e.OriginalSource as DependencyObject) != null) return;
        // A double-click toggles maximize through the same handler as the button. Handled stops
        // this tunneling press from going on to the elements below the title bar.
        if (e.ClickCount == 2)
        {
            MaximizeBtn_Click(sender, e);
            e.Handled = true;
            return;
        }
        // DragMove throws if the left button is no longer down, which is why the state is checked
        // first.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void MinimizeBtn_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void MaximizeBtn_Click(object sender, RoutedEventArgs e)
    {
        // Every state other than Maximized, Minimized included, goes to Maximized.
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void UpdateMaximizeButtonIcon()
    {
        // Reads WindowState only when called, so the glyph and tooltip stay as they are until it
        // is called again after a state change.
        bool maximized = WindowState == WindowState.Maximized;
        MaximizeBtn.Content = maximized ? "❐" : "☐";
        MaximizeBtn.ToolTip = maximized ? "向下还原" : "最大化";
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>无边框窗口最大化时按所在显示器的工作区取位置与尺寸，不盖住任务栏。</summary>
    private void MainWindow_SourceInitialized(object? sender, EventArgs e)
    {
        // The native handle exists only from SourceInitialized on, so the hook cannot be added any
        // earlier. The ?. skips the hook if no HwndSource is found.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WindowProc);
    }

    private static IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // handled is never set, so WPF goes on processing every message, this one included, after
        // the structure has been edited.
        if (msg != WM_GETMINMAXINFO) return IntPtr.Zero;
        var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        // If the monitor or its info cannot be read, the structure is left as the system filled
        // it.
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return IntPtr.Zero;
        var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
        RECT work = info.rcWork, mon = info.rcMonitor;
        // The position is relative to the monitor's own origin. With the monitor top at 0 and a
        // 40-pixel taskbar at the top, the work area starts at 40, so y becomes 40. A 1920×1040
        // work area gives ptMaxSize 1920×1040.
        mmi.ptMaxPosition.x = work.left - mon.left;
        mmi.ptMaxPosition.y = work.top - mon.top;
        mmi.ptMaxSize.x = work.right - work.left;
        mmi.ptMaxSize.y = work.bottom - work.top;
        // Copies the edited values back into the system's buffer at lParam.
        Marshal.StructureToPtr(mmi, lParam, false);
        return IntPtr.Zero;
    }

    // ── 提示条（Toast）与失败提示 ──
    private Action? _toastAction;

    /// <summary>
    /// Replaces any toast already showing, and its callback. The action row appears only when both
    /// an action and a non-empty label are given.
    /// </summary>
    private void ShowToast(string title, string message, string? actionText = null, Action? action = null)
    {
        ToastTitle.Text = title;
        ToastMessage.Text = message;
        _toastAction = action;
        ToastPrimaryBtn.Content = actionText;
        ToastActionPanel.Visibility = action != null && !string.IsNullOrEmpty(actionText)
            ? Visibility.Visible
            : Visibility.Collapsed;
        ToastOverlay.Visibility = Visibility.Visible;
        // Stopping before starting restarts the countdown, so a replacement toast gets its full
        // time.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void HideToast()
    {
        _toastTimer.Stop();
        _toastAction = null;
        ToastOverlay.Visibility = Visibility.Collapsed;
    }

    private void ToastPrimaryBtn_Click(object sender, RoutedEventArgs e)
    {
        // Copied before HideToast clears the field. Invoking only after hiding lets the action
        // show a new toast without that toast being hidden.
        var action = _toastAction;
        HideToast();
        action?.Invoke();
    }

    private void ToastOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        HideToast();
        // Handled keeps the click from going on to whatever lies behind the overlay.
        e.Handled = true;
    }

    // 点在卡片上不关闭
    private void ToastCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    /// <summary>操作失败：友好对话框显示原因，可复制异常详情。</summary>
    private void ShowFailure(string title, Exception ex, string? detail = null)
    {
        // With detail "Save failed" and ex.Message "Access denied", the message is those two
        // lines. ex.ToString(), which includes the stack trace, is passed separately as the
        // copyable detail.
        string message = string.IsNullOrEmpty(detail) ? ex.Message : detail + "\n" + ex.Message;
        FriendlyDialog.ShowMessage(title, message, FriendlyDialogKind.Error, ex.ToString(), false, this);
    }
}
