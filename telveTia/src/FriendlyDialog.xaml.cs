/*
 * Shows borderless modal message and confirmation windows in place of the system MessageBox.
 * ShowMessage and Confirm build a window through the private constructor, which styles the icon by
 * kind. They then attach it to an owner through ApplyOwner and ResolveOwner and show it modally.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace telveTia
{
    /// <summary>
    /// 统一的友好提示 / 确认弹窗（替代系统 MessageBox，无边框）。
    /// 用法：FriendlyDialog.ShowMessage("标题", "内容")          —— 仅提示
    ///      FriendlyDialog.Confirm("标题", "内容")               —— 确定 / 取消，返回 bool
    /// </summary>
    public partial class FriendlyDialog : Window
    {
        /// <summary>
        /// Text the copy button puts on the clipboard; null when no copy button is shown.
        /// </summary>
        private readonly string _copyText;

        private FriendlyDialog(string title, string message, FriendlyDialogKind kind, string copyText,
                               bool showLogButton = false)
        {
            InitializeComponent();
            _copyText = copyText;

            TitleText.Text = title;
            MessageText.Text = message;

            // Warning and Error get their own glyph and colours; Info and any other value fall to
            // the blue default.
            switch (kind)
            {
                case FriendlyDialogKind.Warning:
                    IconText.Text = "!";
                    IconText.Foreground = new SolidColorBrush(Color.FromRgb(230, 126, 34));
                    IconBadge.Background = new SolidColorBrush(Color.FromRgb(255, 243, 224));
                    break;
                case FriendlyDialogKind.Error:
                    IconText.Text = "✕";
                    IconText.Foreground = new SolidColorBrush(Color.FromRgb(214, 69, 69));
                    IconBadge.Background = new SolidColorBrush(Color.FromRgb(253, 236, 234));
                    break;
                default:
                    IconText.Text = "i";
                    IconText.Foreground = new SolidColorBrush(Color.FromRgb(43, 91, 158));
                    IconBadge.Background = new SolidColorBrush(Color.FromRgb(232, 240, 254));
                    break;
            }

            // Confirm passes null here, so confirmation dialogs never show the copy button.
            if (!string.IsNullOrEmpty(copyText))
                CopyBtn.Visibility = Visibility.Visible;

            if (showLogButton)
                LogBtn.Visibility = Visibility.Visible;
        }

        private void LogBtn_Click(object sender, RoutedEventArgs e)
        {
            App.OpenLogFolder();
        }

        /// <summary>仅提示弹窗。<paramref name="copyText"/> 非空时显示「复制内容」按钮，点击后把该文本写入剪贴板。<paramref name="showLogButton"/> 为真时显示「日志文件夹」按钮。</summary>
        public static void ShowMessage(string title, string message,
                                       FriendlyDialogKind kind = FriendlyDialogKind.Info,
                                       string copyText = null, bool showLogButton = false,
                                       Window owner = null)
        {
            // Any exception while building or showing the window falls back to MessageBox, with
            // Error and Warning mapped to their own icons and everything else to Information.
            try
            {
                var dlg = new FriendlyDialog(title, message, kind, copyText, showLogButton);
                ApplyOwner(dlg, owner);
                dlg.ShowDialog();
            }
            catch { MessageBox.Show(message, title, MessageBoxButton.OK, kind == FriendlyDialogKind.Error ? MessageBoxImage.Error : kind == FriendlyDialogKind.Warning ? MessageBoxImage.Warning : MessageBoxImage.Information); }
        }

        /// <summary>
        /// Setting DialogResult ends ShowDialog; Confirm reads true from this OK button and false
        /// from the cancel button.
        /// </summary>
        private void OkBtn_Click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }
        private void NoBtn_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        /// <param name="owner">父窗口；为 null 时尝试取当前可见的活动窗口，仍没有则退回屏幕居中（不抛异常）。</param>
        public static bool Confirm(string title, string message,
                                   FriendlyDialogKind kind = FriendlyDialogKind.Info,
                                   string okText = "确定", string cancelText = "取消",
                                   Window owner = null)
        {
            try
            {
                var dlg = new FriendlyDialog(title, message, kind, null);
                dlg.OkBtn.Content = okText;
                dlg.NoBtn.Content = cancelText;
                dlg.NoBtn.Visibility = Visibility.Visible;
                ApplyOwner(dlg, owner);
                // Closing the window any other way does not produce true, so it counts as cancel.
                return dlg.ShowDialog() == true;
            }
            catch
            {
                // The fallback shows Info as a Question icon, and only Yes returns true.
                return MessageBox.Show(message, title, MessageBoxButton.YesNo,
                    kind == FriendlyDialogKind.Error ? MessageBoxImage.Error : kind == FriendlyDialogKind.Warning ? MessageBoxImage.Warning : MessageBoxImage.Question) == MessageBoxResult.Yes;
            }
        }

        /// <summary>把对话框挂到正确的宿主窗口上并使用 CenterOwner 居中。
        ///
        /// 顺序：① 显式 owner > ② 当前活动窗口 > ③ Application.MainWindow >
        /// 全都没有再退回 CenterScreen。
        /// </summary>
        private static void ApplyOwner(Window dlg, Window preferred)
        {
            var parent = ResolveOwner(dlg, preferred);
            if (parent != null)
            {
                dlg.Owner = parent;
                dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        private static Window ResolveOwner(Window dlg, Window preferred)
        {
            // An owner must be visible and must not be the dialog itself, because WPF rejects an
            // Owner that is the window itself or has not been shown.
            if (preferred != null && preferred.IsVisible && preferred != dlg) return preferred;
            // An exception while scanning the application's windows is swallowed, and the search
            // moves on to the main window.
            try
            {
                // 退路：当前活动窗口。多窗口并存时也正确。
                var active = Application.Current?.Windows
                    .OfType<Window>()
                    .FirstOrDefault(w => w.IsVisible && w.IsActive && w != dlg);
                if (active != null) return active;
            }
            catch { }
            var main = Application.Current?.MainWindow;
            // Returning null here makes ApplyOwner center the dialog on screen.
            if (main == null || !main.IsVisible || main == dlg) return null;
            return main;
        }

        private void CopyBtn_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard access can throw while another process holds it; the label changes only if
            // SetText succeeded.
            try { Clipboard.SetText(_copyText ?? string.Empty); CopyBtn.Content = "已复制"; } catch { }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the state check; pressing
            // anywhere on the borderless window drags it.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
