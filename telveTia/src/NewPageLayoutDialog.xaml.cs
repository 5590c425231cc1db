/*
 * Lets the user choose a new page's canvas size: one of two presets (1080×1920 or 1920×1080) or a
 * custom width and height. Custom values must parse within 100..8192 px, and a 70 px preview shape
 * follows valid input as it is typed. The fit-screen button fills the custom boxes from the pixel
 * size of the monitor holding the window, found through Win32 calls. OK stores the chosen size in
 * CanvasWidth and CanvasHeight and closes the dialog with a true result, while invalid custom
 * input shows a warning and keeps the dialog open.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace telveTia;

public partial class NewPageLayoutDialog : Window
{
    private const int MONITOR_DEFAULTTONEAREST = 2;
    private const float MinSize = 100f;
    private const float MaxSize = 8192f;

    /// <summary>返回当前窗口所在显示器的宽高（像素）。失败则退回主屏。</summary>
    private static (float W, float H) GetCurrentMonitorSize(Window window)
    {
        // With the nearest flag, the call returns the monitor closest to the window even when the
        // window lies off-screen.
        var monitor = MonitorFromWindow(new WindowInteropHelper(window).Handle, MONITOR_DEFAULTTONEAREST);
        if (monitor != IntPtr.Zero)
        {
            var info = new MONITORINFO();
            // GetMonitorInfo requires cbSize to be set beforehand, which the field initializer
            // does. Passing a class marshals it by reference, so the call fills in this instance.
            if (GetMonitorInfo(monitor, info))
            {
                var w = info.rcMonitor.Right - info.rcMonitor.Left;
                var h = info.rcMonitor.Bottom - info.rcMonitor.Top;
                if (w > 0 && h > 0) return (w, h);
            }
        }
        return ((float)SystemParameters.PrimaryScreenWidth, (float)SystemParameters.PrimaryScreenHeight);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private class MONITORINFO
    {
        /// <summary>
        /// The field order must match the native MONITORINFO structure for sequential marshaling to
        /// line up.
        /// </summary>
        public int cbSize = Marshal.SizeOf(typeof(MONITORINFO));
        public RECT rcMonitor;
        public RECT rcWork;
        public int dwFlags;
    }

    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, MONITORINFO lpmi);

    public float CanvasWidth { get; private set; } = 1080f;
    public float CanvasHeight { get; private set; } = 1980f;

    public NewPageLayoutDialog()
    {
        InitializeComponent();
        // Default selection is the 9:16 option already highlighted in XAML; sync the
        // editable custom-size UI so the values line up with what OK would produce
        // even before the user touches anything else.
        WidthBox.Text = "1080";
        HeightBox.Text = "1920";
        UpdateCustomPreview(1080, 1920);
    }

    private void Option_Checked(object sender, RoutedEventArgs e)
    {
        // The Checked handler can run while XAML is still loading, before these named fields are
        // assigned.
        if (OptionCustom == null || CustomSizePanel == null) return;
        CustomSizePanel.Visibility = OptionCustom.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SizeBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Incomplete or out-of-range input leaves the preview at its last valid shape.
        if (!TryParseSize(WidthBox.Text, out var w) || !TryParseSize(HeightBox.Text, out var h)) return;
        UpdateCustomPreview(w, h);
    }

    private void FitScreenBtn_Click(object sender, RoutedEventArgs e)
    {
        var (screenW, screenH) = GetCurrentMonitorSize(this);
        if (screenW <= 0 || screenH <= 0) return;

        // Monitor sizes are clamped into the accepted range, so a monitor 9000 px wide would yield
        // 8192.
        var clampedW = Math.Clamp(screenW, MinSize, MaxSize);
        var clampedH = Math.Clamp(screenH, MinSize, MaxSize);

        WidthBox.Text = Math.Round(clampedW).ToString("0");
        HeightBox.Text = Math.Round(clampedH).ToString("0");
        UpdateCustomPreview(clampedW, clampedH);
    }

    private void UpdateCustomPreview(float w, float h)
    {
        // Fits the custom shape into the 70 px preview box: 1080 by 1920 gives a scale of about
        // 0.0365, so the shape is about 39 by 70.
        var scale = Math.Min(70.0 / w, 70.0 / h);
        CustomPreview.Width = w * scale;
        CustomPreview.Height = h * scale;
    }

    private static bool TryParseSize(string text, out float value)
    {
        value = 0f;
        // Parsing uses the current culture. Values that are not finite or that fall outside
        // MinSize..MaxSize are rejected.
        if (!float.TryParse(text, out var v)) return false;
        if (float.IsNaN(v) || float.IsInfinity(v)) return false;
        if (v < MinSize || v > MaxSize) return false;
        value = v;
        return true;
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        if (Option916.IsChecked == true)
        {
            CanvasWidth = 1080f;
            CanvasHeight = 1920f;
        }
        else if (Option169.IsChecked == true)
        {
            CanvasWidth = 1920f;
            CanvasHeight = 1080f;
        }
        else
        {
            if (!TryParseSize(WidthBox.Text, out var w) || !TryParseSize(HeightBox.Text, out var h))
            {
                FriendlyDialog.ShowMessage("提示", $"请输入有效的宽度和高度（像素，{MinSize:0} ~ {MaxSize:0} 之间）。",
                    FriendlyDialogKind.Warning);
                // Returns without setting DialogResult, so the dialog stays open for correction.
                return;
            }
            CanvasWidth = w;
            CanvasHeight = h;
        }

        // Setting DialogResult on a window shown with ShowDialog closes it, and the caller then
        // reads CanvasWidth and CanvasHeight.
        DialogResult = true;
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
