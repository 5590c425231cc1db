/*
 * Embeds a two-level native window in WPF. BuildWindowCore creates an outer static window, which
 * WPF hosts, and a disabled inner window, exposed as Hwnd, inside it. It then raises HandleCreated
 * so a handler can pass Hwnd to mpv. WndProc handles the outer window's messages: it sizes the
 * inner window to the outer client area and raises left-button, move and leave events with points
 * in DIPs. DestroyWindowCore zeroes both handles, after which ShowNativeWindow does nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Elvavio.Player;

/// <summary>
/// Hosts a native child window for mpv ("wid"). Left-button and move messages of that window are
/// forwarded as host-relative points in DIPs. mpv makes its own window inside the disabled inner
/// window <see cref="Hwnd"/>; hit-testing skips a disabled child and everything in it, so the mouse
/// reaches the hosted window and this WndProc.
/// </summary>
public sealed class MpvHost : HwndHost
{
    private const int WS_CHILD = 0x40000000;
    private const int WS_VISIBLE = 0x10000000;
    private const int WS_CLIPCHILDREN = 0x02000000;
    private const int WS_DISABLED = 0x08000000;
    private const int WM_SIZE = 0x0005;
    private const int SS_NOTIFY = 0x100; // without it a static window is transparent to the mouse
    private const int WM_MOUSEMOVE = 0x0200;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_MOUSELEAVE = 0x02A3;
    private const uint TME_LEAVE = 0x2;

    /// <summary>
    /// True while a leave request is active, so TrackMouseEvent is not called again on every move.
    /// </summary>
    private bool _tracking;
    /// <summary>
    /// The handle returned to WPF and the parent of Hwnd.
    /// </summary>
    private IntPtr _outer;

    /// <summary>The "wid" handed to mpv: a disabled window filling the hosted one.</summary>
    public IntPtr Hwnd { get; private set; }

    /// <summary>
    /// Raised inside BuildWindowCore once both windows exist, so handlers can already read Hwnd.
    /// </summary>
    public event EventHandler? HandleCreated;
    public event Action<Point>? MouseDownForwarded;
    public event Action<Point>? MouseMoveForwarded;
    public event Action<Point>? MouseUpForwarded;
    public event Action? MouseLeaveForwarded;

    /// <summary>
    /// Same layout as the Win32 POINT that GetCursorPos fills; values are screen pixels, not DIPs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TRACKMOUSEEVENT
    {
        public uint cbSize;
        public uint dwFlags;
        public IntPtr hwndTrack;
        public uint dwHoverTime;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetCursorPos(ref POINT lpPoint);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int cmdShow);

    [DllImport("user32.dll")]
    private static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT tme);

    [DllImport("user32.dll")]
    private static extern bool MoveWindow(IntPtr hwnd, int x, int y, int width, int height, bool repaint);

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        // Both windows start at 1×1; when the host lays out the outer window, its WM_SIZE resizes
        // the inner one.
        _outer = CreateWindowEx(0, "static", "", WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | SS_NOTIFY,
            0, 0, 1, 1, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        // Parented to _outer, not to the WPF parent, so it sits inside the window whose WndProc
        // runs below.
        Hwnd = CreateWindowEx(0, "static", "", WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | WS_DISABLED,
            0, 0, 1, 1, _outer, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        HandleCreated?.Invoke(this, EventArgs.Empty);
        return new HandleRef(this, _outer);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        // The handle here is _outer from BuildWindowCore; Hwnd is its child.
        DestroyWindow(hwnd.Handle);
        Hwnd = _outer = IntPtr.Zero;
    }

    public void ShowNativeWindow(bool show)
    {
        if (_outer != IntPtr.Zero)
            ShowWindow(_outer, show ? 5 : 0); // SW_SHOW : SW_HIDE
    }

    protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        switch (msg)
        {
            case WM_SIZE:
                // The low word of lParam is the new client width and the high word is the height,
                // in pixels; for example, 0x01E00280 gives 640×480.
                MoveWindow(Hwnd, 0, 0, (int)(lParam.ToInt64() & 0xFFFF), (int)((lParam.ToInt64() >> 16) & 0xFFFF), true);
                break;
            case WM_LBUTTONDOWN:
                MouseDownForwarded?.Invoke(ToDip(lParam));
                break;
            case WM_MOUSEMOVE:
                // A failed TrackMouseEvent leaves _tracking false, so the next move tries again.
                if (!_tracking)
                {
                    var tme = new TRACKMOUSEEVENT { cbSize = (uint)Marshal.SizeOf<TRACKMOUSEEVENT>(), dwFlags = TME_LEAVE, hwndTrack = hwnd };
                    _tracking = TrackMouseEvent(ref tme);
                }
                MouseMoveForwarded?.Invoke(ToDip(lParam));
                break;
            case WM_LBUTTONUP:
                MouseUpForwarded?.Invoke(ToDip(lParam));
                break;
            case WM_MOUSELEAVE:
                // Clearing the flag lets the next move request a new leave notice.
                _tracking = false;
                MouseLeaveForwarded?.Invoke();
                break;
        }
        // handled is never set, so every message still reaches the base handler.
        return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
    }

    // lParam holds signed 16-bit client pixel coordinates.
    private Point ToDip(IntPtr lParam)
    {
        var v = lParam.ToInt64();
        var dpi = VisualTreeHelper.GetDpi(this);
        // The short casts keep points left of or above the client area negative; for example,
        // 0xFFF6 becomes -10. At DpiScaleX 1.5, x = 300 pixels becomes 200 DIPs.
        return new Point((short)(v & 0xFFFF) / dpi.DpiScaleX, (short)((v >> 16) & 0xFFFF) / dpi.DpiScaleY);
    }
}
